// The start's scene builders: the scenes the app loads by name, built from the app's own components (as Unity's scene files would).
using System;
using System.Collections.Generic;
using System.Reflection;
using Lean.Touch;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;

namespace Example
{
    public static class Scenes
    {
        public const string DefaultBackendUrl = "http://127.0.0.1:54321/";
        public static string BackendUrl { get; private set; } = DefaultBackendUrl;

        public static void Register(string backendUrl)
        {
            BackendUrl = string.IsNullOrEmpty(backendUrl) ? DefaultBackendUrl : backendUrl.EndsWith("/") ? backendUrl : backendUrl + "/";
            Wiring.NotCreated.Add(typeof(MainRouter));
            Wiring.OwnObject.Add(typeof(ButtonRecolorer));
            Wiring.PrefabComponents["patientCellPrefab"] = new[] { typeof(RectTransform), typeof(PatientCellScript) };
            Wiring.PrefabComponents["categoryRowPrefab"] = new[] { typeof(RectTransform), typeof(CategoryRowScript) };
            // The jaw model: its mesh, click detector, base, letters and colouring sit on the model's own object.
            Wiring.PrefabComponents["templateObject"] = new[] { typeof(MeshFilter), typeof(MeshRenderer), typeof(ModelPreciseClickDetector), typeof(ModelHandler), typeof(JawComposite),
                typeof(JawBase), typeof(LetterCreator), typeof(ModelColorizer), typeof(ModelSelector), typeof(TeethMarginalPositionDisplayer) };
            Wiring.PrefabComponents["toothGizmoPrefab"] = new[] { typeof(ToothGizmoController), typeof(ToothKeyboardController) };
            Wiring.PrefabComponents["cellPrefab"] = new[] { typeof(RectTransform), typeof(TimelineCellController) };
            Wiring.PrefabComponents["templateGO"] = new[] { typeof(MeshFilter), typeof(MeshRenderer) };
            Wiring.PrefabComponents["errorMessagePrefab"] = new[] { typeof(RectTransform), typeof(ErrorMessageHandler) };
            // Segmentation: a seed point, its expansion sphere and axis arrow are shown meshes; an outline's control point is dragged
            // along the jaw; a redrawn outline is shown as a tube.
            foreach (var shown in new[] { "pointTemplateGO", "expansionSpherePreviewTemplateGO", "arrowTemplateGO" })
                Wiring.PrefabComponents[shown] = new[] { typeof(MeshFilter), typeof(MeshRenderer) };
            Wiring.PrefabComponents["outlineControlPointTemplateGO"] = new[] { typeof(MeshFilter), typeof(MeshRenderer), typeof(LeanSelectable), typeof(MovableAlongModel) };
            Wiring.PrefabComponents["temporaryOutlineTemplateGO"] = new[] { typeof(TubeRenderer) };
            Host.RegisterScene(TransitionHelper.nativeScreensSceneName, BuildNativeScreens);
            Host.RegisterScene(TransitionHelper.workspaceSceneName, BuildWorkspace);
            AlignmentPanels.Register();
        }

        // Registers the scenes and loads the first one, as the player does on launch.
        public static void Boot(string dataFolder, string backendUrl)
        {
            Register(backendUrl);
            // A launch is a new process: the licence state that the app keeps in static classes starts empty.
            EditorSeatGate.Clear(); EditSession.Clear(); DeviceRole.Clear();
            Host.Boot(dataFolder, TransitionHelper.nativeScreensSceneName);
        }

        static GameObject Root(string name, string tag, params Type[] components)
        {
            var g = new GameObject(name, components);
            if (tag != null) g.tag = tag;
            return g;
        }

        internal static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var g = new GameObject(name, components);
            g.transform.SetParent(parent.transform, false);
            return g;
        }

        // The objects both scenes carry: repositories on "Dependencies", data sources on "DataSource", the event system.
        // MainRouter.TrySyncCategoryNow asks "Dependencies" for SerializeDatabase, the rest ask "DataSource" or any object:
        // both carry one (it keeps its data in files, so both read the same).
        static void DataObjects()
        {
            Root("Dependencies", "Dependencies", typeof(PatientRepository), typeof(SubscriptionRepository), typeof(AuthorizationRepository),
                typeof(TermsAndConditionsRepository), typeof(SerializeDatabase));
            // The sync managers are one kept object, "DataSources" (the app finds it across scenes: the open case, its list,
            // its upload queue, the case's photos); the first scene makes it, KeepSyncManager keeps it once wired.
            if (UnityEngine.Object.FindObjectOfType<CaseSyncManager>() == null) Root("DataSources", null, typeof(CaseSyncManager), typeof(PhotoGallerySyncManager));
            var data = Root("DataSource", "DataSource", typeof(SerializeDatabase), typeof(NetworkingDataSource), typeof(FileLoaderDataSource));
            data.GetComponent<NetworkingDataSource>().baseUrl = BackendUrl;
            Root("EventSystem", null, typeof(EventSystem));
            if (LocalCacheManager.instance == null) Root("LocalCacheManager", null, typeof(LocalCacheManager));
        }

