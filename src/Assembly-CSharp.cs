/*
 * Drives how a jaw model in a Unity scene looks and where it sits, and holds the data used to
 * separate its teeth. ModelColorizer maps a chosen color scheme onto material slots on the jaw,
 * base, teeth, attachments and supports. It re-applies the stored scheme every frame, so per-tooth
 * highlights are rebuilt from its list. ModifiedOcclusionHandler wires a drag gizmo to the jaw's
 * transform and passes each finished drag to the align stage controller. It also saves and
 * restores the adjusted pose through the workspace writer and reader. TeethBuilder runs outline
 * smoothing, overlap handling and the tooth build on a JawComposite once setup has given it the
 * jaw, and ToothControlPoints keeps one tooth's mesial, distal, center and long-axis markers,
 * deriving center and axis once both end points exist.
 */
using Lean.Touch;

public class ModelColorizer : UnityEngine.MonoBehaviour {
    // Nested type: ModelColorizer.ColorScheme
    public enum ColorScheme : int {
        /// <summary>
        /// applyColorScheme routes each value to one apply method; the two OUTLINE_PREVIEW values
        /// share one method and differ only in the flag passed to it.
        /// </summary>
        PLAIN = 0,
        HIGHLIGHTED = 1,
        COLORIZED = 2,
        PLANE_CUT_HIGHLIGHT = 3,
        PLANE_CUT_HIDDEN = 4,
        DUO_PLAIN_HIGHLIGHT = 5,
        DUO_GUM_TOOTH = 6,
        SEPARATED = 7,
        SEPARATED_PLANE_CUT_HIDDEN = 8,
        OUTLINE_PREVIEW_ALTERNATE = 9,
        OUTLINE_PREVIEW_SELECTED = 10,
    }

    // Nested type: ModelColorizer.StageStartingColorScheme
    public enum StageStartingColorScheme : int {
        /// <summary>
        /// Starting schemes read by applyByStageStartingColorScheme; UNDEFINED has no case there,
        /// so it leaves the current scheme untouched.
        /// </summary>
        STANDARD = 0,
        STANDARD_OR_COLORIZED = 1,
        UNDEFINED = 2,
    }

    // Fields
    public UnityEngine.Material plainMaterial;
    public UnityEngine.Material colorizedMaterial;
    public UnityEngine.Material planeCutHighlightMaterial;
    public UnityEngine.Material planeCutHiddenMaterial;
    public UnityEngine.Material highlightedMaterial;
    public UnityEngine.Material gumMaterial;
    public UnityEngine.Material toothMaterial;
    public UnityEngine.Material toothRootMaterial;
    public UnityEngine.Material toothHighlightedMaterial;
    public UnityEngine.Material toothAttachementMaterial;
    public UnityEngine.Material toothAttachementCutoutMaterial;
    public UnityEngine.Material gumPlaneCutHiddenMaterial;
    /// <summary>
    /// Only applySeparatedScheme reads this; it swaps the tooth, root and both attachment slots to
    /// the transparent set.
    /// </summary>
    public System.Boolean preferTransparentMaterials;
    public UnityEngine.Material toothTransparentMaterial;
    public UnityEngine.Material toothRootTransparentMaterial;
    public UnityEngine.Material toothAttachementTransparentMaterial;
    /// <summary>
    /// Teeth whose crown setMaterials replaces with toothHighlightedMaterial on every pass.
    /// setToothHighlighted fills it and setToothNormalSeparated empties it. Contains is a linear
    /// search, and the same tooth can be added more than once.
    /// </summary>
    private System.Collections.Generic.List<ToothModel> selectedModelsForHightlight = new System.Collections.Generic.List<ToothModel>();
    /// <summary>
    /// Last scheme passed to applyColorScheme; Update re-applies it each frame. It is PLAIN (0)
    /// until a scheme is chosen.
    /// </summary>
    private ModelColorizer.ColorScheme selectedScheme;
    /// <summary>
    /// Created lazily from toothMaterial with the pontic color; stays null while toothMaterial is
    /// null.
    /// </summary>
    private UnityEngine.Material outlinePreviewPonticMaterial;

    // Methods

    public void applyByStageStartingColorScheme(ModelColorizer.StageStartingColorScheme startingColorScheme) {
        // Both components are fetched from this object and used without null checks.
        ModelHandler modelHandler = GetComponent<ModelHandler>();
        JawComposite jawComposite = GetComponent<JawComposite>();
        // STANDARD_OR_COLORIZED checks the color preference before separation, so a separated jaw
        // whose handler prefers color gets COLORIZED, not SEPARATED. UNDEFINED matches no case and
        // changes nothing.
        switch (startingColorScheme) {
        case ModelColorizer.StageStartingColorScheme.STANDARD:
            if (jawComposite.isSeparated) {
                applyColorScheme(ModelColorizer.ColorScheme.SEPARATED);
            } else {
                applyColorScheme(ModelColorizer.ColorScheme.PLAIN);
            }
            break;
        case ModelColorizer.StageStartingColorScheme.STANDARD_OR_COLORIZED:
            if (modelHandler.preferColoredModel) {
                applyColorScheme(ModelColorizer.ColorScheme.COLORIZED);
            } else if (jawComposite.isSeparated) {
                applyColorScheme(ModelColorizer.ColorScheme.SEPARATED);
            } else {
                applyColorScheme(ModelColorizer.ColorScheme.PLAIN);
            }
            break;
        }
    }

