/*
 * Loads and saves the case's vis file and tracks save, sync and lock state around it.
 * loadWorkspace reads the header, the structure and the keyed settings on the main thread. A
 * background thread then reads the bulk data and undo history and raises loadingAsyncDone, which
 * Update handles by handing over to the active stage, either in one frame or as a per-frame
 * coroutine. saveWorkspace writes the same sections through a VisFileWriter, then compares file
 * size and content hash with the last known state before notifying the local cache and starting an
 * upload. While a case id is set, a coroutine posts a lock heartbeat every two minutes.
 */
using static FileUtils;
using System;
using System.Collections;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using HttpClient = System.Net.Http.HttpClient;
using Screen = UnityEngine.Screen;
using Debug = UnityEngine.Debug;

public class WorkspaceLoader: ILicenseDependent {

	// Largest vis container version this build writes; files with a newer version are rejected on load.
	public const int VIS_DATA_VERSION = 13;

	// Version written to the vis file: 10 without the slim format, 11 when neither optional
	// compression is active, otherwise 13 when any tooth was removed or any pontic exists, else 12.
	private int visWriteVersion {
		get {
			// Examples: slim format on, undo-slim on, nothing removed and no pontics → 12; the
			// same with one removed tooth → 13; slim format off → 10 whatever the content.
			int versionFromContent = hasAnyRemovedTooth() || hasAnyPontic() ? VIS_DATA_VERSION : 12;
			if (!TeldezoFeatureFlags.VisSlimFormat) return 10;
			return (TeldezoFeatureFlags.VisUndoSlim || TeldezoFeatureFlags.VisLiveMeshCompress)
				? versionFromContent
				: 11;
		}
	}

	// Any tooth removed ever, in any step? Then 13 — see visWriteVersion.
	private bool hasAnyRemovedTooth() {
		// A removedAtStep of zero or more marks the tooth as removed at that step, and a negative
		// value means it is present. With the feature flag off, removals never raise the version.
		if(!TeldezoFeatureFlags.ToothRemoval) return false;
		if(jawModelInitializer == null || jawModelInitializer.jawComposites == null) return false;
		foreach(JawComposite jc in jawModelInitializer.jawComposites) {
			if(jc == null || jc.teethModels == null) continue;
			foreach(ToothModel tm in jc.teethModels) if(tm != null && tm.removedAtStep >= 0) return true;
		}
		return false;
	}

	// Any pontic anywhere? Then 13 — see visWriteVersion.
	private bool hasAnyPontic() {
		// With the pontic flag off, pontics never raise the version.
		if(!TeldezoFeatureFlags.Pontics) return false;
		if(jawModelInitializer == null || jawModelInitializer.jawComposites == null) return false;
		foreach(JawComposite jc in jawModelInitializer.jawComposites) {
			if(jc != null && jc.hasPontics) return true;
		}
		return false;
	}
	public GameObject dialogPack;

	public GameObject loaderGO;

	public JawModelInitializer jawModelInitializer;
	public GameObject uiRoot;
	public GameObject unsupportedVisFileDialog;
	public AlignerSpeedRepository speedRepository;
	public ProjectStatusRepository statusRepository;
	public PrintSettingsRepository printSettingsRepository;
	public SettingsPanelController settingsPanelController;
	public PatientDescriptionRepository patientDescriptionRepository;

	public LocalCacheManager localCacheManager;

	// writeSync

	StateManager stateManager;
	_StageController currentStage;

	//load-related Stuff
	bool loadingAsyncDone;
	Thread loadingThread;
	Thread finishingThread;

	/// <summary>
	/// vfw and vfr double as busy markers. Each is non-null only while a save or a load owns the
	/// file, and saves refuse to start while either is set.
	/// </summary>
	VisFileWriter vfw;
	VisFileReader vfr;

	// Content fingerprint of the vis file at load / last save; used when the size alone did not change.
	string visFileHashAtLoad = null;

	void Awake() {
		stateManager = GetComponent<StateManager>();
		// Falls back to the shared instance when none is assigned in the inspector.
		if (localCacheManager == null) localCacheManager = LocalCacheManager.instance;
		if (GetComponent<CloudSyncIndicator>() == null) gameObject.AddComponent<CloudSyncIndicator>();
	}