        static void KeepSyncManager() => UnityEngine.Object.DontDestroyOnLoad(UnityEngine.Object.FindObjectOfType<CaseSyncManager>().gameObject);

        public static void BuildNativeScreens()
        {
            var ui = Root("MainRouter", null, typeof(RectTransform), typeof(Canvas), typeof(MainRouter));
            var router = ui.GetComponent<MainRouter>();
            router.splashScreen = Child(ui, "splashScreen", typeof(RectTransform), typeof(SplashScreenController));
            router.passwordResetScreen = Child(ui, "passwordResetScreen", typeof(RectTransform), typeof(PasswordResetViewController));
            router.signInScreen = Child(ui, "signInScreen", typeof(RectTransform), typeof(SignInScreenViewController));
            router.signUpScreen = Child(ui, "signUpScreen", typeof(RectTransform), typeof(SignUpViewController));
            // CaseSyncManager finds the case list by the name "MainScreen".
            router.mainScreen = Child(ui, "MainScreen", typeof(RectTransform), typeof(MainScreenController), typeof(FilePickerHelper));
            router.addNewPatientScreen = Child(ui, "addNewPatientScreen", typeof(RectTransform), typeof(AddNewPatientController), typeof(FilePickerHelper));
            router.viewerDragAndDropScreen = Child(ui, "viewerDragAndDropScreen", typeof(RectTransform), typeof(ViewerDragAndDropScreenController),
                typeof(ViewerModelLoader), typeof(FilePickerHelper));
            // The new-case screen has two jaw pickers of one type (the wiring would give both fields the same one).
            var newCase = router.addNewPatientScreen.GetComponent<AddNewPatientController>();
            newCase.upperJawPicker = Child(router.addNewPatientScreen, "upperJawPicker", typeof(RectTransform), typeof(JawPickerController)).GetComponent<JawPickerController>();
            newCase.upperJawPicker.jawType = JawType.upper;
            newCase.lowerJawPicker = Child(router.addNewPatientScreen, "lowerJawPicker", typeof(RectTransform), typeof(JawPickerController)).GetComponent<JawPickerController>();
            Root("TransitionHelper", null, typeof(TransitionHelper));
            // Both scenes show logged errors as panels on their canvas and report them (ErrorHandler).
            Child(ui, "ErrorHandler", typeof(RectTransform), typeof(ErrorHandler));
            // The licence heartbeat while signed in (it checks on waking, then every 15 minutes).
            Root("LicenseWatchdog", null, typeof(LicenseWatchdog));
            // The subscription screen (opened from the case list) carries the promo-code panel.
            router.subscriptionScreen = Child(ui, "subscriptionScreen", typeof(RectTransform));
            Child(router.subscriptionScreen, "PromoPanel", typeof(RectTransform), typeof(PromoCodeRedeemer));
            // The case list's cloud icon: a tap runs a full sync (CloudSyncIndicator wires its own Button).
            var cloud = Child(router.mainScreen, "cloudSyncButton", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button), typeof(CloudSyncIndicator));
            cloud.GetComponent<CloudSyncIndicator>().cloudImage = cloud.GetComponent<UnityEngine.UI.Image>();
            DataObjects();
            Wiring.WireScene();
            KeepSyncManager();