    public void applyColorScheme(ModelColorizer.ColorScheme scheme) {
        switch (scheme) {
        case ModelColorizer.ColorScheme.PLAIN:
            applyPlainScheme();
            break;
        case ModelColorizer.ColorScheme.COLORIZED:
            applyColorizedScheme();
            break;
        case ModelColorizer.ColorScheme.HIGHLIGHTED:
            applyHightlightedScheme();
            break;
        case ModelColorizer.ColorScheme.PLANE_CUT_HIGHLIGHT:
            applyPlaneCutHightlightScheme();
            break;
        case ModelColorizer.ColorScheme.PLANE_CUT_HIDDEN:
            applyPlaneCutHiddenScheme();
            break;
        case ModelColorizer.ColorScheme.DUO_PLAIN_HIGHLIGHT:
            applyDuoPlainHighlightScheme();
            break;
        case ModelColorizer.ColorScheme.DUO_GUM_TOOTH:
            applyDuoGumToothScheme();
            break;
        case ModelColorizer.ColorScheme.SEPARATED:
            applySeparatedScheme();
            break;
        case ModelColorizer.ColorScheme.SEPARATED_PLANE_CUT_HIDDEN:
            applySeparatedPlaneCutHiddenScheme();
            break;
        case ModelColorizer.ColorScheme.OUTLINE_PREVIEW_ALTERNATE:
            applyOutlinePreviewScheme(false);
            break;
        case ModelColorizer.ColorScheme.OUTLINE_PREVIEW_SELECTED:
            applyOutlinePreviewScheme(true);
            break;
        }
        // Stored after the apply call, even for values with no case, so Update keeps re-applying
        // whatever was last requested.
        selectedScheme = scheme;
    }

    private void ensureOutlinePreviewMaterials() {
        // Does its work once: after the first copy exists, or while there is no tooth material to
        // copy, it returns without work.
        if (outlinePreviewPonticMaterial != null || toothMaterial == null) {
            return;
        }
        outlinePreviewPonticMaterial = new UnityEngine.Material(toothMaterial);
        outlinePreviewPonticMaterial.name = "OutlinePreviewPonticMaterial";
        // Only shaders exposing _Color get the pontic color; otherwise the copy looks the same as
        // toothMaterial.
        if (outlinePreviewPonticMaterial.HasProperty("_Color")) {
            outlinePreviewPonticMaterial.color = PonticSet.PONTIC_COLOR;
        }
    }

    private void applyOutlinePreviewScheme(System.Boolean hasSelection) {
        ensureOutlinePreviewMaterials();
        // Selected preview uses the highlighted tooth material if one is assigned. Otherwise it
        // uses the pontic copy, falling back to toothMaterial when no copy could be made. The
        // choice goes only into the third jaw slot; gum and tooth materials fill the first two.
        UnityEngine.Material previewMaterial = hasSelection && toothHighlightedMaterial != null
            ? toothHighlightedMaterial
            : (outlinePreviewPonticMaterial != null ? outlinePreviewPonticMaterial : toothMaterial);
        setMaterials(gumMaterial, toothMaterial, previewMaterial, gumMaterial, toothMaterial, toothRootMaterial, toothAttachementMaterial, toothAttachementCutoutMaterial);
    }

    private void Start() {
        // Replaces each listed inspector material with its own copy, so later edits such as color
        // changes stay on this instance and don't reach the shared asset. The highlighted-tooth,
        // attachment, cutout and transparent materials are not copied.
        plainMaterial = new UnityEngine.Material(plainMaterial);
        colorizedMaterial = new UnityEngine.Material(colorizedMaterial);
        planeCutHighlightMaterial = new UnityEngine.Material(planeCutHighlightMaterial);
        planeCutHiddenMaterial = new UnityEngine.Material(planeCutHiddenMaterial);
        highlightedMaterial = new UnityEngine.Material(highlightedMaterial);
        gumMaterial = new UnityEngine.Material(gumMaterial);
        toothMaterial = new UnityEngine.Material(toothMaterial);
        toothRootMaterial = new UnityEngine.Material(toothRootMaterial);
        gumPlaneCutHiddenMaterial = new UnityEngine.Material(gumPlaneCutHiddenMaterial);
    }