	void Update()
	{
		// Cleared before anything else, so each finished load is handed over only once.
		if (loadingAsyncDone) {
			loadingAsyncDone = false;

			// A failed background load ends here. No stage is prepared, and the loader is hidden.
			if (loadFailedAsync) {
				loadFailedAsync = false;
				loaderGO.SetActive(false);
				// Surface it instead of silently swallowing. Reuses the existing "unsupported file" dialog.
				if (unsupportedVisFileDialog != null) unsupportedVisFileDialog.SetActive(true);
				return;
			}

			// S flagem se hand-off spouští jako fázovaná coroutine (jeden krok per frame), loader
			// zůstává zapnutý. Vypnutý flag = synchronní kroky níže.
			if (TeldezoFeatureFlags.LoadPerfPhasedHandoff) {
				stopPhasedHandoff("start nového hand-offu");   // nikdy dva běžící hand-offy naráz
				loaderGO.SetActive(true);
				phasedHandoffCoroutine = StartCoroutine(runPhasedHandoff());
				return;
			}
			// Without phasing, the jaw models and the stage are prepared and begun in this one
			// frame. Every ButtonEnabler under uiRoot then re-evaluates its state against the
			// loaded workspace.
			jawModelInitializer.prepareSync();
			currentStage.prepareSync();
			currentStage.beginStage();

			ButtonEnabler[] buttonEnablers = uiRoot.GetComponentsInChildren<ButtonEnabler>();
			foreach(ButtonEnabler buttonEnabler in buttonEnablers) {
				buttonEnabler.refreshStates();
			}

			loaderGO.SetActive(false);

			// Prewarm lazy struktur až po hand-offu, na pozadí.
			startLazyPrewarm();
			return;
		}
	}

	// Prewarm na pozadí (Task.Run): připraví graf modelu a lite D-tree meshe zubů.
	void startLazyPrewarm() {
		// Skipped when the lazy-structure flag is off or no jaws exist. Nothing waits for the
		// task, and its errors are only logged.
		if(!TeldezoFeatureFlags.LoadPerfLazyStructures) return;
		var jaws = jawModelInitializer != null ? jawModelInitializer.jawComposites : null;
		if(jaws == null) return;
		Task.Run(() => {
			try {
				foreach(var jc in jaws) {
					if(jc == null) continue;
					jc.mh?.ensureModelGraphReady();
					if(jc.teethModels != null) {
						foreach(var tm in jc.teethModels) tm?.getLiteDTreeMesh();
					}
				}
				Debug.Log("[S1a] prewarm lazy struktur dokončen (pozadí)");
			} catch(Exception e) {
				Debug.LogWarning("[S1a] prewarm selhal (nefatální): " + e.Message);
			}
		});
	}

	// Coroutine of the running phased hand-off (null = none). Natural finish clears the handle;
	// the catch blocks log and turn the loader off — never a dead loader.
	Coroutine phasedHandoffCoroutine = null;

	// Stops a hand-off still running for the previous case and drops the loader.
	public void cancelPhasedHandoff() { stopPhasedHandoff("clear workspace"); }

	/// <summary>
	/// Acts only while a hand-off is running. After StopCoroutine, the coroutine's own closing
	/// lines never run, so the handle is cleared and the loader hidden here instead.
	/// </summary>
	void stopPhasedHandoff(string reason) {
		if(phasedHandoffCoroutine != null) {
			Debug.LogWarning($"[handoff] Běžící fázovaný hand-off zastaven ({reason}).");
			StopCoroutine(phasedHandoffCoroutine);
			phasedHandoffCoroutine = null;
			loaderGO.SetActive(false);
		}
	}