            // What the wiring cannot know: only the splash screen starts shown; screens, alerts, loader and dialogs start hidden.
            foreach (var f in typeof(MainRouter).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var v = f.GetValue(router);
                var g = v as GameObject ?? (v as Component)?.gameObject;
                if (g != null && g != router.splashScreen && g.transform.parent == ui.transform) g.SetActive(false);
            }
            foreach (var field in ui.GetComponentsInChildren<TMP_InputField>(true))
                if (field.name.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) field.contentType = TMP_InputField.ContentType.Password;
            var professions = router.signUpScreen.GetComponent<SignUpViewController>().proffessionField;
            professions.captionText = Child(professions.gameObject, "Label", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            var template = Child(professions.gameObject, "Template", typeof(RectTransform));
            template.SetActive(false);
            professions.template = (RectTransform)template.transform;
            professions.itemText = Child(template, "Item Label", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            professions.options = (List<TMP_Dropdown.OptionData>)typeof(SignUpViewController).Assembly.GetType("ProffesionsMethods").GetMethod("getDropdownOption").Invoke(null, null);
            // The category picker's button template carries the label that each copy's category is written into, on itself: the
            // picker is still hidden when ShowPicker looks it up, and a hidden copy's children are not searched.
            router.categoryPicker.buttonTemplate.gameObject.AddComponent<TextMeshProUGUI>();
            var loader = router.viewerDragAndDropScreen.GetComponent<ViewerModelLoader>();
            loader.tooManyFilesDialog.SetActive(false);
            loader.unsupportedFileDialog.SetActive(false);
            // The router's buttons that no code wires: the sign-in screen opens the sign-up screen and the About card,
            // the subscription screen goes back to the case list.
            WorkspaceControls.Tap(router.signInScreen, nameof(router.showSignUpScreen), router.showSignUpScreen);
            WorkspaceControls.Tap(router.signInScreen, nameof(router.showAbout), router.showAbout);
            WorkspaceControls.Tap(router.subscriptionScreen, nameof(router.showMainScreen), router.showMainScreen);
            ClosableErrorPanels(ui);
        }

        // An error panel's close button (Shift closes every panel, which the prefab's tag marks); each copy calls its own panel.
        static void ClosableErrorPanels(GameObject canvas)
        {
            var prefab = canvas.GetComponentInChildren<ErrorHandler>(true).errorMessagePrefab;
            prefab.tag = "ErrorMessage";
            PrefabButton(Child(prefab, nameof(ErrorMessageHandler.DestroyThis), typeof(RectTransform), typeof(UnityEngine.UI.Image)),
                prefab.GetComponent<ErrorMessageHandler>(), nameof(ErrorMessageHandler.DestroyThis), null);
        }

        // A copy of the prefab calls the method of its own component when the button (a TextButton's event, if named) is clicked.
        internal static void PrefabButton(GameObject button, MonoBehaviour target, string method, string textButtonEvent)
        {
            if (textButtonEvent == null && button.GetComponent<UnityEngine.UI.Button>() == null) button.AddComponent<UnityEngine.UI.Button>();
            var call = button.AddComponent<PrefabCall>();
            call.target = target;
            call.method = method;
            call.textButtonEvent = textButtonEvent;
        }

        // A flat 3 x 4 x 1 block: the blank placeholder of missing model art.
        internal static Mesh Block()
        {
            var block = new Mesh();
            block.vertices = new[] { new Vector3(0, 0, 0), new Vector3(3, 0, 0), new Vector3(3, 4, 0), new Vector3(0, 4, 0),
                new Vector3(0, 0, 1), new Vector3(3, 0, 1), new Vector3(3, 4, 1), new Vector3(0, 4, 1) };
            block.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
            return block;
        }

        static Action<LeanFinger> trimFingerDown, trimFingerSet, trimFingerUp, outlineFingerDown, outlineFingerSet, outlineFingerUp;

        static readonly Type[] stages =
        {
            typeof(IdleModelStageController), typeof(IdleAlignerStageController), typeof(OcclusalPlaneStageController), typeof(OcclusalPlaneAddBaseStageController),
            typeof(AddBaseTrimStageController), typeof(TrimStageController), typeof(SegmentTrimStageController), typeof(DistanceMeasurementStageController),
            typeof(SeparationIdleStageController), typeof(SeparationToothPointsSelectionStageController), typeof(SeparationToothOutlineStageController),
            typeof(SeparationToothOutlineSelectedStageController), typeof(SeparationAxisTuneStageController), typeof(AlignStageController),
            typeof(SegmentOcclusalPlaneStageController), typeof(SegmentAddBaseStageController), typeof(UniversalViewerStageController),
        };

        public static void BuildWorkspace()
        {
            // The camera rig: an orthographic camera on a pivot that the user orbits (LeanRotate), zooms (scroll, pinch) and resets.
            var pivot = Root("CameraCenter", null, typeof(CameraController), typeof(Lean.Touch.LeanRotate));
            // Its viewport keeps a left margin beside the canvas, wider on a read-only case (the licence-dependent margin).
            var camera = Child(pivot, "Main Camera", typeof(Camera), typeof(MouseZoomCamera), typeof(Lean.Touch.LeanPinchScaleOrtho),
                typeof(CameraViewportWithCalculatedMargin), typeof(CameraViewportWithMarginBasedOnLicense));
            camera.tag = "MainCamera";
            camera.transform.localPosition = new Vector3(0, 0, -200);
            camera.GetComponent<Camera>().orthographic = true;
            camera.GetComponent<Camera>().orthographicSize = 50;
            pivot.GetComponent<CameraController>().cameraObject = camera;
            Root("LeanTouch", null, typeof(LeanTouch));
            var canvas = Root("Canvas", null, typeof(RectTransform), typeof(Canvas));
            Child(canvas, "ErrorHandler", typeof(RectTransform), typeof(ErrorHandler));
            // The case notes panel (opened from the case name, closed hidden).
            var notesPanel = Child(canvas, "patientDescriptionPanel", typeof(RectTransform), typeof(PatientDescriptionPanelController));
            // The case name with the project lock switch, the gallery's capture and open buttons, and the cloud icon (a tap saves and uploads the case).
            var nameLock = Child(canvas, "nameAndLockPanel", typeof(RectTransform), typeof(NameAndLockController)).GetComponent<NameAndLockController>();
            nameLock.projectLockedSwitch = Child(nameLock.gameObject, "projectLockedSwitch", typeof(RectTransform), typeof(TeldezoSwitch)).GetComponent<TeldezoSwitch>();
            Child(canvas, "galleryCaptureButton", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button), typeof(GalleryScreenshotCapture));
            Child(canvas, "galleryButton", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button), typeof(PhotoGalleryUI));
            var cloud = Child(canvas, "cloudSyncButton", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button), typeof(CloudSyncIndicator));
            cloud.GetComponent<CloudSyncIndicator>().cloudImage = cloud.GetComponent<UnityEngine.UI.Image>();
            // StateManager, WorkspaceLoader, JawModelInitializer and the exit/export helpers look each other up on one object;
            // JawModelFileSelector receives a new case's jaw scans from TransitionHelper; the stages find ApplicationAction above them;
            // KeyboardActionsManager turns the keyboard's undo/redo into StateManager's.
            var ws = Root("StateManager", null, typeof(StateManager), typeof(WorkspaceLoader), typeof(JawModelInitializer), typeof(JawMarginalPositionDisplayer),
                typeof(KeyboardInputHandler), typeof(ExportModelHelper), typeof(ScreenshotCapturer), typeof(ApplicationExiter), typeof(JawModelHandler),
                typeof(JawModelFileSelector), typeof(ApplicationAction), typeof(KeyboardActionsManager));
            foreach (var t in stages) Child(ws, t.Name, t);
            // The seed stage's "Expand" (detect all teeth) button is made by its initializer beside it.
            ws.transform.Find(nameof(SeparationToothPointsSelectionStageController)).gameObject.AddComponent<AutoDetectButtonInitializer>();
            // Singletons that the code reaches through their static instance.
            var definitions = Root("Definitions", null, typeof(GameObjectTemplates), typeof(JawBasesDefinitions), typeof(ModelMarkersDefinitions), typeof(ToothAttachementsDefinitions),
                typeof(WingsManager), typeof(UIPanelController));
            // The scene's standard milling base (its art is missing: a blank block); the STL files in StreamingAssets/MillingBases follow it.
            definitions.GetComponent<JawBasesDefinitions>().standardJawBaseDefinitions = new[] { new JawBaseDefinition("T120", "t120", Block()) };
            Root("TimelineController", null, typeof(RectTransform), typeof(TimelineController));
            // The jaws' tap dispatcher serves every stage (the align stage and the timeline name it).
            Root("ModelPreciseClickDetectorManager", null, typeof(ModelPreciseClickDetectorManager));
            ExportPanels.Build(ws, canvas);
            WorkspaceControls.Build(canvas);
            AlignmentPanels.Prepare(ws);
            DataObjects();
            Wiring.WireScene();
            KeepSyncManager();
            // StateManager finds its stages among its children when it starts, after this: the hook-ups take the same ones now.
            var stateManager = ws.GetComponent<StateManager>();
            foreach (var f in typeof(StateManager).GetFields())
                if (typeof(_StageController).IsAssignableFrom(f.FieldType)) f.SetValue(stateManager, ws.GetComponentInChildren(f.FieldType, true));
            ExportPanels.Finish(ws, canvas);
            AlignmentPanels.Finish(ws);
            ClosableErrorPanels(canvas);
            var loader = ws.GetComponent<WorkspaceLoader>();
            loader.loaderGO.SetActive(false);
            loader.unsupportedVisFileDialog.SetActive(false);
            notesPanel.SetActive(false);
            // The preset view buttons turn the camera pivot: front, back, left, right, top, bottom.
            var views = Child(GameObject.Find("/Canvas"), "viewButtons", typeof(RectTransform));
            foreach (var (name, angles) in new[] { ("front", Vector3.zero), ("back", new Vector3(0, 180, 0)), ("left", new Vector3(0, 90, 0)),
                ("right", new Vector3(0, -90, 0)), ("top", new Vector3(90, 0, 0)), ("bottom", new Vector3(-90, 0, 0)) })
            {
                var view = Child(views, name, typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button), typeof(CameraPositionRotationSetter));
                var setter = view.GetComponent<CameraPositionRotationSetter>();
                setter.targetTransform = pivot.transform;
                setter.targetRotation = angles;
                setter.iconImage = Child(view, "icon", typeof(RectTransform), typeof(UnityEngine.UI.Image)).GetComponent<UnityEngine.UI.Image>();
                view.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(setter.setPosRot);
            }
            // The trim stages follow the finger (the scene's Lean finger events): down, slide, up.
            LeanTouch.OnFingerDown -= trimFingerDown; LeanTouch.OnFingerSet -= trimFingerSet; LeanTouch.OnFingerUp -= trimFingerUp;
            var trims = ws.GetComponentsInChildren<TrimGeneralStageController>(true);
            trimFingerDown = f => { foreach (var t in trims) if (t != null) t.onFingerDown(f); };
            trimFingerSet = f => { foreach (var t in trims) if (t != null) t.onFingerSlide(f); };
            trimFingerUp = f => { foreach (var t in trims) if (t != null) t.onFingerUp(f); };
            LeanTouch.OnFingerDown += trimFingerDown; LeanTouch.OnFingerSet += trimFingerSet; LeanTouch.OnFingerUp += trimFingerUp;
            // So does the selected outline's draw tool: down, swipe, up.
            LeanTouch.OnFingerDown -= outlineFingerDown; LeanTouch.OnFingerSet -= outlineFingerSet; LeanTouch.OnFingerUp -= outlineFingerUp;
            var outlineEdit = ws.GetComponentInChildren<SeparationToothOutlineSelectedStageController>(true);
            outlineFingerDown = outlineEdit.onFingerDown; outlineFingerSet = outlineEdit.onFingerSwipe; outlineFingerUp = outlineEdit.onFingerUp;
            LeanTouch.OnFingerDown += outlineFingerDown; LeanTouch.OnFingerSet += outlineFingerSet; LeanTouch.OnFingerUp += outlineFingerUp;
            // The colour button switches the scan's vertex colours on and off.
            var jawModelHandler = ws.GetComponent<JawModelHandler>();
            jawModelHandler.colorizingButton.GetComponent<Lean.Gui.LeanButton>().OnClick.AddListener(jawModelHandler.toggleColorPreference);
            // The stages' loaders show only while they work.
            foreach (var t in ws.GetComponentsInChildren<Transform>(true)) if (t.name == "loaderGO") t.gameObject.SetActive(false);
            // The jaw loading progress shows only while scans load (a case file's load shows the workspace loader instead).
            ws.GetComponent<JawModelInitializer>().progressBar.SetActive(false);
            // A new case's scans open in model mode, the stage that StateManager.activeStage starts at (the scene's Inspector value).
            ws.GetComponent<JawModelInitializer>().isMiniMVPMode = true;
            // The undo and redo buttons (StateManager shows them while there is something to undo or redo).
            (stateManager.undoButtonGO.GetComponent<UnityEngine.UI.Button>() ?? stateManager.undoButtonGO.AddComponent<UnityEngine.UI.Button>()).onClick.AddListener(stateManager.doUndo);
            (stateManager.redoButtonGO.GetComponent<UnityEngine.UI.Button>() ?? stateManager.redoButtonGO.AddComponent<UnityEngine.UI.Button>()).onClick.AddListener(stateManager.doRedo);
            // The settings panel holds one speed row per tool (a typed number each); it starts closed.
            var settings = loader.settingsPanelController;
            foreach (TeethTool tool in Enum.GetValues(typeof(TeethTool)))
            {
                var row = Child(settings.gameObject, tool + "Speed", typeof(RectTransform), typeof(AlignerControlSpeedCellController)).GetComponent<AlignerControlSpeedCellController>();
                row.toolType = tool;
                row.speedInputField = Child(row.gameObject, "speedInputField", typeof(RectTransform), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
            }
            settings.gameObject.SetActive(false);
            // The seven jaw visibility buttons are separate buttons under their controller, each with the mode its field names.
            var visibility = ws.GetComponent<StateManager>().jawVisibilityController;
            foreach (var f in typeof(JawVisibilityController).GetFields())
            {
                if (f.FieldType != typeof(JawVisibilityHandler)) continue;
                var button = visibility.transform.Find(f.Name)?.gameObject ?? Child(visibility.gameObject, f.Name, typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(Lean.Gui.LeanButton));
                var handler = button.GetComponent<JawVisibilityHandler>() ?? button.AddComponent<JawVisibilityHandler>();
                handler.blueParts = handler.blueParts ?? new List<UnityEngine.UI.Image>();
                handler.grayParts = handler.grayParts ?? new List<UnityEngine.UI.Image>();
                handler.targetMode = (VisibilityMode)Enum.Parse(typeof(VisibilityMode),
                    System.Text.RegularExpressions.Regex.Replace(f.Name.Replace("Handler", ""), "([a-z])([A-Z])", "$1_$2").ToUpperInvariant());
                f.SetValue(visibility, handler);
            }
            // A timeline cell's selection background and its two step boxes (upper and lower jaw) are styled images in the cell.
            var cell = GameObject.Find("/TimelineController").GetComponent<TimelineController>().cellPrefab.GetComponent<TimelineCellController>();
            cell.selectedBackground = cell.selectedBackground ?? Child(cell.gameObject, "selectedBackground", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(ImageColorStyle)).GetComponent<ImageColorStyle>();
            cell.topBox = cell.topBox ?? Child(cell.gameObject, "topBox", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(ImageColorStyle)).GetComponent<ImageColorStyle>();
            cell.bottomBox = cell.bottomBox ?? Child(cell.gameObject, "bottomBox", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(ImageColorStyle)).GetComponent<ImageColorStyle>();
            // The seed point markers' prefabs carry a material, which the code colours on each instance.
            var seeds = ws.GetComponentInChildren<SeparationToothPointsSelectionStageController>(true);
            foreach (var marker in new[] { seeds.pointTemplateGO, seeds.expansionSpherePreviewTemplateGO, seeds.arrowTemplateGO })
                marker.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // Its range slider shows the size while dragged and asks for it when let go; its three-way switch asks for the threshold.
            seeds.rangeSlider.gameObject.AddComponent<SizeOfOcclusionSliderEventHandler>().toothPointsSelectionStageController = seeds;
            seeds.rangeSlider.onValueChanged.AddListener(seeds.setCoreSizeVisually);
            seeds.thresholdSwitch.StateCount = 3;
            seeds.thresholdSwitch.OnChangedState.AddListener(seeds.requestExpansionThresholdChange);
            // The embossed name's letters (art assets the code loads as "Letters/letterObj" + character): a blank block each.
            foreach (char c in "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789")
            {
                var letter = Host.CreatePrefab("letterObj" + c, typeof(MeshFilter), typeof(MeshRenderer));
                letter.GetComponent<MeshFilter>().mesh = Block();
                Host.RegisterResource("Letters/letterObj" + c, letter);
            }
            WorkspaceControls.Finish(ws, canvas);
        }
    }

    // A prefab's button as Unity's scene data wires it: a method of a component in the prefab, so that each copy
    // (Instantiate maps the target to the copy's own) calls its own. On a TextButton, the event named (onClick, onLongClick,
    // onRightClick) calls it; else the Button's click.
    public class PrefabCall : MonoBehaviour
    {
        public MonoBehaviour target;
        public string method;
        public string textButtonEvent;

        void Awake()
        {
            UnityEngine.Events.UnityAction call = () => target.GetType().GetMethod(method).Invoke(target, null);
            if (string.IsNullOrEmpty(textButtonEvent)) GetComponent<UnityEngine.UI.Button>().onClick.AddListener(call);
            else ((UnityEngine.Events.UnityEvent)typeof(TextButton).GetField(textButtonEvent).GetValue(GetComponent<TextButton>())).AddListener(call);
        }
    }
}