    private void Update() {
        // Re-applying every frame rewrites all renderers. This undoes direct changes made by
        // setToothHighlighted or setToothNormalSeparated, except that listed teeth keep a
        // highlighted crown; their root goes back to the scheme's root material.
        applyColorScheme(selectedScheme);
    }

    private void applyPlainScheme() {
        setMaterials(plainMaterial, plainMaterial, plainMaterial, plainMaterial, toothMaterial, toothRootMaterial, toothAttachementMaterial, toothAttachementCutoutMaterial);
    }

    private void applyColorizedScheme() {
        setMaterials(colorizedMaterial, colorizedMaterial, colorizedMaterial, colorizedMaterial, toothMaterial, toothRootMaterial, toothAttachementMaterial, toothAttachementCutoutMaterial);
    }

    private void applyHightlightedScheme() {
        // Unlike the other schemes, tooth crown and root slots also get highlightedMaterial here,
        // while attachments keep their normal materials.
        setMaterials(highlightedMaterial, highlightedMaterial, highlightedMaterial, highlightedMaterial, highlightedMaterial, highlightedMaterial, toothAttachementMaterial, toothAttachementCutoutMaterial);
    }

    private void applyPlaneCutHightlightScheme() {
        setMaterials(planeCutHighlightMaterial, planeCutHighlightMaterial, planeCutHighlightMaterial, planeCutHighlightMaterial, toothMaterial, toothRootMaterial, toothAttachementMaterial, toothAttachementCutoutMaterial);
    }

    private void applyPlaneCutHiddenScheme() {
        setMaterials(planeCutHiddenMaterial, planeCutHiddenMaterial, planeCutHiddenMaterial, planeCutHiddenMaterial, toothMaterial, toothRootMaterial, toothAttachementMaterial, toothAttachementCutoutMaterial);
    }

    private void applyDuoPlainHighlightScheme() {
        // Only the second jaw slot is highlighted; the other jaw slots and the base stay plain.
        setMaterials(plainMaterial, highlightedMaterial, plainMaterial, plainMaterial, toothMaterial, toothRootMaterial, toothAttachementMaterial, toothAttachementCutoutMaterial);
    }

    private void applyDuoGumToothScheme() {
        // Jaw slots become gum, tooth and plain, giving each of the three jaw submeshes a
        // different material.
        setMaterials(gumMaterial, toothMaterial, plainMaterial, gumMaterial, toothMaterial, toothRootMaterial, toothAttachementMaterial, toothAttachementCutoutMaterial);
    }

    private void applySeparatedScheme() {
        // With transparency preferred, torsion and ordinary attachments both get
        // toothAttachementTransparentMaterial, because the same material fills both attachment
        // arguments.
        if (preferTransparentMaterials) {
            setMaterials(gumMaterial, gumMaterial, gumMaterial, gumMaterial, toothTransparentMaterial, toothRootTransparentMaterial, toothAttachementTransparentMaterial, toothAttachementTransparentMaterial);
            return;
        }
        setMaterials(gumMaterial, gumMaterial, gumMaterial, gumMaterial, toothMaterial, toothRootMaterial, toothAttachementMaterial, toothAttachementCutoutMaterial);
    }

    private void applySeparatedPlaneCutHiddenScheme() {
        setMaterials(gumPlaneCutHiddenMaterial, gumPlaneCutHiddenMaterial, gumPlaneCutHiddenMaterial, gumPlaneCutHiddenMaterial, toothMaterial, toothRootMaterial, toothAttachementMaterial, toothAttachementCutoutMaterial);
    }

    private void setMaterials(UnityEngine.Material jawMaterial1, UnityEngine.Material jawMaterial2, UnityEngine.Material jawMaterial3, UnityEngine.Material baseMaterial, UnityEngine.Material teethMaterial, UnityEngine.Material teethRootMaterial, UnityEngine.Material attachmentMaterial, UnityEngine.Material attachmentCutoutMaterial) {
        // Every scheme funnels into this method. The jaw renderer gets a three-entry array whose
        // entries map to the jaw mesh's submeshes by index, in the order given.
        UnityEngine.MeshRenderer jawRenderer = GetComponent<UnityEngine.MeshRenderer>();
        jawRenderer.materials = new UnityEngine.Material[] { jawMaterial1, jawMaterial2, jawMaterial3 };

        ModelHandler modelHandler = GetComponent<ModelHandler>();
        // Base and letter renderers are touched only when the handler has a jaw base; the letters
        // reuse the attachment material.
        if (modelHandler.jawBase != null) {
            modelHandler.jawBase.baseModelHolderGO.GetComponent<UnityEngine.MeshRenderer>().material = baseMaterial;
            if (modelHandler.jawBase.lettersWithBase != null) {
                foreach (UnityEngine.MeshRenderer letterRenderer in modelHandler.jawBase.lettersWithBase.GetComponentsInChildren<UnityEngine.MeshRenderer>()) {
                    letterRenderer.material = attachmentMaterial;
                }
            }
        }

        JawComposite jawComposite = GetComponent<JawComposite>();
        // Each tooth renderer gets crown then root. Teeth in the highlight list swap only the
        // crown to toothHighlightedMaterial and keep the scheme's root material.
        jawComposite.teethModels.ForEach((ToothModel tm) => {
            UnityEngine.Material crownMaterial = teethMaterial;
            UnityEngine.Material rootMaterial = teethRootMaterial;
            if (selectedModelsForHightlight.Contains(tm)) {
                crownMaterial = toothHighlightedMaterial;
                rootMaterial = teethRootMaterial;
            }
            UnityEngine.MeshRenderer toothRenderer = tm.boundModelGO.GetComponent<UnityEngine.MeshRenderer>();
            toothRenderer.materials = new UnityEngine.Material[] { crownMaterial, rootMaterial };
            setAttachementMaterials(tm.attachements, attachmentMaterial, attachmentCutoutMaterial);
        });

        // Milling base and print cones always get the gumMaterial field, whatever materials the
        // scheme passed in.
        jawComposite.millingBaseGO.GetComponent<UnityEngine.MeshRenderer>().material = gumMaterial;
        foreach (UnityEngine.MeshRenderer coneRenderer in jawComposite.verticalPrintConesGroupGO.GetComponentsInChildren<UnityEngine.MeshRenderer>()) {
            coneRenderer.material = gumMaterial;
        }
    }