	/// <summary>
	/// Phase A pulls one step at a time from each handler's prepareSyncPhased enumerator and yields
	/// a frame after each step, so a handler with 5 steps takes 5 frames. Phase B wires the
	/// marginal position displayers, prepares and begins the stage, and refreshes buttons in a
	/// single frame. Any exception sets failed, skips the remaining work, and still reaches the
	/// cleanup at the end.
	/// </summary>
	IEnumerator runPhasedHandoff() {
		var sw = System.Diagnostics.Stopwatch.StartNew();
		// Starts at 1 to count the Update frame that launched the routine.
		int frameCount = 1;                 // Update frame that started this routine
		bool failed = false;

		// Fáze A: per-model loading, rozsekané per frame (prepareSyncPhased: jeden krok per frame).
		foreach(ModelHandler mh in jawModelInitializer.modelHandlers.ToArray()) {
			System.Collections.Generic.IEnumerator<string> steps = null;
			try { steps = mh.prepareSyncPhased().GetEnumerator(); }
			catch(Exception e) { Debug.LogException(e); failed = true; }
			while(!failed) {
				bool more = false;
				// C# does not allow yield return inside a try block that has a catch. MoveNext is
				// therefore called inside the try, and the yield happens outside it.
				try { more = steps.MoveNext(); }
				catch(Exception e) { Debug.LogException(e); failed = true; break; }
				if(!more) break;                        // holder kompletní, další holder
				frameCount++;
				yield return null;                      // jeden krok per frame
			}
			if(failed) break;
			steps = null;
		}

		// Fáze B (až po všech holderech): displayer + beginStage v jednom frame.
		if(!failed) {
			try {
				JawMarginalPositionDisplayer jmpDisplayer = jawModelInitializer.GetComponent<JawMarginalPositionDisplayer>();
				foreach(GameObject jawGameObject in jawModelInitializer.loadedGameObjects) {
					ModelHandler modelHandler = jawGameObject.GetComponent<ModelHandler>();
					// Any handler that is not UPPER is treated as the lower jaw.
					if(modelHandler.jawType == ModelHandler.ModelJawType.UPPER) {
						jmpDisplayer.upperJawLoaded(jawGameObject.GetComponent<TeethMarginalPositionDisplayer>());
					} else {
						jmpDisplayer.lowerJawLoaded(jawGameObject.GetComponent<TeethMarginalPositionDisplayer>());
					}
				}
				currentStage.prepareSync();
				currentStage.beginStage();

				ButtonEnabler[] buttonEnablers = uiRoot.GetComponentsInChildren<ButtonEnabler>();
				foreach(ButtonEnabler buttonEnabler in buttonEnablers) {
					buttonEnabler.refreshStates();
				}
			} catch(Exception e) {
				Debug.LogException(e);
				failed = true;
			}
		}

		sw.Stop();
		Debug.Log($"[handoff] fázováno: {sw.ElapsedMilliseconds} ms přes {frameCount} framů"
			+ (failed ? " (SELHALO — viz výjimka výše)" : ""));
		loaderGO.SetActive(false);      // v obou větvích (úspěch i pád)
		startLazyPrewarm();
		// Cleared last, so a finished hand-off is no longer seen as running.
		phasedHandoffCoroutine = null;
	}

	string getVisDataName(string append) {
		// Builds keys such as "WorkspaceLoader/ActiveStage".
		return "WorkspaceLoader/" + append;
	}

	public void saveConfig() {
		if(canSave) {
			saveWorkspace();
		}
	}

	// True while a writer (save) or the loader still works on the vis file stream.
	public bool visFileBusy { get { return vfr != null || vfw != null; } }

	// Saves like saveWorkspace, but reports whether the save really committed.
	public bool trySaveWorkspace() {
		// Returns false without writing when saving is disabled or a load or save holds the file.
		// lastSaveCommitted is reset first, so a save that returns early inside saveWorkspace
		// reports false.
		if(!canSave || visFileBusy) return false;
		lastSaveCommitted = false;
		saveWorkspace();
		return lastSaveCommitted;
	}

	bool lastSaveCommitted = false;

