using System.Collections.Generic;
using System.IO;
using System.Linq;
using g3;
using UnityEngine;

/// <summary>
/// Loads two sets of four bar meshes from STL files in StreamingAssets at Start and keeps them
/// hidden until a set is enabled. Each bar is shown only when its upper or lower jaw is present.
/// Tapped bars get a highlight material, and one gizmo is placed at the centroid of the selected
/// bars.
/// </summary>
public class WingsManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the most recently awakened instance; nothing here clears it when the
    /// component is destroyed.
    /// </summary>
    public static WingsManager instance;

    [Header("Wing material")]
    public Material wingMaterial;
    /// <summary>
    /// Used to check which jaws are present and to fetch the gizmo prefab and state manager; it is
    /// looked up in the scene at Start when left unassigned.
    /// </summary>
    public JawModelInitializer jawModelInitializer;
    public Material wingHighlightMaterial;

    // ---------------------------------------------------------------
    //  Model sets — each set has its own model list, switch & colliders.
    //  Currently: LateralBars (UR, UL, LR, LL) and OcclusalBars (TB UR …).
    // ---------------------------------------------------------------
    public enum ModelSet { None, LateralBars, OcclusalBars }

    /// <summary>
    /// Each base name is both the STL file name (with ".stl" appended) and the name used by
    /// isUpperModel, so it must contain "UR" or "UL" to count as upper; every other name counts as
    /// lower.
    /// </summary>
    private static readonly string[] LateralBarFileNames = { "Wing UR", "Wing UL", "Wing LR", "Wing LL" };
    private static readonly string[] OcclusalBarFileNames = { "TB UR", "TB UL", "TB LR", "TB LL" };

    /// <summary>
    /// Pairs a base name with its created GameObject; the name drives the upper/lower split and
    /// lookups by name.
    /// </summary>
    private class WingObject
    {
        public string name;
        public GameObject go;
    }

    private readonly List<WingObject> lateralBars = new List<WingObject>();
    private readonly List<WingObject> occlusalBars = new List<WingObject>();

    /// <summary>
    /// Both bar sets may be enabled at once. HashSet iteration order is unspecified, which matters
    /// for activeSet.
    /// </summary>
    private readonly HashSet<ModelSet> _activeSets = new HashSet<ModelSet>();

    /// <summary>
    /// Shared empty list returned for None so callers can iterate without null checks; it must
    /// never be modified.
    /// </summary>
    private static readonly List<WingObject> emptyModels = new List<WingObject>();

    /// <summary>
    /// When both sets are on, either one may be returned because HashSet order is unspecified;
    /// returns None when nothing is active.
    /// </summary>
    public ModelSet activeSet => _activeSets.Count > 0 ? System.Linq.Enumerable.First(_activeSets) : ModelSet.None;
    public bool isSetActive(ModelSet set) => _activeSets.Contains(set);

    private List<WingObject> modelsOf(ModelSet set)
    {
        switch (set)
        {
            case ModelSet.LateralBars: return lateralBars;
            case ModelSet.OcclusalBars: return occlusalBars;
            default: return emptyModels;
        }
    }

    /// <summary>
    /// Builds a new list on every access by concatenating the models of each active set, so each
    /// loop or query over it allocates afresh.
    /// </summary>
    private List<WingObject> activeModels
    {
        get
        {
            var result = new List<WingObject>();
            foreach (var set in _activeSets)
                result.AddRange(modelsOf(set));
            return result;
        }
    }

    [Header("Default wing scale (mm → Unity units)")]
    public float wingScale = 1.0f;

    void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Dependencies are wired before the meshes load because createWingGameObject reads
    /// wingMaterial when it creates each bar; a material assigned later does not reach bars that
    /// already exist.
    /// </summary>
    void Start()
    {
        if (jawModelInitializer == null)
        {
            jawModelInitializer = UnityEngine.Object.FindObjectOfType<JawModelInitializer>();
            if (jawModelInitializer != null)
                Debug.Log($"[Wings] Auto-wired jawModelInitializer: {jawModelInitializer.name}");
            else
                Debug.LogWarning("[Wings] JawModelInitializer not found in scene — gizmo will not work!");
        }

        // Same material used for tooth selection
        if (wingHighlightMaterial == null && jawModelInitializer != null)
        {
            // The highlight material is looked up only when a jaw initializer was found; if no
            // ModelColorizer exists it stays null and setWingHighlight falls back to wingMaterial.
            var mc = UnityEngine.Object.FindObjectOfType<ModelColorizer>();
            if (mc != null)
            {
                wingHighlightMaterial = mc.toothHighlightedMaterial;
                Debug.Log("[Wings] Auto-wired wingHighlightMaterial from ModelColorizer.");
            }
        }

        if (wingMaterial == null)
        {
            // Resources.Load returns null when the asset is absent, and the bars are then created
            // with no material.
            wingMaterial = Resources.Load<Material>("Materials/ClayMaterial");
        }

        // Files that are missing or fail to load are simply absent from the lists, so later loops
        // may see fewer than four entries.
        loadModelSet(lateralBars,   "Wings",        LateralBarFileNames);
        loadModelSet(occlusalBars,  "OcclusalBars", OcclusalBarFileNames);

        // Default: none active — all bars hidden
        setModelsVisible(lateralBars, false);
        // New GameObjects start active, so both sets are hidden here explicitly to match the empty
        // _activeSets.
        setModelsVisible(occlusalBars, false);
    }

    /* ==============================================================
       PUBLIC API
       ============================================================== */

    /// <summary>Backward-compatible: toggles LateralBars on/off.</summary>
    public void setWingsEnabled(bool enabled)
    {
        // Enabling adds LateralBars without clearing the other set, while disabling turns off
        // every set, not just LateralBars.
        if (enabled)
            setSetEnabled(ModelSet.LateralBars, true);
        else
            setAllSetsDisabled();
    }

    /// <summary>Switches to a single set (or None to hide all).</summary>
    public void setWingsEnabled(bool enabled, ModelSet set)
    {
        // Clears all sets and the selection first, so at most one set is active afterwards;
        // passing false or None leaves everything hidden.
        setAllSetsDisabled();
        if (enabled && set != ModelSet.None)
            setSetEnabled(set, true);
    }

    /// <summary>Enables/disables a set independently — both can coexist.</summary>
    public void setSetEnabled(ModelSet set, bool on)
    {
        // None is treated as a request to disable everything rather than being ignored.
        if (set == ModelSet.None)
        {
            setAllSetsDisabled();
            return;
        }

        if (on)
        {
            _activeSets.Add(set);
            // Jaw presence is sampled only when the set is enabled; later jaw changes reach the
            // bars through setJawVisibility. For example, with only a lower jaw loaded, the UR and
            // UL bars are deactivated while LR and LL are shown.
            bool hasUpper = hasPhysicalJaw(true);
            bool hasLower = hasPhysicalJaw(false);
            foreach (var wing in modelsOf(set))
            {
                if (wing.go == null) continue;
                wing.go.SetActive(isUpperModel(wing.name) ? hasUpper : hasLower);
            }
            if (!hasUpper && !hasLower)
                Debug.LogWarning($"[Wings] No physical jaws found — no bars displayed.");
            else
                Debug.Log($"[Wings] Sada {set} ZAP (upper={hasUpper}, lower={hasLower}), aktivních sad: {_activeSets.Count}");
        }
        else
        {
            // Deselecting before hiding removes the highlight and rebuilds the gizmo, so the gizmo
            // no longer targets bars that are about to be hidden.
            _activeSets.Remove(set);
            deselectSet(set);
            setModelsVisible(modelsOf(set), false);
            Debug.Log($"[Wings] Sada {set} VYP, aktivních sad: {_activeSets.Count}");
        }

        // Kept in step with _activeSets on every path through this method and through
        // setAllSetsDisabled.
        _wingsEnabled = _activeSets.Count > 0;
    }

    /// <summary>Disables everything — all sets off, no meshes visible.</summary>
    public void setAllSetsDisabled()
    {
        // deselectAll runs before the clear because it removes the gizmo and re-enables the
        // colliders of currently selected bars.
        deselectAll();
        setModelsVisible(lateralBars, false);
        setModelsVisible(occlusalBars, false);
        _activeSets.Clear();
        _wingsEnabled = false;
    }

    private bool _wingsEnabled = false;
    public bool wingsEnabled => _wingsEnabled;

    /* ==============================================================
       PUBLIC METHODS - meshFilters for landmark visibility
       ============================================================== */

    public List<MeshFilter> getUpperWingMeshFilters()
    {
        // Includes every bar of the active sets, even one deactivated for a missing jaw; entries
        // without a MeshFilter or mesh are dropped.
        return activeModels
            .Where(w => w.go != null && isUpperModel(w.name))
            .Select(w => w.go.GetComponent<MeshFilter>())
            .Where(mf => mf != null && mf.sharedMesh != null)
            .ToList();
    }

    public List<MeshFilter> getLowerWingMeshFilters()
    {
        return activeModels
            .Where(w => w.go != null && !isUpperModel(w.name))
            .Select(w => w.go.GetComponent<MeshFilter>())
            .Where(mf => mf != null && mf.sharedMesh != null)
            .ToList();
    }

    private static bool isUpperModel(string name)
    {
        // Works by substring match anywhere in the name: "TB UL" counts as upper and "Wing LR" as
        // lower.
        return name.Contains("UR") || name.Contains("UL");
    }

    /// <summary>
    /// Vrací MeshFilters aktivních modelů pro landmark výpočet (všechny aktivní sady).
    /// </summary>
    public List<MeshFilter> getWingMeshFilters()
    {
        // Uses the same source as the upper and lower variants but without the jaw split, so the
        // result is the union of both.
        return activeModels
            .Where(w => w.go != null)
            .Select(w => w.go.GetComponent<MeshFilter>())
            .Where(mf => mf != null && mf.sharedMesh != null)
            .ToList();
    }

    private void loadModelSet(List<WingObject> targetList, string folderName, string[] fileNames)
    {
        // Paths take the form StreamingAssets/<folderName>/<name>.stl, for example OcclusalBars/TB
        // UR.stl.
        string baseDir = Path.Combine(Application.streamingAssetsPath, folderName);

        foreach (string baseName in fileNames)
        {
            string path = Path.Combine(baseDir, baseName + ".stl");

            if (!File.Exists(path))
            {
                Debug.LogWarning($"[Wings] Not found: {path}");
                continue;
            }

            try
            {
                // A null or empty mesh is skipped without a log message, unlike a missing file,
                // which logs a warning.
                var read = StandardMeshReader.ReadMesh(path);
                DMesh3 dmesh = read.Item1;

                if (dmesh == null || dmesh.TriangleCount == 0)
                    continue;

                // X→-90° rotates mesh from Z-up (STL) to Y-up (Unity).
                MeshTransforms.Rotate(dmesh, Quaternionf.AxisAngleD(Vector3f.AxisX, -90f));

                // The conversion happens after the rotation, so the rendered mesh and the collider
                // share the Y-up geometry.
                Mesh unityMesh = g3UnityUtils.DMeshToUnityMesh(dmesh, false);
                unityMesh.name = baseName;

                var wingObj = new WingObject
                {
                    name = baseName,
                    go = createWingGameObject(baseName, unityMesh)
                };

                targetList.Add(wingObj);

                Debug.Log($"[Wings] Loaded {baseName} from {folderName} ({dmesh.TriangleCount} tris)");
            }
            catch (System.Exception ex)
            {
                // An exception while reading or converting skips only this file; the loop
                // continues with the next name.
                Debug.LogError($"[Wings] Failed {baseName}: {ex.Message}");
            }
        }
    }

    private GameObject createWingGameObject(string wingName, Mesh mesh)
    {
        GameObject go = new GameObject(wingName);
        // With worldPositionStays false, the bar sits at zero local position under this manager,
        // and its scale is relative to the manager.
        go.transform.SetParent(transform, false);
        // wingScale is read once, at creation; changing it later does not rescale existing bars.
        go.transform.localScale = Vector3.one * wingScale;

        MeshFilter mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;

        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = wingMaterial;

        // Unity builds a convex hull for a convex MeshCollider, so taps register against that hull
        // rather than the exact bar surface.
        MeshCollider mc = go.AddComponent<MeshCollider>();
        mc.sharedMesh = mesh;
        mc.convex = true;

        go.AddComponent<ToothRotateHelper>();
        go.AddComponent<WingRotatePointSync>();

        // The handler receives a back-reference to this manager.
        var selectHandler = go.AddComponent<WingSelectHandler>();
        selectHandler.wingsManager = this;

        return go;
    }

    private void setModelsVisible(List<WingObject> models, bool visible)
    {
        // Null GameObjects are skipped, so destroyed entries do not throw.
        foreach (var w in models)
            if (w.go != null) w.go.SetActive(visible);
    }

    public GameObject getWingByName(string wingName)
    {
        // Lateral bars are searched first, so a name present in both lists resolves to the lateral
        // bar; returns null when no loaded bar matches.
        var wing = lateralBars.Find(x => x.name == wingName) ?? occlusalBars.Find(x => x.name == wingName);
        return wing?.go;
    }

    /// <summary>
    /// Skips the active-set and jaw checks, so it can show a bar from a disabled set.
    /// </summary>
    public void setWingVisibleByName(string wingName, bool visible)
    {
        GameObject wing = getWingByName(wingName);
        if (wing != null)
            wing.SetActive(visible);
    }

    /// <summary>
    /// Returns the configured names, not only those that loaded. The static arrays themselves are
    /// returned, so writing to the result changes them.
    /// </summary>
    public string[] getModelNames(ModelSet set)
    {
        switch (set)
        {
            case ModelSet.LateralBars:  return LateralBarFileNames;
            case ModelSet.OcclusalBars: return OcclusalBarFileNames;
            default: return new string[0];
        }
    }

    // ---------------------------------------------------------------
    //  Jaw visibility — called when jaw plane state changes.
    //  Upper models visible only if upper jaw is present; lower models
    //  only if lower jaw is present.
    // ---------------------------------------------------------------
    public void setJawVisibility(bool isUpper, bool visible)
    {
        // Returns early when no set is enabled, so hidden sets stay hidden when jaws change.
        if (_activeSets.Count == 0) return;
        foreach (var w in activeModels)
        {
            if (w.go == null) continue;
            bool wingIsUpper = isUpperModel(w.name);
            if (wingIsUpper == isUpper)
                w.go.SetActive(visible);
        }
    }

    private bool hasPhysicalJaw(bool isUpper)
    {
        // Without an initializer, both jaws are assumed present, so bars are shown.
        if (jawModelInitializer == null)
            return true; // fallback
        ModelHandler.ModelJawType jawType = isUpper
            ? ModelHandler.ModelJawType.UPPER
            : ModelHandler.ModelJawType.LOWER;
        return jawModelInitializer.getMHByJawType(jawType) != null;
    }

    /// <summary>Returns true if the GameObject belongs to any active model set.</summary>
    public bool belongsToActiveSet(GameObject go)
    {
        // Matches by reference, and only against bars of enabled sets.
        return go != null && activeModels.Any(w => w.go == go);
    }

    /* ==============================================================
       SELECTION & GIZMO - multi-select with red highlight
       ============================================================== */

    private readonly List<GameObject> disabledColliderWings = new List<GameObject>();
    /// <summary>
    /// Ordered; the first entry becomes the gizmo's parent in updateGizmo.
    /// </summary>
    private readonly List<GameObject> selectedWings = new List<GameObject>();
    private GameObject wingGizmoGO;

    /// <summary>
    /// Tapping a selected bar removes it from the selection regardless of multiselect; tapping an
    /// unselected bar replaces the selection unless multiselect is set. The gizmo is rebuilt after
    /// every tap.
    /// </summary>
    public void onWingTapped(GameObject wing, bool multiselect)
    {
        Debug.Log($"[Wings] Tapped: {wing.name}");

        if (selectedWings.Contains(wing))
        {
            selectedWings.Remove(wing);
            setWingHighlight(wing, false);
        }
        else
        {
            if (!multiselect)
            {
                foreach (var other in selectedWings)
                    setWingHighlight(other, false);
                selectedWings.Clear();
            }
            selectedWings.Add(wing);
            setWingHighlight(wing, true);
        }

        updateGizmo();
    }

    private void deselectSet(ModelSet set)
    {
        var models = modelsOf(set);
        bool changed = false;
        // Iterates backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = selectedWings.Count - 1; i >= 0; i--)
        {
            var go = selectedWings[i];
            if (models.Any(w => w.go == go))
            {
                setWingHighlight(go, false);
                selectedWings.RemoveAt(i);
                changed = true;
            }
        }
        // The gizmo is rebuilt only when a bar from this set was actually selected.
        if (changed) updateGizmo();
    }

    public void deselectAll()
    {
        foreach (var wing in selectedWings)
            setWingHighlight(wing, false);
        selectedWings.Clear();
        // Rebuilding with an empty selection just destroys the gizmo and re-enables the colliders.
        updateGizmo();
    }

    public bool isWingSelected(GameObject wing)
    {
        return selectedWings.Contains(wing);
    }

    private void setWingHighlight(GameObject go, bool selected)
    {
        var mr = go?.GetComponent<MeshRenderer>();
        if (mr == null) return;
        // When no highlight material is set, selection falls back to the base material and has no
        // visible effect.
        mr.sharedMaterial = selected && wingHighlightMaterial != null
            ? wingHighlightMaterial
            : wingMaterial;
    }

    /// <summary>
    /// Colliders of selected bars are turned off while the gizmo exists. Only colliders switched
    /// off here are recorded, so reenableDisabledColliders restores exactly those.
    /// </summary>
    private void disableSelectedColliders()
    {
        foreach (var wing in selectedWings)
        {
            var col = wing?.GetComponent<Collider>();
            if (col == null || !col.enabled) continue;
            col.enabled = false;
            disabledColliderWings.Add(wing);
        }
    }

    private void reenableDisabledColliders()
    {
        foreach (var wing in disabledColliderWings)
        {
            if (wing == null) continue;
            var col = wing.GetComponent<Collider>();
            if (col != null) col.enabled = true;
        }
        disabledColliderWings.Clear();
    }

    private void updateGizmo()
    {
        // Tearing down first also restores the colliders, so each rebuild starts with every
        // previously disabled collider enabled.
        destroyWingGizmo();

        if (selectedWings.Count == 0)
            return;

        GameObject gizmoPrefab = jawModelInitializer?.toothGizmoPrefab;
        if (gizmoPrefab == null)
        {
            Debug.LogWarning("[Wings] toothGizmoPrefab not assigned on JawModelInitializer");
            return;
        }

        // The centroid averages the world-space mesh-bounds centres; two bars centred at (0,0,0)
        // and (2,0,4) put the gizmo at (1,0,2).
        var list = selectedWings.ToList();

        // Gizmo at geometric centroid of the selected wings
        Vector3 centroid = list.Aggregate(Vector3.zero, (sum, go) => sum + getMeshBoundsCenter(go)) / list.Count;

        // Parent gizmo to first wing's transform
        wingGizmoGO = Instantiate(gizmoPrefab, list[0].transform);
        // The gizmo is instantiated under the first selected bar. Its position is then set in
        // world space, so it lands on the centroid whatever that bar's transform is, and its
        // rotation is reset to world identity.
        wingGizmoGO.name = "WingGizmo";
        wingGizmoGO.transform.position = centroid;
        wingGizmoGO.transform.rotation = Quaternion.identity;

        ToothGizmoController gizmoController = wingGizmoGO.GetComponent<ToothGizmoController>();
        // Without the controller the gizmo is discarded, and colliders stay enabled because
        // disableSelectedColliders is never reached.
        if (gizmoController == null)
        {
            Debug.LogError("[Wings] ToothGizmoController missing on gizmo prefab");
            Destroy(wingGizmoGO);
            wingGizmoGO = null;
            return;
        }

        gizmoController.isRotationEnabled = true;
        gizmoController.setTargetToChildren(list);

        ToothKeyboardController keyboardController = wingGizmoGO.GetComponent<ToothKeyboardController>();
        if (keyboardController != null)
        {
            var keyboard = jawModelInitializer.stateManager?.GetComponent<KeyboardInputHandler>();
            if (keyboard != null)
            {
                // Each bar is paired as (0, index) in selection order, so three bars give (0,0),
                // (0,1) and (0,2).
                var teethGos = list.Select((_, i) => (0, i)).ToList();
                keyboardController.setTargetToChildren(keyboard, list, teethGos, gizmoController, null, null, JawType.upper);
            }
            else
            {
                // Without a keyboard handler, the keyboard component is removed so the gizmo runs
                // without it.
                Destroy(keyboardController);
            }
        }

        // This runs last, so colliders stay enabled whenever an earlier step returns early.
        disableSelectedColliders();
    }

    private void destroyWingGizmo()
    {
        // Colliders are restored even when no gizmo exists.
        reenableDisabledColliders();
        if (wingGizmoGO != null)
        {
            Destroy(wingGizmoGO);
            wingGizmoGO = null;
        }
    }

    /// <summary>
    /// Uses the world-space centre of the shared mesh bounds, falling back to the transform
    /// position when there is no MeshFilter or mesh.
    /// </summary>
    private static Vector3 getMeshBoundsCenter(GameObject go)
    {
        var mf = go.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null)
            return go.transform.TransformPoint(mf.sharedMesh.bounds.center);
        return go.transform.position;
    }
}