    private void setAttachementMaterials(ToothAttachment[] attachements, UnityEngine.Material m, UnityEngine.Material cutoutMaterial) {
        // Null entries are skipped; torsion attachments get the cutout material and all others the
        // plain one.
        foreach (ToothAttachment attachment in attachements) {
            if (attachment != null) {
                UnityEngine.MeshRenderer attachmentRenderer = attachment.boundGO.GetComponent<UnityEngine.MeshRenderer>();
                if (attachment.isTorsionAttachment) {
                    attachmentRenderer.material = cutoutMaterial;
                } else {
                    attachmentRenderer.material = m;
                }
            }
        }
    }

    public void setToothHighlighted(ToothModel tm) {
        // Sets both slots of this tooth to the highlighted material at once and remembers the
        // tooth, so the next Update keeps its crown highlighted.
        UnityEngine.MeshRenderer toothRenderer = tm.boundModelGO.GetComponent<UnityEngine.MeshRenderer>();
        toothRenderer.materials = new UnityEngine.Material[] { toothHighlightedMaterial, toothHighlightedMaterial };
        selectedModelsForHightlight.Add(tm);
    }

    public void setToothNormalSeparated(ToothModel tm) {
        UnityEngine.MeshRenderer toothRenderer = tm.boundModelGO.GetComponent<UnityEngine.MeshRenderer>();
        toothRenderer.materials = new UnityEngine.Material[] { toothMaterial, toothRootMaterial };
        // Clears the whole list, not just tm, so on the next Update every tooth goes back to the
        // scheme's crown material.
        selectedModelsForHightlight.Clear();
    }
}

public class ModifiedOcclusionHandler : UnityEngine.MonoBehaviour, IWorkspaceLoadable {
    // Fields
    public UnityEngine.Vector3 modifiedOcclusionPosition;
    /// <summary>
    /// Pose that setModifiedOcclusion restores and saveStructureToStream writes; updated whenever a
    /// gizmo drag ends.
    /// </summary>
    public UnityEngine.Quaternion modifiedOcclusionRotation = UnityEngine.Quaternion.identity;
    /// <summary>
    /// Pose captured when a gizmo handle is selected; used as the starting pose of the move
    /// recorded on deselect.
    /// </summary>
    public UnityEngine.Vector3 beginMoveModifiedOcclusionPosition;
    public UnityEngine.Quaternion beginMoveModifiedOcclusionRotation = UnityEngine.Quaternion.identity;
    public System.Boolean isUsingModifiedOcclusion;

    // Properties
    private UnityEngine.GameObject modifyOcclusionGizmoGO {
        get {
            // Looked up on each access, so it follows whatever JawComposite holds at that moment.
            return GetComponent<JawComposite>().modifyOcclusionGizmoGO;
        }
    }

    private StateManager stateManager {
        get {
            // Searches up the parent chain on each access to reach the initializer's state
            // manager.
            return GetComponentInParent<JawModelInitializer>().stateManager;
        }
    }

    // Methods

    private void Start() {
        setupOcclusionGizmo();
    }