	// Saves to the live vis file, or to overridenPath when given (allowed even when saving is disabled).
	public void saveWorkspace( string overridenPath = null ) {
		MdrAuditLog.Log("WorkspaceSaved", "");
		if( overridenPath == null && !canSave ) {
			return;
		}

		// A save during the load thread's read would write the file while it is being read, so it
		// is refused.
		if(vfr != null) {
			Debug.LogWarning("[WorkspaceLoader] Save skipped — vis file is still being read by load thread.");
			return;
		}

		Debug.Log("Save started!");
		if(vfw != null) {
			Debug.LogError("Writing to vis file already in progress");
			return;
		}

		// Assigned before the try so that finally can abort it. finally clears it on every path,
		// which releases the busy marker.
		vfw = new VisFileWriter( overridenPath ?? iosAppInfo.visFileUrl, visWriteVersion );
		// Undo history meshes are compressed only with the slim format and the undo-slim flag.
		vfw.compressHistorySMesh = TeldezoFeatureFlags.VisSlimFormat && TeldezoFeatureFlags.VisUndoSlim;
		// Live meshes are compressed only with the slim format and the live-mesh flag.
		vfw.compressLiveMeshes = TeldezoFeatureFlags.VisSlimFormat && TeldezoFeatureFlags.VisLiveMeshCompress;

		// writeSync stage

		bool saveOk = false;
		try {
			vfw.openFile();

			// Structure, data and undo are written in the order the loader reads them back. The
			// config values after them are looked up by key on load, which is why the loader can
			// read them before the data.
			vfw.write( (int)stateManager.activeStage, getVisDataName( "ActiveStage" ) );

			jawModelInitializer.saveStructureToStream( vfw );
			stateManager.getStage( stateManager.activeStage ).saveStructureToStream( vfw );

			jawModelInitializer.saveDataToStream( vfw );
			stateManager.getStage( stateManager.activeStage ).saveDataToStream( vfw );

			stateManager.saveUndoToStream( vfw );

			vfw.write(iosAppInfo.patientName, VisConfig.patientNameKey);
			// Stable case identity next to the human-readable name.
			if(TeldezoFeatureFlags.VisCaseIdDedup && !string.IsNullOrEmpty(iosAppInfo.patientSupabaseId))
				vfw.write(iosAppInfo.patientSupabaseId, VisConfig.caseCloudIdKey);
			vfw.write(speedRepository.getAlignerSpeed(), VisConfig.visFileKey);
			vfw.write(statusRepository.isProjectLocked(), VisConfig.projectLockKey);
			printSettingsRepository.saveToVis(vfw);
			patientDescriptionRepository.saveToVis(vfw);
			// Datum exportu se zapisuje jen tehdy, když nějaké je.
			if(statusRepository.getLastExportDate() != null)
				vfw.write((DateTime)statusRepository.getLastExportDate(), VisConfig.exportDateKey);

			// Reaching the end of writeStructureAndClose without an exception is the only way
			// saveOk becomes true.
			vfw.writeStructureAndClose();
			saveOk = true;
		} catch(Exception e) {
			Debug.LogException(e);
		} finally {
			if(!saveOk) {
				// Aborted mid-write — drop the partial output.
				try { vfw.abort(); } catch(Exception ae) { Debug.LogException(ae); }
			}
			vfw = null;
		}
		// trySaveWorkspace reports this value.
		lastSaveCommitted = saveOk;
		if(!saveOk) return;
		Debug.Log("Save done!");

		// Decide whether the file actually changed:
		//   (a) size unknown or different from the size at load/last save -> changed
		//   (b) otherwise, content fingerprint differs (or none known)     -> changed
		//   (c) otherwise -> unchanged, skip the dirty flag
		string savedPath = overridenPath ?? iosAppInfo.visFileUrl;
		long afterLen = 0;
		// A failed size read leaves 0, which differs from any positive stored size and so counts
		// as changed.
		try { afterLen = new System.IO.FileInfo(savedPath).Length; } catch { }

		bool contentChanged;
		// Example: loaded at 1,048,576 bytes and saved at 1,048,600 → changed, with no hashing. A
		// later save at the same size lets the hash decide.
		if(visFileSizeAtLoad <= 0 || afterLen != visFileSizeAtLoad) {
			contentChanged = true;
			visFileHashAtLoad = null; // stale, size is authoritative — avoid re-hashing a big file
		} else {
			string nowHash = ComputeFileHashSafe(savedPath);
			// With no stored hash, the first equal-size save counts as changed and stores its
			// hash. The next equal-size save can then be judged unchanged.
			contentChanged = string.IsNullOrEmpty(visFileHashAtLoad) || nowHash != visFileHashAtLoad;
			if(contentChanged) visFileHashAtLoad = nowHash; // refresh so the next check is cheap
		}

		if(!contentChanged)
			{ Debug.Log("[WorkspaceLoader] File unchanged after save (size + hash) — skipping dirty flag."); return; }
		// Updated only when the file changed, so the next save compares against this one.
		visFileSizeAtLoad = afterLen;

		// The cache notification and upload need a case id. Without one, the change is detected
		// but nothing is synced.
		if( localCacheManager != null && !string.IsNullOrEmpty( iosAppInfo.patientSupabaseId ) ) {
			localCacheManager.OnVisFileSaved( iosAppInfo.patientSupabaseId, savedPath );
			CaseSyncManager caseSyncManager = UnityEngine.Object.FindAnyObjectByType<CaseSyncManager>( FindObjectsInactive.Include );
			if( caseSyncManager != null ) {
				caseSyncManager.MarkSessionDirty();
				caseSyncManager.TriggerBackgroundUpload( iosAppInfo.patientSupabaseId, savedPath );
			}
		}
	}

