/*
 * Loads up to two jaw models from file paths and wires each jaw into click, tooth and attachment
 * events. It keeps three lists (game objects, ModelHandlers, JawComposites) whose positions match
 * the modelIndex given to each jaw. loadModel either starts all jaws at once and counts pending
 * loads, or chains them so each jaw's completion callback starts the next; both routes end by
 * starting the next stage unless that is suppressed. The same lists are rebuilt from a workspace
 * stream through the structure and data methods, then prepareSync and finishLoadingAsync. A single
 * tooth gizmo at a time can be spawned on one tooth or a group, and it reports start and end poses
 * when a handle is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using g3;
using Lean.Touch;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Must sit on a GameObject that also carries a JawMarginalPositionDisplayer, because every jaw
/// registration fetches it with gameObject.GetComponent and uses the result directly.
/// </summary>
public class JawModelInitializer : MonoBehaviour, IWorkspaceLoadable
{
    /// <summary>
    /// Instantiated by both createGizmoForTooth and createMultiTeethGizmo.
    /// </summary>
    public GameObject toothGizmoPrefab;
    public GameObject multiTeethGizmoPrefab;

    /// <summary>
    /// The one live gizmo. Its jaw and tooth indexes stay -1 until createGizmoForTooth sets them,
    /// and destroyGizmo uses them to find the GizmoPivotSelector and the highlight to remove.
    /// </summary>
    private GameObject toothGizmoGO = null;
    private int toothGizmoJawIndex = -1;
    private int toothGizmoToothIndex = -1;


    /// <summary>
    /// Position decides the jaw type: entry 0 loads as upper, entry 1 as lower, and a third entry
    /// makes loading throw. Empty entries are skipped.
    /// </summary>
    public string[] paths;
    /// <summary>
    /// When true, the parallel finish skips the stage change; in the sequential finish, mini-MVP
    /// mode still starts its stage.
    /// </summary>
    public bool suppressStageOnFinish;

    /// <summary>
    /// Rebuilt from paths by loadModel. isLoaded marks jaws whose completion callback has run.
    /// </summary>
    private ModelToLoad[] models;
    /// <summary>
    /// Cloned once per jaw. The clone must carry ModelHandler, JawComposite, ModelSelector and
    /// TeethMarginalPositionDisplayer components, because loading fetches them without null checks.
    /// </summary>
    public GameObject templateObject;

    /* This list contains all loaded gameobjects in scene. Used for iteration over
     * all opened jaws in scene.
     */
    public List<GameObject> loadedGameObjects = new List<GameObject>();

    /* List of the ModelHandlers from loaded Teeth, every ModelHandler holds the
     * teethModels and OriginJawData
     */
    public List<ModelHandler> modelHandlers = new List<ModelHandler>();

    /* List of the Jaw composites from handled teeth. Contains the gizmo logic.
     */
    public List<JawComposite> jawComposites = new List<JawComposite>();

    /// <summary>
    /// Supplies the stage controllers started when loading ends and the align stage controller that
    /// records multi-tooth moves.
    /// </summary>
    public StateManager stateManager;
    /// <summary>
    /// Shown while a jaw loads. The sequential path hides it after each jaw; the parallel path
    /// hides it after the last one.
    /// </summary>
    public GameObject progressBar;
    public bool isMiniMVPMode;

    /// <summary>
    /// Re-raise jaw and tooth clicks coming from every jaw's JawComposite, and jaw clicks from its
    /// ModelSelector, to outside listeners.
    /// </summary>
    public ModelWithIndexSelectedEvent onJawClicked = new ModelWithIndexSelectedEvent();
    public ToothWithIndexSelectedEvent onToothClicked = new ToothWithIndexSelectedEvent();

    /// <summary>
    /// Snapshot of tooth local poses taken when a gizmo handle is selected. Every handle shares it,
    /// each select overwrites it, and deselect handlers read it.
    /// </summary>
    private List<Vector3> beginMovePositions = new List<Vector3>();
    private List<Quaternion> beginRotatePositions = new List<Quaternion>();

    /* Loads TeethModels from the local variable paths.
     */
    public void loadModel()
    {
        // Rebuilt on each call, so every path starts out as not loaded.
        models = new ModelToLoad[paths.Length];
        for (int i = 0; i < paths.Length; i++)
        {
            models[i] = new ModelToLoad(paths[i], false);
        }

        // Parallel startup loading, only when ImportPerfV2 is on and not on mobile platforms.
        if (TeldezoFeatureFlags.ImportPerfV2 && !Application.isMobilePlatform)
        {
            loadModelsParallel();
            return;
        }
        // Sequential chain starting at the first path.
        loadModelsRecursive(0);
    }

    /// <summary>
    /// Starts loading all jaws at once and begins the next stage after the last one has finished.
    /// </summary>
    private void loadModelsParallel()
    {
        // The counter and flag are locals captured by finishIfAllLoaded and by each jaw's
        // callback, so each call of this method has its own pair.
        int pendingLoads = 0;
        // Set once every jaw load has been started, so the finish runs only after all of them are done.
        bool startupDone = false;

        // Called after the loop and after every completed jaw. It acts once all jaws have been
        // started and none is pending. Example with two paths: pending rises to 2 and the
        // post-loop call returns. The first callback drops it to 1 and returns. The second drops
        // it to 0, hides the bar and starts the stage. With both paths empty, pending stays 0 and
        // the post-loop call finishes at once.
        void finishIfAllLoaded()
        {
            if (!startupDone || pendingLoads > 0)
                return;
            progressBar.SetActive(false);
            if (suppressStageOnFinish)
            {
                Debug.Log("[refinement] finishIfAllLoaded: stage přepnutí potlačeno.");
                return;
            }
            // Mini-MVP mode goes to the idle model stage; otherwise the separation idle stage
            // begins.
            if (isMiniMVPMode) 
                stateManager.idleModelStageController.beginStage();
            else
                stateManager.separationIdleStageController.beginStage();
        }

        for (int i = 0; i < models.Length; i++)
        {
            // Copied so each callback captures its own index rather than the shared for-loop
            // variable, which would hold models.Length by the time callbacks run.
            int index = i;
            Debug.Log("Model: " + i + " preload! of " + models.Length);
            // break, not continue: the first already-loaded entry ends the loop, so later entries
            // are not started in this call.
            if (models[i].isLoaded) break;
            Debug.Log("Model: " + i + " loading!");

            ModelHandler.ModelJawType jawType = ModelHandler.ModelJawType.UNDEFINED;
            if (i == 0) jawType = ModelHandler.ModelJawType.UPPER;
            if (i == 1) jawType = ModelHandler.ModelJawType.LOWER;
            // With three or more paths, this throws after the first two jaws have already been
            // started and before startupDone is set.
            if (i >= 2)
            {
                throw new InvalidOperationException("Cannot load more than two jaws");
            }

            string path = models[i].path;
            // Corrupt / old .vis entries can carry an unusable jaw path. Skip it with a warning
            // so the case opens without the broken jaw.
            if (!string.IsNullOrEmpty(path) && Path.HasExtension(path))
            {
                // Reached only for a non-empty path that has an extension. A name with no dot
                // falls to the warning branch below.
                progressBar.SetActive(true);
                GameObject newModel =
                    Instantiate(templateObject, new Vector3(),
                        Quaternion.identity, transform);
                // modelIndex is the count taken before the Add below, so it equals this jaw's
                // position in all three lists. If path 0 is skipped, the lower jaw gets index 0.
                ModelHandler modelHandler = newModel.GetComponent<ModelHandler>();
                modelHandler.initializer = this;
                modelHandler.modelIndex = loadedGameObjects.Count;
                modelHandler.path = models[i].path;
                // Loading is started here, and completion is reported through onLoadedDone, which
                // is subscribed further down.
                modelHandler.load(jawType);

                try
                {
                    // Registers the jaw's displayer under the requested type right away. Any type
                    // but UPPER goes to lowerJawLoaded, and a throw is logged without stopping the
                    // load.
                    if (jawType == ModelHandler.ModelJawType.UPPER)
                    {
                        gameObject.GetComponent<JawMarginalPositionDisplayer>()
                            .upperJawLoaded(newModel.GetComponent<TeethMarginalPositionDisplayer>());
                    }
                    else
                    {
                        gameObject.GetComponent<JawMarginalPositionDisplayer>()
                            .lowerJawLoaded(newModel.GetComponent<TeethMarginalPositionDisplayer>());
                    }
                }
                catch (Exception _vex)
                {
                    Debug.LogError("[NEWCASE] marginalPositionDisplayer."
                                   + (jawType == ModelHandler.ModelJawType.UPPER ? "upperJawLoaded" : "lowerJawLoaded")
                                   + " threw (continuing): " + _vex);
                }

                // All three lists receive the entry in the same pass, which keeps their indexes
                // aligned.
                loadedGameObjects.Add(newModel);
                modelHandlers.Add(modelHandler);

                JawComposite jawComposite = newModel.GetComponent<JawComposite>();
                jawComposite.onToothClick.AddListener(_onToothClick);
                jawComposite.onJawClick.AddListener(_onJawClicked);
                jawComposite.onAttachementRelocation.AddListener(_onAttachementRelocation);
                jawComposites.Add(jawComposite);

                // Counted before subscribing, and decremented in the finally below, so a throwing
                // callback body still lets the finish run.
                pendingLoads++;
                modelHandler.onLoadedDone += () =>
                {
                    try
                    {
                        // Moved from ModelHandler to be ran on main thread (from side thread)
                        newModel.GetComponent<ModelSelector>().onJawClicked.AddListener(_onJawClicked);
                        // Set in both the try and the catch, so a failed callback still counts the
                        // jaw as loaded.
                        models[index].isLoaded = true;

                        // If jaw type was mismatched, correct it using detected type
                        // and update the marginal position displayer with the correct type
                        if (modelHandler.jawTypeMismatchDetected)
                        {
                            // The handler can detect a different jaw type than the one its
                            // position implied. Its type is overwritten and the displayer is
                            // registered again under the detected type, so getMHByJawType and
                            // getJCByJawType find the jaw by what was detected.
                            ModelHandler.ModelJawType correctedType = modelHandler.detectedJawType;
                            Debug.LogWarning("Auto-correcting jaw type from " +
                                modelHandler.jawType + " to " + correctedType);
                            modelHandler.jawType = correctedType;

                            if (correctedType == ModelHandler.ModelJawType.UPPER)
                                gameObject.GetComponent<JawMarginalPositionDisplayer>()
                                    .upperJawLoaded(newModel.GetComponent<TeethMarginalPositionDisplayer>());
                            else
                                gameObject.GetComponent<JawMarginalPositionDisplayer>()
                                    .lowerJawLoaded(newModel.GetComponent<TeethMarginalPositionDisplayer>());
                        }

                        Debug.Log("Model: " + index + " loaded" + (modelHandler.jawTypeMismatchDetected
                            ? " (jaw type auto-corrected to " + modelHandler.jawType + ")" : ""));
                    }
                    catch (Exception _vex)
                    {
                        Debug.LogError("[NEWCASE] onLoadedDone body threw for model " + index + " (continuing to beginStage): " + _vex);
                        models[index].isLoaded = true;
                    }
                    finally
                    {
                        // Runs whether or not the body threw, so every started jaw is counted down
                        // exactly once.
                        pendingLoads--;
                        finishIfAllLoaded();
                    }
                };
            }
            else if (!string.IsNullOrEmpty(path))
            {
                Debug.LogWarning("[NEWCASE] Skipping invalid model path '" + path + "' (corrupt/old .vis entry) — opening case without this jaw.");
            }
            else
            {
                Debug.Log("Model: " + i + " skipped (empty path)");
            }
        }
        // Set only after every jaw has been started, so a callback that fires during the loop
        // cannot finish early.
        startupDone = true;
        finishIfAllLoaded();
    }

    /* Loads all models from the local path array. Recursive because each jaw
     * loads asynchronously and the next one starts after it is done.
     */
    private void loadModelsRecursive(int index)
    {
        Debug.Log("Model: " + index + " preload! of " + models.Length);
        // Ends the chain at the end of the array or at the first entry already loaded. Example
        // with two valid paths: index 0 loads, its callback calls index 1, whose callback calls
        // index 2, which lands here and starts the stage.
        if (models.Length <= index || models[index].isLoaded)
        {
            // Unlike the parallel finish, mini-MVP mode is checked before suppressStageOnFinish,
            // so it starts its stage even when suppression is set. The progress bar is not touched
            // here.
            if (isMiniMVPMode)
                stateManager.idleModelStageController.beginStage();
            else if (suppressStageOnFinish)
                Debug.Log("[refinement] sequential finish: stage přepnutí potlačeno.");
            else
                stateManager.separationIdleStageController.beginStage();
            return;
        }

        Debug.Log("Model: " + index + " loading!");

        ModelHandler.ModelJawType jawType = ModelHandler.ModelJawType.UNDEFINED;
        if (index == 0) jawType = ModelHandler.ModelJawType.UPPER;
        if (index == 1) jawType = ModelHandler.ModelJawType.LOWER;
        // Reached only with more than two paths, because index 2 with two paths already returned
        // above.
        if (index >= 2)
        {
            throw new InvalidOperationException("Cannot load more than two jaws");
        }

        string path = models[index].path;
        // Corrupt / old .vis entries can carry an unusable jaw path. Skip it with a warning
        // so the case opens without the broken jaw.
        if (!string.IsNullOrEmpty(path) && Path.HasExtension(path))
        {
            progressBar.SetActive(true);
            GameObject newModel =
                Instantiate(templateObject, new Vector3(),
                    Quaternion.identity, transform);
            ModelHandler modelHandler = newModel.GetComponent<ModelHandler>();
            modelHandler.initializer = this;
            modelHandler.modelIndex = loadedGameObjects.Count;
            modelHandler.path = models[index].path;
            modelHandler.load(jawType);

            try
            {
                if (jawType == ModelHandler.ModelJawType.UPPER)
                {
                    gameObject.GetComponent<JawMarginalPositionDisplayer>().upperJawLoaded(
                        newModel.GetComponent<TeethMarginalPositionDisplayer>());
                }
                else
                {
                    gameObject.GetComponent<JawMarginalPositionDisplayer>().lowerJawLoaded(
                        newModel.GetComponent<TeethMarginalPositionDisplayer>());
                }
            }
            catch (Exception _vex)
            {
                Debug.LogError("[NEWCASE] marginalPositionDisplayer."
                               + (jawType == ModelHandler.ModelJawType.UPPER ? "upperJawLoaded" : "lowerJawLoaded")
                               + " threw (continuing): " + _vex);
            }

            loadedGameObjects.Add(newModel);
            modelHandlers.Add(modelHandler);

            JawComposite jawComposite = newModel.GetComponent<JawComposite>();
            jawComposite.onToothClick.AddListener(_onToothClick);
            jawComposite.onJawClick.AddListener(_onJawClicked);
            jawComposite.onAttachementRelocation.AddListener(_onAttachementRelocation);
            jawComposites.Add(jawComposite);

            modelHandler.onLoadedDone += () =>
            {
                try
                {
                    // Moved from ModelHandler to be ran on main thread (from side thread)
                    newModel.GetComponent<ModelSelector>().onJawClicked.AddListener(_onJawClicked);
                    // Hidden after each jaw; the next recursive call shows it again if another jaw
                    // loads.
                    progressBar.SetActive(false);
                    models[index].isLoaded = true;

                    // If jaw type was mismatched, correct it using detected type
                    // and update the marginal position displayer with the correct type
                    if (modelHandler.jawTypeMismatchDetected)
                    {
                        ModelHandler.ModelJawType correctedType = modelHandler.detectedJawType;
                        Debug.LogWarning("Auto-correcting jaw type from " +
                            modelHandler.jawType + " to " + correctedType);
                        modelHandler.jawType = correctedType;
                        jawType = correctedType;

                        if (correctedType == ModelHandler.ModelJawType.UPPER)
                            gameObject.GetComponent<JawMarginalPositionDisplayer>()
                                .upperJawLoaded(newModel.GetComponent<TeethMarginalPositionDisplayer>());
                        else
                            gameObject.GetComponent<JawMarginalPositionDisplayer>()
                                .lowerJawLoaded(newModel.GetComponent<TeethMarginalPositionDisplayer>());
                    }

                    Debug.Log("Model: " + index + " loaded" + (modelHandler.jawTypeMismatchDetected
                        ? " (jaw type auto-corrected to " + modelHandler.jawType + ")" : ""));
                }
                catch (Exception _vex)
                {
                    Debug.LogError("[NEWCASE] onLoadedDone body threw for model " + index + " (continuing to beginStage): " + _vex);
                    models[index].isLoaded = true;
                }
                finally
                {
                    // In the finally block, so the next jaw starts even if the body threw.
                    loadModelsRecursive(index + 1);
                }
            };
        }
        else if (!string.IsNullOrEmpty(path))
        {
            Debug.LogWarning("[NEWCASE] Skipping invalid model path '" + path + "' (corrupt/old .vis entry) — opening case without this jaw.");
            // Skipped entries continue the chain immediately, without waiting for any callback.
            loadModelsRecursive(index + 1);
        }
        else
        {
            Debug.Log("Model: " + index + " skipped (empty path)");
            loadModelsRecursive(index + 1);
        }
    }

    /* Sets the active parameter of all models but exception, used to hide all jaws but one, for alignment
     */
    public void hideAllExcept(GameObject exception)
    {
        // Only deactivates; the excepted jaw keeps whatever active state it already had.
        loadedGameObjects.ForEach((go) =>
        {
            if (go != exception)
                go.SetActive(false);
        }
        );
    }

    public void hideAll()
    {
        loadedGameObjects.ForEach((go) => go.SetActive(false));
    }

    public void showAll()
    {
        loadedGameObjects.ForEach((go) => go.SetActive(true));
    }

    /// <summary>
    /// Only activates separated jaws. Non-separated ones keep their current state.
    /// </summary>
    public void showAllSeparated()
    {
        loadedGameObjects.ForEach((go) =>
        {
            if (go.GetComponent<ModelHandler>().isSeparated)
                go.SetActive(true);
        });
    }

    /// <summary>
    /// Mirror of showAllSeparated: it activates non-separated jaws and leaves separated ones as
    /// they are.
    /// </summary>
    public void showNonSeparatedAsReference()
    {
        loadedGameObjects.ForEach((go) =>
        {
            if (!go.GetComponent<ModelHandler>().isSeparated)
                go.SetActive(true);
        });
    }

    /// <summary>
    /// Unity defers Destroy to the end of the frame, while the lists empty at once. The next loaded
    /// jaw therefore gets modelIndex 0.
    /// </summary>
    public void clearAllModels()
    {
        foreach (var lgo in loadedGameObjects)
        {
            Destroy(lgo);
        }

        loadedGameObjects.Clear();
        modelHandlers.Clear();
        jawComposites.Clear();
    }

    public bool hasAddedBase()
    {
        // Any on an empty list gives false and All gives true, so with no jaws loaded,
        // hasAddedAllBases and hasSeparatedAllJaws both report true.
        return modelHandlers.Any(mh => mh.modelBaseEnabled);
    }
    public bool hasAddedAllBases()
    {
        return modelHandlers.All(mh => mh.modelBaseEnabled);
    }

    public bool hasSeparatedJaw()
    {
        return modelHandlers.Any(mh => mh.isSeparated);
    }
    public bool hasSeparatedAllJaws()
    {
        return modelHandlers.All(mh => mh.isSeparated);
    }

    /// <summary>
    /// Returns the first handler whose current type matches, or null. Auto-correction after load
    /// can change which handler matches.
    /// </summary>
    public ModelHandler getMHByJawType(ModelHandler.ModelJawType jawType)
    {
        foreach (var mh in modelHandlers)
        {
            if (mh.jawType == jawType)
                return mh;
        }
        return null;
    }

    /// <summary>
    /// Matches through each composite's handler, so it agrees with getMHByJawType after a type
    /// correction.
    /// </summary>
    public JawComposite getJCByJawType(ModelHandler.ModelJawType jawType)
    {
        foreach (var jc in jawComposites)
        {
            if (jc.mh.jawType == jawType)
                return jc;
        }
        return null;
    }

    // Designed for Position markings to switch.
    internal void setJawVisible(ModelHandler.ModelJawType jawType)
    {
        // A missing jaw is ignored, but the wings are still updated. Any type other than UPPER is
        // passed to the wings as false.
        ModelHandler modelHandler = getMHByJawType(jawType);
        if (modelHandler != null)
        {
            modelHandler.gameObject.SetActive(true);
        }

        // Synchronize wings visibility
        if (WingsManager.instance != null) WingsManager.instance.setJawVisibility(jawType == ModelHandler.ModelJawType.UPPER, true);
    }

    internal void setJawHidden(ModelHandler.ModelJawType jawType)
    {
        // Same shape as setJawVisible, with the inactive state.
        ModelHandler modelHandler = getMHByJawType(jawType);
        if (modelHandler != null)
        {
            modelHandler.gameObject.SetActive(false);
        }

        // Synchronize wings visibility
        if (WingsManager.instance != null) WingsManager.instance.setJawVisibility(jawType == ModelHandler.ModelJawType.UPPER, false);
    }

    /* -------------------------------------------------------------------------------
     * File input/output section
     * ------------------------------------------------------------------------------- 
     */
    private string getVisDataName(string append)
    {
        // Example: "LoadedGameObjectsCount" becomes the key
        // "JawModelInitializer/LoadedGameObjectsCount", which the reader must ask for by the same
        // name.
        return "JawModelInitializer/" + append;
    }

    public void saveStructureToStream(VisFileWriter vfw)
    {
        // The count is written first so the reader knows how many per-jaw structure blocks follow,
        // in loadedGameObjects order.
        vfw.write(loadedGameObjects.Count, getVisDataName("LoadedGameObjectsCount"));
        for (int i = 0; i < loadedGameObjects.Count; i++)
        {
            loadedGameObjects[i].GetComponent<ModelHandler>().saveStructureToStream(vfw);
        }
    }

    public void saveDataToStream(VisFileWriter vfw)
    {
        // Written in modelHandlers order. loadDataFromStream reads in the same order and relies on
        // loadStructureFromStream having rebuilt that list first.
        for (int i = 0; i < modelHandlers.Count; i++)
        {
            modelHandlers[i].saveDataToStream(vfw);
        }
    }

    public void loadStructureFromStream(VisFileReader vfr)
    {
        // Rebuilds each jaw from the template and lets its handler read its own block instead of
        // calling load. The wiring that the load callback would do is done here at once, because
        // no load callback follows.
        int count = vfr.readInt(getVisDataName("LoadedGameObjectsCount"));
        for (int i = 0; i < count; i++)
        {
            GameObject newModel = Instantiate(templateObject, new Vector3(),
                Quaternion.identity, transform);
            ModelHandler modelHandler = newModel.GetComponent<ModelHandler>();
            modelHandler.initializer = this;
            modelHandler.modelIndex = loadedGameObjects.Count;
            modelHandler.loadStructureFromStream(vfr);
            modelHandlers.Add(modelHandler);

            JawComposite jawComposite = newModel.GetComponent<JawComposite>();
            jawComposite.onToothClick.AddListener(_onToothClick);
            jawComposite.onJawClick.AddListener(_onJawClicked);
            jawComposite.onAttachementRelocation.AddListener(_onAttachementRelocation);
            jawComposites.Add(jawComposite);

            // Moved from ModelHandler to be ran on main thread (from side thread)
            newModel.GetComponent<ModelSelector>().onJawClicked.AddListener(_onJawClicked);
            loadedGameObjects.Add(newModel);
        }
    }

    public void loadDataFromStream(VisFileReader vfr)
    {
        foreach (ModelHandler mh in modelHandlers)
        {
            mh.loadDataFromStream(vfr);
        }
    }

    public void prepareSync()
    {
        // Handlers prepare first. Then each jaw registers with the marginal displayer under the
        // type restored from the stream, and UNDEFINED goes to the lower branch.
        foreach (ModelHandler modelHandler in modelHandlers)
            modelHandler.prepareSync();

        foreach (GameObject newModel in loadedGameObjects)
        {
            ModelHandler modelHandler = newModel.GetComponent<ModelHandler>();
            if (modelHandler.jawType == ModelHandler.ModelJawType.UPPER)
            {
                gameObject.GetComponent<JawMarginalPositionDisplayer>().upperJawLoaded(
                    newModel.GetComponent<TeethMarginalPositionDisplayer>());
            }
            else
            {
                gameObject.GetComponent<JawMarginalPositionDisplayer>().lowerJawLoaded(
                    newModel.GetComponent<TeethMarginalPositionDisplayer>());
            }
        }
    }

    public void finishLoadingAsync()
    {
        // Forwards to every handler in list order.
        foreach (ModelHandler modelHandler in modelHandlers)
            modelHandler.finishLoadingAsync();
    }

    public GameObject getJawGameObjectByIndex(int index)
    {
        // -1 means no jaw and yields null; any other out-of-range index throws from the list
        // indexer.
        if (index == -1)
            return null;
        return loadedGameObjects[index];
    }

    private void _onJawClicked(int index, RayHitInfo rayHitInfo)
    {
        this.onJawClicked.Invoke(index, rayHitInfo);
    }

    public void _onToothClick(int jawIndex, int toothIndex, RayHitInfo rayHitInfo)
    {
        this.onToothClicked.Invoke(jawIndex, toothIndex, rayHitInfo);
    }

    internal void _onAttachementRelocation((int toolIndex, int receiveIndex,
            int toothIndex, Vector3 oldPos, Quaternion oldRot, Vector3 newPos, Quaternion newRot) data)
    {
        // Unpacks the tuple raised by a JawComposite and hands each field to the state manager.
        stateManager._alignAttachementRelocateAttachement(data.toolIndex, data.receiveIndex, data.toothIndex,
            data.oldPos, data.oldRot, data.newPos, data.newRot);
    }

    public void createMultiTeethGizmo(List<(int, int)> teeth, ToothActionPerformedDelegate callbackDelegate)
    {
        // false keeps the current highlight, since only the gizmo is being replaced.
        destroyGizmo(false);
        g3.Vector3f sumPos = new Vector3f();
        List<g3.Quaternionf> rots = new List<g3.Quaternionf>();
        // Position is the plain mean of the tooth positions; rotation averages each tooth's world
        // rotation composed with its long axis. Example: teeth at (0,0,0) and (2,0,0) give
        // (1,0,0). teeth must be non-empty, since First() below throws on an empty list.
        for (int i = 0; i < teeth.Count; i++)
        {
            ToothModel tooth = jawComposites[teeth[i].Item1].teethModels[teeth[i].Item2];
            sumPos += tooth.boundModelGO.transform.position;
            rots.Add( (tooth.boundModelGO.transform.rotation * tooth.longAxisRotation) );
        }
        sumPos /= teeth.Count;
        Quaternionf averageRot = averageApprox(rots);

        List<GameObject> teethGO = teeth.Select((toothIndexes) => jawComposites[toothIndexes.Item1]
            .teethModels[toothIndexes.Item2].boundModelGO).ToList();
        // Parented to the first tooth so it moves with it, then placed in world space at the mean
        // pose.
        toothGizmoGO = Instantiate(toothGizmoPrefab, teethGO.First().transform);
        toothGizmoGO.transform.rotation = averageRot;
        toothGizmoGO.transform.position = sumPos;
        ToothGizmoController tgc = toothGizmoGO.GetComponent<ToothGizmoController>();
        tgc.setTargetToChildren(teethGO);
        ToothKeyboardController tkc = toothGizmoGO.GetComponent<ToothKeyboardController>();
        // The keyboard handler comes from this object's StateManager component, and only the first
        // tooth's ToothRotateHelper is passed.
        tkc.setTargetToChildren(GetComponent<StateManager>().
            GetComponent<KeyboardInputHandler>(), teethGO, teeth, tgc, teethGO.First().GetComponent<ToothRotateHelper>(), callbackDelegate, JawType.upper);

        // Handle transformation events from gizmo handles
        foreach (var dtaax in toothGizmoGO.GetComponentsInChildren<LeanDragTranslateAlongAxis>())
        {
            var ls = dtaax.GetComponent<Lean.Touch.LeanSelectable>();
            configureLeanSelectableForMultiTeethGizmo(ls, teeth, callbackDelegate, teethGO);
        }

        foreach (var dtapc in toothGizmoGO.GetComponentsInChildren<LeanDragTranslateAlongPlane>())
        {
            var ls = dtapc.GetComponent<Lean.Touch.LeanSelectable>();
            configureLeanSelectableForMultiTeethGizmo(ls, teeth, callbackDelegate, teethGO);
        }

        foreach (var dtatad in toothGizmoGO.GetComponentsInChildren<DragRotateToothAroundAxis>())
        {
            // Rotation handles drive every selected tooth, each with its own helper, in the same
            // order as teeth.
            dtatad.targetTransforms = teethGO.Select((go) => go.transform).ToList();
            dtatad.targetRotateHelpers = teethGO.Select((go) => go.GetComponent<ToothRotateHelper>()).ToList();
            var ls = dtatad.GetComponent<Lean.Touch.LeanSelectable>();
            configureLeanSelectableForMultiTeethGizmo(ls, teeth, callbackDelegate, teethGO);
        }
        var readout = toothGizmoGO.AddComponent<GizmoValueReadout>();
        // Initialised with no jaw or tooth index (-1), unlike the single-tooth readout.
        readout.Init(stateManager, -1, -1, false);
    }

    private void configureLeanSelectableForMultiTeethGizmo(Lean.Touch.LeanSelectable ls, List<(int, int)> teeth,
        ToothActionPerformedDelegate callbackDelegate, List<GameObject> teethGO)
    {
        // Listeners are cleared first, so each handle carries just the handlers added here.
        ls.OnSelect.RemoveAllListeners();
        ls.OnSelectSet.RemoveAllListeners();
        ls.OnDeselect.RemoveAllListeners();
        ls.OnSelect.AddListener((lf) =>
        {
            // Records every tooth's start pose in teethGO order, which matches the order of teeth.
            beginMovePositions.Clear();
            beginRotatePositions.Clear();
            for (int i = 0; i < teethGO.Count; i++)
            {
                beginMovePositions.Add(teethGO[i].transform.localPosition);
                beginRotatePositions.Add(teethGO[i].transform.localRotation);
            }
        });

        ls.OnSelectSet.AddListener((lf) =>
        {
            callbackDelegate?.onToothChanged();
        });

        ls.OnDeselect.AddListener(() =>
        {
            // Copies of the start lists are passed because the shared lists get cleared by the
            // next select.
            List<Vector3> newPos = teethGO.Select((toothGO) => toothGO.transform.localPosition).ToList();
            List<Quaternion> newRot = teethGO.Select((toothGO) => toothGO.transform.localRotation).ToList();
            // Multi-tooth moves are recorded on the align stage controller directly, not through
            // callbackDelegate.
            stateManager.alignStageController.recordMoveAndRotationMultipleTeeth(teeth,
                new List<Vector3>(beginMovePositions), newPos,
                new List<Quaternion>(beginRotatePositions), newRot);
        });
    }

    public void createGizmoForTooth(int jawIndex, int toothIndex, ToothActionPerformedDelegate callbackDelegate)
    {
        // false keeps the current highlight, as in createMultiTeethGizmo.
        destroyGizmo(false);
        ToothModel tooth = jawComposites[jawIndex].teethModels[toothIndex];
        toothGizmoGO = Instantiate(toothGizmoPrefab, tooth.boundModelGO.transform);
        // Set as a local pose, so the gizmo sits at the tooth origin, aligned with its long axis,
        // and follows the tooth.
        toothGizmoGO.transform.localRotation = tooth.longAxisRotation;
        toothGizmoGO.transform.localPosition = Vector3.zero;
        ToothGizmoController tgc = toothGizmoGO.GetComponent<ToothGizmoController>();
        tgc.setTargetToChildren(new List<GameObject> { tooth.boundModelGO });
        ToothRotateHelper toothRotateHelper = tooth.boundModelGO.GetComponentInChildren<ToothRotateHelper>();
        ToothKeyboardController tkc = toothGizmoGO.GetComponent<ToothKeyboardController>();
        tkc.setTargetToChildren(stateManager.
            GetComponent<KeyboardInputHandler>(),
            new List<GameObject> { tooth.boundModelGO.gameObject },
            new List<(int, int)> { (jawIndex, toothIndex) },
            tgc, toothRotateHelper, callbackDelegate, JawType.upper);

        // Handle transformation events from gizmo handles
        foreach (var dtaax in toothGizmoGO.GetComponentsInChildren<LeanDragTranslateAlongAxis>())
        {
            var ls = dtaax.GetComponent<Lean.Touch.LeanSelectable>();
            configureLeanSelectableForSingleToothGizmo(ls, jawIndex, toothIndex, callbackDelegate, tooth);
        }

        foreach (var dtapc in toothGizmoGO.GetComponentsInChildren<LeanDragTranslateAlongPlane>())
        {
            var ls = dtapc.GetComponent<Lean.Touch.LeanSelectable>();
            configureLeanSelectableForSingleToothGizmo(ls, jawIndex, toothIndex, callbackDelegate, tooth);
        }

        // Taken from the tooth object itself, whereas the keyboard controller above got one
        // through GetComponentInChildren.
        var rot = tooth.boundModelGO.GetComponent<ToothRotateHelper>();
        foreach (var dtatad in toothGizmoGO.GetComponentsInChildren<DragRotateToothAroundAxis>())
        {
            ToothRotateHelper trh = rot;
            dtatad.toothRotateHelper = trh;
            var ls = dtatad.GetComponent<Lean.Touch.LeanSelectable>();
            configureLeanSelectableForSingleToothGizmo(ls, jawIndex, toothIndex, callbackDelegate, tooth);
        }

        // Stored so destroyGizmo can find the GizmoPivotSelector added below and cancel this
        // tooth's highlight.
        toothGizmoJawIndex = jawIndex;
        toothGizmoToothIndex = toothIndex;

        GizmoPivotSelector gps = tooth.boundModelGO.AddComponent<GizmoPivotSelector>();
        List<ToothModel> teeth = jawComposites[jawIndex].teethModels;
        // Neighbours are null at the ends of the row: tooth 0 has no toothBefore, and the last
        // tooth has no toothAfter.
        ToothModel toothBefore = toothIndex - 1 >= 0 ? teeth[toothIndex - 1] : null;
        ToothModel toothAfter = toothIndex + 1 < teeth.Count ? teeth[toothIndex + 1] : null;
        gps.Init(tooth, rot, toothGizmoGO, toothBefore, toothAfter);

        var readout = toothGizmoGO.AddComponent<GizmoValueReadout>();
        readout.Init(stateManager, jawIndex, toothIndex, true);
    }
   
    private void configureLeanSelectableForSingleToothGizmo(Lean.Touch.LeanSelectable ls,
       int jawIndex, int toothIndex, ToothActionPerformedDelegate callbackDelegate, ToothModel tooth)
    {
        ls.OnSelect.RemoveAllListeners();
        ls.OnSelectSet.RemoveAllListeners();
        ls.OnDeselect.RemoveAllListeners();
        ls.OnSelect.AddListener((lf) =>
        {
            beginMovePositions.Clear();
            beginRotatePositions.Clear();
            // A single tooth keeps one entry, which the deselect handler reads at index 0.
            beginMovePositions.Add(tooth.boundModelGO.transform.localPosition);
            beginRotatePositions.Add(tooth.boundModelGO.transform.localRotation);
        });

        ls.OnSelectSet.AddListener((lf) =>
        {
            callbackDelegate?.onToothChanged();
        });

        ls.OnDeselect.AddListener(() =>
        {
            // Reports the drag through the caller's delegate. With a null delegate, nothing is
            // recorded.
            callbackDelegate?.recordMoveAndRotateTooth(jawIndex, toothIndex,
                beginMovePositions[0], tooth.boundModelGO.transform.localPosition,
                beginRotatePositions[0], tooth.boundModelGO.transform.localRotation);
        });
    }
    public void destroyGizmo(bool cancelHighlight = true)
    {
        // Does nothing when no gizmo exists. The pivot selector lives on the tooth rather than on
        // the gizmo, so it is removed separately.
        if (toothGizmoGO != null)
        {
            if (toothGizmoJawIndex >= 0 && toothGizmoToothIndex >= 0)
            {
                var gps = jawComposites[toothGizmoJawIndex].teethModels[toothGizmoToothIndex].boundModelGO.GetComponent<GizmoPivotSelector>();
                if (gps != null)
                    Destroy(gps);
            }
            Destroy(toothGizmoGO);
            // The highlight is cancelled only when asked; both create methods pass false.
            if (cancelHighlight && toothGizmoJawIndex >= 0 && toothGizmoToothIndex >= 0)
                jawComposites[toothGizmoJawIndex].cancelHighlightTooth(toothGizmoToothIndex);
        }
    }

    public (bool base_and_not_separated, bool @base, bool separation)
        getJawSeparationStates()
    {
        // Reads modelHandlers[0], so at least one jaw must be loaded. The first value comes from
        // that jaw alone, while the other two combine all jaws.
        return (modelHandlers[0].isAlignedByOcclusalBase, hasAddedAllBases(), hasSeparatedAllJaws());
    }



    /* This function averages the Quaternions for the positioning of the handles
     * in the alignment mode. Allows for the application of the gizmos on
     * clipped rotations as well.
     */
    public static Quaternionf averageApprox(List<Quaternionf> quats)
    {
        // A linear blend: each quaternion is added at weight 0.5 and the sum is normalised. It
        // approximates an average for rotations close to each other.
        Quaternionf ret = new Quaternionf(0, 0, 0, 0);

        for (int i = 0; i < quats.Count; i++)
        {
            Quaternionf entry = quats[i];
            float inverter = 0.5f;

            if (i > 0)
            {
                // q and -q describe the same rotation, so entries pointing away from the first are
                // flipped. Example: q0 and -q0 give 0.5·q0 + 0.5·q0 = q0, whereas without the flip
                // they cancel to zero.
                if (quats[i].Dot(quats[0]) < 0f)
                    inverter = -inverter;
            }
            ret.x += inverter * entry.x;
            ret.y += inverter * entry.y;
            ret.z += inverter * entry.z;
            ret.w += inverter * entry.w;
        }

        // Normalising cancels the constant 0.5 weight, so only the direction of the sum matters.
        return (ret.Normalized);
    }

    public interface JawActionPerformedDelegate
    {
        void recordMoveAndRotateModifiedOcclusion(Vector3 oldPos, Vector3 newPos, Quaternion oldRot, Quaternion newRot);
    }

    /// <summary>
    /// Implemented by the owner of a tooth gizmo. onToothChanged fires on each OnSelectSet of a
    /// handle, and recordMoveAndRotateTooth fires on deselect of a single-tooth gizmo handle.
    /// </summary>
    public interface ToothActionPerformedDelegate
    {
        void onToothChanged();
        void recordMoveAndRotateTooth(int jawIndex, int toothIndex,
            Vector3 oldPos, Vector3 newPos, Quaternion oldRot, Quaternion newRot);
        void recordMoveMultipleTeeth(List<(int, int)> indexes, List<Vector3> oldPoses, List<Vector3> newPoses);
        void recordMoveAndRotationMultipleTeeth(List<(int, int)> indexes, List<Vector3> oldPoses, List<Vector3> newPoses, List<Quaternion> oldRots, List<Quaternion> newRots);
    }

    /// <summary>
    /// Per-path load record. loadModel creates each one with isLoaded false, and the load callbacks
    /// set it to true.
    /// </summary>
    public class ModelToLoad
    {
        public string path;
        public bool isLoaded;

        public ModelToLoad(string path, bool isLoaded)
        {
            this.path = path;
            this.isLoaded = isLoaded;
        }
    }

}