    private void setupOcclusionGizmo() {
        // Axis, rotation and plane drag handles all get a fresh one-item target list, or a single
        // target, pointing at this jaw's transform. The true argument includes inactive handles.
        foreach (LeanDragTranslateAlongAxis axisDrag in modifyOcclusionGizmoGO.GetComponentsInChildren<LeanDragTranslateAlongAxis>(true)) {
            System.Collections.Generic.List<UnityEngine.Transform> targets = new System.Collections.Generic.List<UnityEngine.Transform>();
            targets.Add(gameObject.transform);
            axisDrag.targetTransforms = targets;
        }
        foreach (DragRotateGenericAroundAxis rotateDrag in modifyOcclusionGizmoGO.GetComponentsInChildren<DragRotateGenericAroundAxis>(true)) {
            rotateDrag.targetTransform = gameObject.transform;
        }
        foreach (LeanDragTranslateAlongPlane planeDrag in modifyOcclusionGizmoGO.GetComponentsInChildren<LeanDragTranslateAlongPlane>(true)) {
            System.Collections.Generic.List<UnityEngine.Transform> targets = new System.Collections.Generic.List<UnityEngine.Transform>();
            targets.Add(gameObject.transform);
            planeDrag.targetTransforms = targets;
        }
        ToothGizmoController gizmoController = modifyOcclusionGizmoGO.GetComponentInChildren<ToothGizmoController>(true);
        // A value readout is added to the gizmo controller only if none is present, so running
        // setup again doesn't stack readouts.
        if (gizmoController != null && gizmoController.GetComponent<GizmoValueReadout>() == null) {
            gizmoController.gameObject.AddComponent<GizmoValueReadout>().Init(stateManager, -1, -1, false, gameObject.transform);
        }
        foreach (Lean.Touch.LeanSelectable selectable in modifyOcclusionGizmoGO.GetComponentsInChildren<Lean.Touch.LeanSelectable>(true)) {
            UnityEngine.GameObject go = gameObject;
            // Existing listeners are removed first so the begin and end handlers are never
            // registered twice; this also drops any other listeners those selectables had.
            selectable.OnSelect.RemoveAllListeners();
            selectable.OnDeselect.RemoveAllListeners();
            selectable.OnSelect.AddListener((Lean.Touch.LeanFinger lf) => {
                // Selecting a handle takes a snapshot of the pose before the drag.
                beginMoveModifiedOcclusionPosition = go.transform.position;
                beginMoveModifiedOcclusionRotation = go.transform.rotation;
            });
            selectable.OnDeselect.AddListener(() => {
                UnityEngine.Vector3 endPosition = go.transform.position;
                UnityEngine.Quaternion endRotation = go.transform.rotation;
                // On deselect, the start and end poses go to the align stage controller as one
                // move and then become the stored modified occlusion.
                stateManager.alignStageController.recordMoveAndRotateModifiedOcclusion(beginMoveModifiedOcclusionPosition, endPosition, beginMoveModifiedOcclusionRotation, endRotation);
                modifiedOcclusionPosition = endPosition;
                modifiedOcclusionRotation = endRotation;
            });
        }
    }

    public void setMoveAndRotationOfModifiedOcclusion(UnityEngine.Vector3 toPosition, UnityEngine.Quaternion toRotation) {
        // Moves the jaw to the given world pose and stores it as the modified occlusion;
        // loadStructureFromStream calls this to apply a loaded pose.
        UnityEngine.GameObject go = gameObject;
        go.transform.position = toPosition;
        go.transform.rotation = toRotation;
        modifiedOcclusionPosition = toPosition;
        modifiedOcclusionRotation = toRotation;
        isUsingModifiedOcclusion = this;
    }

    public void setInitialOcclusion() {
        // Returns the jaw to the origin pose without clearing the stored modified pose, so
        // setModifiedOcclusion can switch back to it.
        UnityEngine.GameObject go = gameObject;
        go.transform.position = UnityEngine.Vector3.zero;
        go.transform.rotation = UnityEngine.Quaternion.identity;
        isUsingModifiedOcclusion = false;
    }

    public void setModifiedOcclusion() {
        UnityEngine.GameObject go = gameObject;
        go.transform.position = modifiedOcclusionPosition;
        go.transform.rotation = modifiedOcclusionRotation;
        isUsingModifiedOcclusion = true;
    }

    public void resetModifiedOcclusion() {
        // Only passes the align stage controller a move from the current pose to origin and
        // identity; the transform and stored fields are not changed here.
        UnityEngine.Vector3 currentPosition = gameObject.transform.position;
        UnityEngine.Quaternion currentRotation = gameObject.transform.rotation;
        stateManager.alignStageController.recordMoveAndRotateModifiedOcclusion(currentPosition, UnityEngine.Vector3.zero, currentRotation, UnityEngine.Quaternion.identity);
    }

    private System.String getVisDataName(System.String append) {
        // Keys combine jaw index and field name, e.g. jaw 1 gives
        // "ModifiedOcclusionHandler:1/ModifiedOcclusionPosition". The writer and reader must build
        // the same key.
        return "ModifiedOcclusionHandler:" + GetComponent<JawComposite>().jawIndex.ToString() + "/" + append;
    }

    public void saveStructureToStream(VisFileWriter vfw) {
        vfw.write(modifiedOcclusionPosition, getVisDataName("ModifiedOcclusionPosition"));
        vfw.write(modifiedOcclusionRotation, getVisDataName("ModifiedOcclusionRotation"));
    }