	/// <summary>
	/// Written by the load thread and read by Update on the main thread.
	/// </summary>
	volatile bool loadFailedAsync = false;
	public void loadWorkspace() {
		MdrAuditLog.Log("WorkspaceOpened", $"patient={iosAppInfo.patientName.GetHashCode():X8}");
		// A still-running phased hand-off must not resume into whatever lands in the workspace next.
		stopPhasedHandoff("loadWorkspace během běžícího hand-offu");
		// A missing path or file means a new case. A stored size of 0 makes the first save count
		// as changed.
		if(string.IsNullOrEmpty(iosAppInfo.visFileUrl) || !System.IO.File.Exists(iosAppInfo.visFileUrl)) {
			Debug.Log("No vis file on disk yet (new case), not loading vis");
			visFileSizeAtLoad = 0;
			return;
		}
		// Check if vis file is empty (size 0)
		System.IO.FileInfo fileInfo = new System.IO.FileInfo(iosAppInfo.visFileUrl);
		// An empty file returns without changing the stored size or opening a reader.
		if(fileInfo.Length == 0) {
			Debug.Log("File is empty, not loading vis");
			return;
		}

		visFileSizeAtLoad = fileInfo.Length;
		dialogPack.SetActive(false);
		if( localCacheManager != null && !string.IsNullOrEmpty( iosAppInfo.patientSupabaseId ) )
			localCacheManager.OnPatientOpened( iosAppInfo.patientSupabaseId );

		vfr = new VisFileReader( iosAppInfo.visFileUrl );
		try {
		vfr.openFile();

		// A container newer than VIS_DATA_VERSION is rejected before the current stage is ended.
		if(vfr.visDataVersion > VIS_DATA_VERSION) {
			vfr.close();
			unsupportedVisFileDialog.SetActive(true);
			return;
		}

		// Show the loader while the workspace is being read.
		loaderGO.SetActive(true);

		// readSync stage
		stateManager.getStage(stateManager.activeStage).endStage();

		Debug.Log("Load Started!");

		StateManager.ActiveStage activeStage = (StateManager.ActiveStage)vfr.readInt( getVisDataName( "ActiveStage" ) );
		// Read-only sessions open in the universal viewer unless the saved stage is ALIGN_MOVE.
		if(getIosAppInfo().isReadOnly && activeStage != StateManager.ActiveStage.ALIGN_MOVE) {
			activeStage = StateManager.ActiveStage.UNIVERSAL_VIEWER;
		}
		stateManager.setActiveStageWithMigration(vfr, activeStage); // this sets the state
		currentStage = stateManager.getStage(stateManager.activeStage);

		jawModelInitializer.loadStructureFromStream( vfr );
		currentStage.loadStructureFromStream( vfr );

		// Keyed settings are read here on the main thread. The bulk data follows on the load
		// thread.
		speedRepository.loadedSpeedFromVis( vfr.readConfig( VisConfig.visFileKey ) );
		statusRepository.loadInfoFromStream( vfr );
		printSettingsRepository.loadFromVis( vfr );
		patientDescriptionRepository.loadFromVis( vfr );
		// A file without a stored name keeps the name already set in iosAppInfo.
		try {
			iosAppInfo.patientName = vfr.readString( VisConfig.patientNameKey );
		} catch(System.Collections.Generic.KeyNotFoundException) {
			Debug.LogWarning("Name not found for patient");
		}
		} catch(Exception) {
			// The reader stays set, so no save writes over the file that could not be read.
			try { vfr.close(); } catch { }
			loaderGO.SetActive(false);
			// Rethrown after hiding the loader, so the caller still sees the failure.
			throw;
		}

		// From here the reader belongs to the load thread, and vfr stays set until that thread
		// finishes, which blocks saves meanwhile.
		loadingThread = new Thread( loadThreadProcedure );

		Debug.Log("Load SYNC 1 DONE");
		loadingThread.Start();
	}

