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
            Wiring.PrefabComponents["patientCellPrefab"] = new[] { typeof(RectTransform), typeof(PatientCellScript) };
            Wiring.PrefabComponents["categoryRowPrefab"] = new[] { typeof(RectTransform), typeof(CategoryRowScript) };
            Wiring.PrefabComponents["templateObject"] = new[] { typeof(ModelHandler), typeof(JawComposite), typeof(ModelSelector), typeof(TeethMarginalPositionDisplayer) };
            Wiring.PrefabComponents["toothGizmoPrefab"] = new[] { typeof(ToothGizmoController), typeof(ToothKeyboardController) };
            Wiring.PrefabComponents["cellPrefab"] = new[] { typeof(RectTransform), typeof(TimelineCellController) };
            Wiring.PrefabComponents["templateGO"] = new[] { typeof(MeshFilter), typeof(MeshRenderer) };
            Host.RegisterScene(TransitionHelper.nativeScreensSceneName, BuildNativeScreens);
            Host.RegisterScene(TransitionHelper.workspaceSceneName, BuildWorkspace);
        }

        // Registers the scenes and loads the first one, as the player does on launch.
        public static void Boot(string dataFolder, string backendUrl)
        {
            Register(backendUrl);
            Host.Boot(dataFolder, TransitionHelper.nativeScreensSceneName);
        }

        static GameObject Root(string name, string tag, params Type[] components)
        {
            var g = new GameObject(name, components);
            if (tag != null) g.tag = tag;
            return g;
        }

        static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var g = new GameObject(name, components);
            g.transform.SetParent(parent.transform, false);
            return g;
        }

        // The objects both scenes carry: repositories on "Dependencies", data sources on "DataSource", the event system.
        static void DataObjects()
        {
            Root("Dependencies", "Dependencies", typeof(PatientRepository), typeof(SubscriptionRepository), typeof(AuthorizationRepository),
                typeof(TermsAndConditionsRepository), typeof(CaseSyncManager));
            var data = Root("DataSource", "DataSource", typeof(SerializeDatabase), typeof(NetworkingDataSource), typeof(FileLoaderDataSource));
            data.GetComponent<NetworkingDataSource>().baseUrl = BackendUrl;
            Root("EventSystem", null, typeof(EventSystem));
            if (LocalCacheManager.instance == null) Root("LocalCacheManager", null, typeof(LocalCacheManager));
        }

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
            Root("TransitionHelper", null, typeof(TransitionHelper));
            DataObjects();
            Wiring.WireScene();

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
            // The item label of the list's template, with the text Unity gives a new dropdown's template.
            professions.itemText = Child(template, "Item Label", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            professions.itemText.text = "Option A";
            professions.options = (List<TMP_Dropdown.OptionData>)typeof(SignUpViewController).Assembly.GetType("ProffesionsMethods").GetMethod("getDropdownOption").Invoke(null, null);
            var loader = router.viewerDragAndDropScreen.GetComponent<ViewerModelLoader>();
            loader.tooManyFilesDialog.SetActive(false);
            loader.unsupportedFileDialog.SetActive(false);
        }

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
            Root("Main Camera", "MainCamera", typeof(Camera));
            Root("LeanTouch", null, typeof(LeanTouch));
            Root("Canvas", null, typeof(RectTransform), typeof(Canvas));
            // StateManager, WorkspaceLoader, JawModelInitializer and the exit/export helpers look each other up on one object.
            var ws = Root("StateManager", null, typeof(StateManager), typeof(WorkspaceLoader), typeof(JawModelInitializer), typeof(JawMarginalPositionDisplayer),
                typeof(KeyboardInputHandler), typeof(ExportModelHelper), typeof(ScreenshotCapturer), typeof(ApplicationExiter), typeof(JawModelHandler));
            foreach (var t in stages) Child(ws, t.Name, t);
            // Singletons that the code reaches through their static instance.
            Root("Definitions", null, typeof(GameObjectTemplates), typeof(JawBasesDefinitions), typeof(ModelMarkersDefinitions), typeof(ToothAttachementsDefinitions),
                typeof(WingsManager), typeof(UIPanelController));
            Root("TimelineController", null, typeof(RectTransform), typeof(TimelineController));
            Root("DataSources", null, typeof(PhotoGallerySyncManager));
            DataObjects();
            Wiring.WireScene();
            var loader = ws.GetComponent<WorkspaceLoader>();
            loader.loaderGO.SetActive(false);
            loader.unsupportedVisFileDialog.SetActive(false);
        }
    }
}