    public void saveDataToStream(VisFileWriter vfw) { }

    public void loadStructureFromStream(VisFileReader vfr) {
        // Files below data version 5 hold no pose; in that case the current field values are
        // applied unchanged.
        if (vfr.visDataVersion >= 5) {
            modifiedOcclusionPosition = vfr.readVector3(getVisDataName("ModifiedOcclusionPosition"));
            modifiedOcclusionRotation = vfr.readQuaternion(getVisDataName("ModifiedOcclusionRotation"));
        }
        // Runs either way, so loading always moves the jaw to the stored pose.
        setMoveAndRotationOfModifiedOcclusion(modifiedOcclusionPosition, modifiedOcclusionRotation);
    }

    public void loadDataFromStream(VisFileReader vfr) { }

    public void prepareSync() { }

    public void finishLoadingAsync() { }
}

public class TeethBuilder {
    // Fields
    private System.Threading.Thread teethAreasThread;
    private System.Threading.Thread buildThread;
    private UnityEngine.GameObject activeJawModel;
    private JawComposite jawComposite;
    private ModelHandler mh;
    public int targetJawModelIndex;
    public JawModelInitializer jawModelInitializer;
    public UnityEngine.GameObject progressBarGO;
    /// <summary>
    /// Set from the build callback; -1 means the build reported no failed tooth. It is volatile so
    /// any thread reads the latest written value.
    /// </summary>
    internal volatile int failedToothIndex = -1;
    internal System.Boolean isTeethDataDone;
    internal System.Boolean isTeethDataRunning;
    private System.Collections.Generic.SortedSet<int>[] teethTrisIdsSeparated;

    // Methods

    private void smoothAllOutlines() {
        // Each outline is smoothed against the jaw's dMesh before overlaps are handled.
        ToothOutlineSplineSmooth smoother = new ToothOutlineSplineSmooth();
        foreach (ToothOutline outline in jawComposite.toothOutlines) {
            smoother.smoothOutline(outline, jawComposite.mh.dMesh);
        }
    }

    public void destroyBuiltTeeth() {
        // Undoes a build: removes the separated teeth, clears the separated flag and shows the
        // original jaw model again.
        jawComposite.destroySeparatedTeeth();
        mh.isSeparated = false;
        activeJawModel.SetActive(true);
    }

    public void detectAndSolveOutlineOverlaps() {
        // All outlines are closed in a first pass before any overlap detection, so detection for
        // one index never runs while a later outline is still open.
        for (int i = 0; i < jawComposite.toothOutlines.Count; i++) {
            jawComposite.toothOutlines[i].closeOutline();
        }
        for (int i = 0; i < jawComposite.toothOutlines.Count; i++) {
            jawComposite.detectOverlappingEdgesForOutline(i);
        }
    }

    public void buildAllTeeth(UnityEngine.Events.UnityAction<System.Boolean> afterBuiltCall) {
        // Needs setup first, because jawComposite, mh and progressBarGO come from it.
        smoothAllOutlines();
        UnityEngine.Debug.Log("Building teeth now!");
        progressBarGO.SetActive(true);
        foreach (ToothOutline outline in jawComposite.toothOutlines) {
            // Triangles kept from an earlier build are cleared from every overlap range so the new
            // pass starts empty.
            for (int i = 0; i < outline.overlapRanges.Count; i++) {
                outline.overlapRanges[i].builtTriangles.Clear();
            }
        }
        detectAndSolveOutlineOverlaps();
        jawComposite.buildTeeth();
        // The callback hides the progress bar, stores the reported index, and passes true to
        // afterBuiltCall only when that index is -1.
        jawComposite.OnBuildingDoneCallBack = (int failedToothIndex) => {
            progressBarGO.SetActive(false);
            this.failedToothIndex = failedToothIndex;
            afterBuiltCall.Invoke(failedToothIndex == -1);
        };
        // The handler is marked separated as soon as the build starts, not when the callback
        // reports success.
        mh.isSeparated = true;
    }

    /// <summary>
    /// Must run before the other methods, which read the composite and handler taken from
    /// activeJawModel here.
    /// </summary>
    public void setup(UnityEngine.GameObject activeJawModel, UnityEngine.GameObject progressBarGO) {
        this.activeJawModel = activeJawModel;
        this.progressBarGO = progressBarGO;
        jawComposite = activeJawModel.GetComponent<JawComposite>();
        mh = activeJawModel.GetComponent<ModelHandler>();
    }
}