	void loadThreadProcedure() {
		try {
			Debug.Log("Load ASYNC Started!");

			jawModelInitializer.loadDataFromStream( vfr );
			currentStage.loadDataFromStream( vfr );

			stateManager.loadUndoFromStream( vfr );

			// vfr is closed and cleared before loadingAsyncDone is set, so the busy marker is
			// already released when Update runs the hand-off.
			vfr.close();
			vfr = null;

			// Snapshot the loaded file for the persist patch builder.
			if(!string.IsNullOrEmpty(iosAppInfo.patientSupabaseId))
				patchBuilder.SnapshotAfterLoad(iosAppInfo.visFileUrl);

			Debug.Log("Load ASYNC DONE!");
		} catch(Exception e) {
			Debug.LogError("Load ASYNC FAILED: " + e);
			// Tell the UI thread the load failed and close the reader.
			try { vfr?.close(); } catch { }
			vfr = null;
			loadFailedAsync = true;
		} finally {
			// Set in finally, so Update learns the thread ended whether it succeeded or failed.
			loadingAsyncDone = true;
		}
	}

	public void setVisFileUrl(string message) {
		iosAppInfo.visFileUrl = message;
		loadWorkspace();
	}

	public string getPatientName() {
		int maxLen = 30;
		// Names longer than 30 characters are cut to their first 30; for example, a 42-character
		// name returns characters 0–29.
		if(iosAppInfo.patientName.Length > maxLen) return iosAppInfo.patientName.Substring(0, maxLen);
		return iosAppInfo.patientName;
	}

	public void setReadOnly(string readOnlyString) {
		Debug.Log("ReadOnly state obtained: " + readOnlyString);
		// bool.Parse accepts "true" or "false" in any letter case and throws on any other text.
		bool isReadOnly = bool.Parse(readOnlyString);
		iosAppInfo.isReadOnly = isReadOnly;
		if(isReadOnly) {
			canSave = false;
		} else {
			canSave = true;
		}
	}

	public void setReadOnly(bool isReadOnly) {
		Debug.Log("ReadOnly state obtained: " + isReadOnly);
		iosAppInfo.isReadOnly = isReadOnly;
		if(isReadOnly) {
			canSave = false;
		} else {
			canSave = true;
		}
	}

	public void setPatientName(string name) {
		iosAppInfo.patientName = name;
	}

	// Stores the case id and, when there is one, starts the case lock heartbeat.
	public void setPatientSupabaseId(string id) {
		// A null id is stored as an empty string, which starts no heartbeat.
		iosAppInfo.patientSupabaseId = id ?? "";
		if(!string.IsNullOrEmpty(iosAppInfo.patientSupabaseId))
			StartCoroutine(LockHeartbeatCoroutine());
	}