public class ToothControlPoints : IWorkspaceLoadable {
    // Fields
    private SeparationToothPointsSelectionStageController reference;
    /// <summary>
    /// Parent of every marker this object creates; marker positions are written and read as local
    /// to it.
    /// </summary>
    private UnityEngine.GameObject controlPointsGroupGO;
    /// <summary>
    /// Both indices go into the save keys; with the defaults the keys read
    /// "ToothControlPoints:-1,-1/...".
    /// </summary>
    public int jawIndex = -1;
    public int controlPointsIndex = -1;
    public ModelHandler modelHandler;
    public UnityEngine.GameObject mesialGO;
    public UnityEngine.GameObject distalGO;
    public UnityEngine.GameObject middlePointGO;
    public UnityEngine.GameObject longAxisGO;
    public UnityEngine.Vector3 longAxisVector;
    /// <summary>
    /// Set true whenever a center point is placed.
    /// </summary>
    public System.Boolean isComplete;
    public System.Boolean readyToOutline;
    public System.Boolean outlineDone;
    public System.Boolean outlineInProgress;
    private UnityEngine.Color distalColor = TeldezoColors.mainGrayColor;
    private UnityEngine.Color mesialColor = TeldezoColors.blueColor;

    // Methods

    public ToothControlPoints(SeparationToothPointsSelectionStageController parent, ModelHandler modelHandler, UnityEngine.GameObject controlPointsGroupGO) {
        reference = parent;
        this.modelHandler = modelHandler;
        this.controlPointsGroupGO = controlPointsGroupGO;
    }

    private System.String getVisDataName(System.String append) {
        // Keys hold both indices, e.g. jaw 0 and points 3 give
        // "ToothControlPoints:0,3/MesialGOPosition".
        return "ToothControlPoints:" + jawIndex.ToString() + "," + controlPointsIndex.ToString() + "/" + append;
    }

    public void saveDataToStream(VisFileWriter vfw) { }

    public void saveStructureToStream(VisFileWriter vfw) {
        // Each marker is written as an existence flag, followed by its data only when present;
        // loadStructureFromStream reads them back in the same order.
        vfw.write(mesialGO != null, getVisDataName("MesialGOExists"));
        if (mesialGO != null) {
            vfw.write(mesialGO.transform.localPosition, getVisDataName("MesialGOPosition"));
        }
        vfw.write(distalGO != null, getVisDataName("DistalGOExists"));
        if (distalGO != null) {
            vfw.write(distalGO.transform.localPosition, getVisDataName("DistalGOPosition"));
        }
        vfw.write(middlePointGO != null, getVisDataName("MiddlePointGOExists"));
        if (middlePointGO != null) {
            vfw.write(middlePointGO.transform.localPosition, getVisDataName("MiddlePointGOPosition"));
        }
        vfw.write(longAxisGO != null, getVisDataName("LongAxisGOExists"));
        if (longAxisGO != null) {
            vfw.write(middlePointGO.transform.localPosition, getVisDataName("LongAxisPosition"));
            vfw.write(longAxisVector, getVisDataName("LongAxisVector"));
            vfw.write(longAxisGO.transform.localRotation, getVisDataName("LongAxisRotation"));
        }
    }

    public void loadDataFromStream(VisFileReader vfr) { }

    public void loadStructureFromStream(VisFileReader vfr) {
        // setMesial and setDistal trigger recalculateCenterPoint, so once both exist a center and
        // axis are computed. The saved middle point and long axis read next then replace them.
        if (vfr.readBoolean(getVisDataName("MesialGOExists"))) {
            setMesial(vfr.readVector3(getVisDataName("MesialGOPosition")));
        }
        if (vfr.readBoolean(getVisDataName("DistalGOExists"))) {
            setDistal(vfr.readVector3(getVisDataName("DistalGOPosition")));
        }
        if (vfr.readBoolean(getVisDataName("MiddlePointGOExists"))) {
            setCenterPoint(vfr.readVector3(getVisDataName("MiddlePointGOPosition")));
        }
        if (vfr.readBoolean(getVisDataName("LongAxisGOExists"))) {
            UnityEngine.Vector3 axisPosition = vfr.readVector3(getVisDataName("LongAxisPosition"));
            longAxisVector = vfr.readVector3(getVisDataName("LongAxisVector"));
            UnityEngine.Quaternion axisRotation = vfr.readQuaternion(getVisDataName("LongAxisRotation"));
            // The saved rotation is local to the group. Multiplying by the group's world rotation
            // turns it back into the world rotation that setLongAxis assigns.
            setLongAxis(axisPosition, controlPointsGroupGO.transform.rotation * axisRotation);
        }
    }

    public void prepareSync() { }

    public void finishLoadingAsync() { }

    /// <summary>
    /// A null position removes the marker; otherwise the marker is created once from the template,
    /// tinted and moved. In both cases the center point is recomputed.
    /// </summary>
    public void setMesial(System.Nullable<UnityEngine.Vector3> pos) {
        if (!pos.HasValue) {
            UnityEngine.Object.Destroy(mesialGO);
            mesialGO = null;
        } else {
            if (mesialGO == null) {
                mesialGO = UnityEngine.Object.Instantiate(reference.pointTemplateGO, UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity, controlPointsGroupGO.transform);
                mesialGO.GetComponent<UnityEngine.MeshRenderer>().material.color = mesialColor;
            }
            mesialGO.transform.localPosition = pos.Value;
        }
        recalculateCenterPoint();
    }

    public void setDistal(System.Nullable<UnityEngine.Vector3> pos) {
        if (!pos.HasValue) {
            UnityEngine.Object.Destroy(distalGO);
            distalGO = null;
        } else {
            if (distalGO == null) {
                distalGO = UnityEngine.Object.Instantiate(reference.pointTemplateGO, UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity, controlPointsGroupGO.transform);
                distalGO.GetComponent<UnityEngine.MeshRenderer>().material.color = distalColor;
            }
            distalGO.transform.localPosition = pos.Value;
        }
        recalculateCenterPoint();
    }

    private void recalculateCenterPoint() {
        // Center and axis exist only while both end points do.
        if (distalGO != null && mesialGO != null) {
            // The midpoint is distal minus half the span, which is the average of the two: mesial
            // (0,0,0) and distal (2,0,4) give (1,0,2).
            UnityEngine.Vector3 span = distalGO.transform.localPosition - mesialGO.transform.localPosition;
            UnityEngine.Vector3 midpoint = distalGO.transform.localPosition - span / 2f;
            g3.Ray3d ray;
            // The ray points down for an upper jaw and up for any other jaw type.
            if (modelHandler.jawType == ModelHandler.ModelJawType.UPPER) {
                ray = new g3.Ray3d((g3.Vector3f)midpoint, (g3.Vector3f)UnityEngine.Vector3.down);
            } else {
                ray = new g3.Ray3d((g3.Vector3f)midpoint, (g3.Vector3f)UnityEngine.Vector3.up);
            }
            // Without a tree mesh the method returns here, leaving any existing center and axis as
            // they were.
            if (modelHandler.treeMesh == null) {
                return;
            }
            // Looks for the nearest hit with no distance limit. A hit sets the center to that
            // triangle's centroid; a miss falls back to the midpoint.
            int hitTriangle = modelHandler.treeMesh.FindNearestHitTriangle(ray, double.MaxValue);
            UnityEngine.Vector3 centerPoint;
            if (hitTriangle != -1) {
                centerPoint = (UnityEngine.Vector3)modelHandler.dMesh.GetTriCentroid(hitTriangle);
            } else {
                centerPoint = midpoint;
            }
            setCenterPoint(centerPoint);
            // The axis points opposite the main camera's forward direction, back toward the camera
            // as it is at this moment.
            longAxisVector = UnityEngine.Camera.main.transform.forward * -1f;
            setLongAxis(centerPoint, UnityEngine.Quaternion.LookRotation(longAxisVector));
            return;
        }
        // When an end point is missing, any existing center and axis are removed.
        if (middlePointGO != null) {
            setCenterPoint(null);
            setLongAxis(null, null);
        }
    }

    private void setCenterPoint(System.Nullable<UnityEngine.Vector3> pos) {
        // Null destroys the marker; a value creates a red marker if needed and places it in
        // group-local space.
        if (!pos.HasValue) {
            UnityEngine.Object.Destroy(middlePointGO);
            middlePointGO = null;
            return;
        }
        if (middlePointGO == null) {
            middlePointGO = UnityEngine.Object.Instantiate(reference.pointTemplateGO, UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity, controlPointsGroupGO.transform);
            middlePointGO.GetComponent<UnityEngine.MeshRenderer>().material.color = UnityEngine.Color.red;
        }
        middlePointGO.transform.localPosition = pos.Value;
        isComplete = true;
    }

    private void setLongAxis(System.Nullable<UnityEngine.Vector3> pos, System.Nullable<UnityEngine.Quaternion> rot) {
        // Position is local but rotation is in world space; a null rotation leaves the current
        // rotation as it is.
        if (!pos.HasValue) {
            UnityEngine.Object.Destroy(longAxisGO);
            longAxisGO = null;
            return;
        }
        if (longAxisGO == null) {
            longAxisGO = UnityEngine.Object.Instantiate(reference.arrowTemplateGO, UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity, controlPointsGroupGO.transform);
            longAxisGO.GetComponent<UnityEngine.MeshRenderer>().material.color = UnityEngine.Color.red;
        }
        longAxisGO.transform.localPosition = pos.Value;
        if (rot.HasValue) {
            longAxisGO.transform.rotation = rot.Value;
        }
    }

    internal void hideToothControlPoints() {
        // Toggles only the three point markers, skipping null ones; the long axis arrow is neither
        // hidden nor shown here.
        mesialGO?.SetActive(false);
        distalGO?.SetActive(false);
        middlePointGO?.SetActive(false);
    }

    internal void showToothControlPoints() {
        mesialGO?.SetActive(true);
        distalGO?.SetActive(true);
        middlePointGO?.SetActive(true);
    }
}