	IEnumerator LockHeartbeatCoroutine() {
		// Captured once, so the loop can detect when a different case is opened.
		string patientId = iosAppInfo.patientSupabaseId;
		string deviceId = SystemInfo.deviceUniqueIdentifier;

		Debug.Log($"[WorkspaceLoader] Lock heartbeat started for {patientId}");

		while(true) {
			// Waits 120 real-time seconds before each beat, so the first beat goes out two minutes
			// after start and a paused time scale does not delay it.
			yield return new WaitForSecondsRealtime(120f);
			// The coroutine ends as soon as the stored case id differs from the captured one.
			if(iosAppInfo.patientSupabaseId != patientId) yield break;
			if(Application.internetReachability == NetworkReachability.NotReachable) {
				Debug.Log("[WorkspaceLoader] Offline — skipping heartbeat.");
				continue;
			}
			try {
				string userPath = System.IO.Path.Combine(Application.persistentDataPath, "folderv1", "user.save");
				// If no saved user exists, only this beat is skipped, and the loop keeps running.
				if(!System.IO.File.Exists(userPath)) continue;
				TeldezoUser user;
				using(System.IO.Stream stream = System.IO.File.Open(userPath, System.IO.FileMode.Open)) {
					System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
					user = (TeldezoUser)bf.Deserialize(stream);
				}
				if(user == null || string.IsNullOrEmpty(user.token)) continue;
				// Fire-and-forget; the response only feeds the lockLostToAnotherDevice flag.
				_ = SendHeartbeatAsync(this, user.token, patientId, deviceId);
				Debug.Log($"[WorkspaceLoader] Lock heartbeat sent.");
			} catch(Exception ex) {
				Debug.LogWarning($"[WorkspaceLoader] Heartbeat failed: {ex.Message}");
			}
		}
	}

	/// <summary>
	/// Returns the Base64 MD5 digest of the file, or null on any read error. A null never equals a
	/// stored hash, so the caller treats it as changed.
	/// </summary>
	static string ComputeFileHashSafe(string path) {
		try {
			using(MD5 md5 = MD5.Create())
			using(System.IO.FileStream fs = System.IO.File.OpenRead(path)) {
				return Convert.ToBase64String(md5.ComputeHash(fs));
			}
		} catch(Exception ex) {
			Debug.LogWarning($"[WorkspaceLoader] Content hash failed: {ex.Message}");
			return null;
		}
	}

	static readonly HttpClient heartbeatClient = new HttpClient();
	private static async Task SendHeartbeatAsync(WorkspaceLoader owner, string token, string patientId, string deviceId) {
		try {
			// The endpoint URL is built from the first NetworkingDataSource found, including
			// inactive ones.
			string baseUrl = FindAnyObjectByType<NetworkingDataSource>(FindObjectsInactive.Include).baseUrl + "rest/v1/rpc/heartbeat_patient_lock";
			string json = $"{{\"p_patient_id\":\"{patientId}\",\"p_device_id\":\"{deviceId}\"}}";
			var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, baseUrl);
			req.Headers.Add("apikey", "YOUR_SUPABASE_ANON_KEY");
			req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
			req.Content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
			// The 15-second timeout cancels the request, and the catch below logs the resulting
			// exception.
			using(var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15)))
			{
				var response = await heartbeatClient.SendAsync(req, cts.Token);
				string result = await response.Content.ReadAsStringAsync();
				// Only a successful response whose body is "false", ignoring case and surrounding
				// whitespace, marks the lock as lost. Errors and any other body leave the flag as
				// it was.
				if (response.IsSuccessStatusCode && result.Trim().ToLower() == "false")
				{
					Debug.LogWarning("[WorkspaceLoader] Lock lost — case is now locked by another device. Saves will be stored as a conflict version.");
					// The method is static, so the owning loader is passed in to receive the flag.
					if(owner != null) owner.lockLostToAnotherDevice = true;
				}
			}
		}
		catch(Exception ex) { Debug.LogWarning($"[WorkspaceLoader] Heartbeat HTTP failed: {ex.Message}"); }
	}

	/// <summary>
	/// Both setReadOnly overloads and the license callbacks toggle this flag, and whichever runs
	/// last decides whether saves go ahead.
	/// </summary>
	public bool canSave = true;
	public bool lockLostToAnotherDevice = false;

	public void setPreviewUrl(string previewUrl) {
		// only save for future backup
		iosAppInfo.previewUrl = previewUrl;
	}

	public IosAppInfo getIosAppInfo() {
		return iosAppInfo;
	}

	/// <summary>
	/// Holds the current case's path, name, id, preview URL and read-only state for the session.
	/// </summary>
	IosAppInfo iosAppInfo = new IosAppInfo();

	// Typed persist patch builder.
	readonly VisPatchBuilder patchBuilder = new VisPatchBuilder();
	// Last loaded/saved vis file size — drives the "file unchanged" dirty-flag skip.
	long visFileSizeAtLoad = -1;

	public override void doOnLicenseMet() {
		canSave = true;
	}

	public override void doOnLicenseNotMet() {
		canSave = false;
	}

}
