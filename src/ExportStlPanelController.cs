/*
 * Drives the export panel for the jaw models: on enable it hides and shows configured scene
 * objects, fills a default export name, switches the align stage to its other mode and sets up a
 * live trim record for each closed deformable gum. Each frame, Update clamps every visible gum's
 * height cursor, flattens gum vertices past the cursor plane onto it or, with a hollow base
 * enabled, shows a separately built hollow shell instead. It also moves the milling base onto that
 * plane and rebuilds a foot preview. Untrimmed vertices and the original mesh are kept per gum, so
 * each edit starts from them and OnDisable can put them back. A static flag and instance list let
 * export code return every enabled panel to its original meshes before reading them.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using System.Globalization;
using System;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.Events;
using Assets.TeldeZo.Script.Services;




public class ExportStlPanelController: MonoBehaviour
{
    /// <summary>
    /// Holds the activeSelf of each objectToDeactivate entry, by index, as it was on enable, so
    /// OnDisable can restore it; the list must not be reordered or resized while the panel is
    /// enabled.
    /// </summary>
    private List<bool> activatedStates = new List<bool>();

    public List<GameObject> objectToDeactivate;
    public List<GameObject> objectToActivate;
    public TimelineController timelineController;
    public ExportDialogHandler exportDialogHandler;
    public JawModelInitializer jawModelInitializer;
    public AlignStageController alignStageController;
    public TMP_InputField nameInputField;
    public ApplicationAction applicationActions;
    public WorkspaceLoader loader;




    // wzorzec "fałszywy oryginał": dopóki eksport trzyma mesh operacji, wszystkie
    // Unity-owe CPU-odczyty meshu prosią o oryginał (nietknięte przez pipeline).
    public static volatile bool SuspendedForExport;
    /// <summary>
    /// Maps a gum's MeshFilter to a solid mesh without keeping the filter alive; a filter that is
    /// collected drops out of the table by itself.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MeshFilter, Mesh> _solidByFilter =
        new System.Runtime.CompilerServices.ConditionalWeakTable<MeshFilter, Mesh>();

    /// <summary>
    /// Called from export code so that each enabled panel puts its gums back on their original
    /// meshes at once, rather than waiting for its next Update.
    /// </summary>
    public static void RestoreSolidsForExport()
    {
        foreach (var p in _instances)
            if (p != null) p.restoreSolidsNow();
    }

    /// <summary>
    /// Returns null whenever export is in progress, the filter is null or no solid is registered,
    /// so callers fall back to the filter's own mesh. Unity's overloaded null check also turns a
    /// destroyed mesh into a real null.
    /// </summary>
    public static Mesh SolidMeshFor(MeshFilter mf)
    {
        if (mf == null) return null;
        if (SuspendedForExport) return null;
        if (!_solidByFilter.TryGetValue(mf, out var s)) return null;
        return s != null ? s : null;
    }

    /// <summary>
    /// Filled in OnEnable and emptied in OnDisable, so it only lists panels that are currently
    /// enabled.
    /// </summary>
    private static readonly List<ExportStlPanelController> _instances = new List<ExportStlPanelController>();

    private static void registerSolid(MeshFilter mf, Mesh solid)
    {
        if (mf == null || solid == null) return;
        // Removed first because ConditionalWeakTable.Add throws on an existing key; this makes
        // registration overwrite.
        _solidByFilter.Remove(mf);
        _solidByFilter.Add(mf, solid);
    }
    private static void unregisterSolid(MeshFilter mf)
    {
        if (mf != null) _solidByFilter.Remove(mf);
    }

    /// <summary>
    /// Both jaw selections are cancelled before anything is hidden. The active state of each
    /// deactivated object is recorded in the same loop that switches it off, keeping indexes
    /// aligned for OnDisable.
    /// </summary>
    void OnEnable()
    {
        if (!_instances.Contains(this)) _instances.Add(this);
        activatedStates.Clear();
        alignStageController.cancelSelection(ModelHandler.ModelJawType.LOWER);
        alignStageController.cancelSelection(ModelHandler.ModelJawType.UPPER);
        for (int i = 0; i < objectToDeactivate.Count; i++)
        {
            activatedStates.Add(objectToDeactivate[i].activeSelf);
            objectToDeactivate[i].SetActive(false);
        }

        objectToActivate.ForEach((go) =>
        {
            go.SetActive(true);
        });


        prepareName();

        enableInAlignStateController();
        showBaseHeightGizmos();
    }

    /// <summary>
    /// One record per closed deformable gum, rebuilt on every enable and cleared when the gizmos
    /// are hidden.
    /// </summary>
    private readonly List<LiveTrim> liveTrims = new List<LiveTrim>();



    // hollowBaseEnabled gates the hollow preview; false → inert.
    private class LiveTrim
    {
        /// <summary>
        /// Per-gum live trim state. orig holds the untrimmed vertex positions, and null means no
        /// snapshot has been taken yet. Side arrays use index 0 for x &gt;= 0 and index 1 for x
        /// &lt; 0.
        /// </summary>
        public ModelHandler mh;
        public MeshFilter mf;
        public Vector3[] orig;
        public bool isLower;
        // live-fit: oryginalny mesh (nietknięty) + stan hollow
        public Mesh origMesh;
        public int[] origTris;
        public Mesh hollowMesh;    // zamknięta hollow-powłoka do podglądu
        public bool wasHollow;
        public GameObject hollowGO; // podgląd hollow
        public MeshRenderer hollowMR;
        /// <summary>
        /// Far-away sentinel, so the first comparison in Update always counts as a change and
        /// triggers a rebuild.
        /// </summary>
        public Vector3 lastOrigin = new Vector3(1e9f, 1e9f, 1e9f);
        public Vector3 lastNormal;
        public GameObject feetGO;
        public Mesh feetMesh;
        public readonly float[] sMinZ = new float[2], sXMin = new float[2], sXMax = new float[2];
        public bool boundsValid;
        public float gMinZ;
        /// <summary>
        /// Lowest and highest untrimmed y of the gum; Update keeps the cursor inside this range
        /// once the bounds are valid.
        /// </summary>
        public float gumMinY = float.MaxValue;
        public float gumMaxY = float.MinValue;
    }

    /// <summary>
    /// Only handlers with a closed deformable gum get a trim record. orig starts as null, so Update
    /// captures the vertices lazily on the first frame the jaw is visible.
    /// </summary>
    private void showBaseHeightGizmos()
    {
        if (jawModelInitializer == null || jawModelInitializer.modelHandlers == null) return;
        liveTrims.Clear();
        foreach (var mh in jawModelInitializer.modelHandlers)
        {
            if (mh == null || !mh.usesClosedDeformableGum) continue;
            mh.jawBase.positionHeightSetterForClosedGum();
            mh.showGizmos();
            mh.jawBase.reprojectNameAfterDeform(); // NAZWA NA PŁASZCZYŹNIE — jak live (reposition)
            var mf = mh.GetComponent<MeshFilter>();
            if (mf != null && mf.mesh != null)
            {
                liveTrims.Add(new LiveTrim
                {
                    mh = mh,
                    mf = mf,
                    orig = null,
                    isLower = mh.jawType == ModelHandler.ModelJawType.LOWER
                });
            }
        }
    }

    /// <summary>
    /// Undoes everything Update built: writes the untrimmed positions back into the original mesh,
    /// puts that mesh back on the filter, turns the solid gum rendering back on and destroys the
    /// hollow and feet objects.
    /// </summary>
    private void hideBaseHeightGizmos()
    {
        if (jawModelInitializer == null || jawModelInitializer.modelHandlers == null) return;
        foreach (var lt in liveTrims)
        {
            if (lt.origMesh != null && lt.orig != null)
            {
                // cofnij stan (restore przez MeshFilter.mesh)
                lt.origMesh.vertices = lt.orig;
                lt.origMesh.RecalculateNormals();
            }
            // The solid entry is dropped before the filter goes back to the original mesh, so
            // SolidMeshFor stops offering it.
            if (lt.mf != null && lt.origMesh != null) { unregisterSolid(lt.mf); lt.mf.mesh = lt.origMesh; }
            hideHollowPreview(lt);
            if (lt.hollowMesh != null) { Destroy(lt.hollowMesh); }
            if (lt.hollowGO != null) Destroy(lt.hollowGO);
            if (lt.feetGO != null) Destroy(lt.feetGO);
            if (lt.mh != null) lt.mh.hideGizmos();
        }
        liveTrims.Clear();
    }

    /// <summary>
    /// Runs the live trim for each record: hidden jaws are restored, visible ones are clamped,
    /// trimmed or hollowed, and then the milling base and feet follow the cursor plane.
    /// </summary>
    void Update()
    {
        // While export runs, the original meshes are reinstated on every frame and no trimming
        // takes place.
        if (SuspendedForExport)
        {
            // eksport STL w toku: fizycznie wrócić do meshu operacji
            restoreSolidsNow();
            return;
        }
        var psC = GetComponent<PrintSettingsController>();
        bool trimOn = psC != null && psC.printSettingsRepository != null
                      && psC.printSettingsRepository.printSettings.verticalPrintEnabled;
        // Export dialog closed → re-arm live diff.
        bool exportDialogOpenNow = exportDialogHandler != null && exportDialogHandler.gameObject.activeSelf;
        // When the export dialog closes, both sentinels are reset so the next pass counts as
        // changed and rebuilds the trim that export restoration threw away.
        if (wasExporting && !exportDialogOpenNow)
        {
            foreach (var plt in liveTrims) { plt.lastOrigin = new Vector3(1e9f, 1e9f, 1e9f); plt.lastNormal = new Vector3(1e9f, 0f, 0f); }
        }
        wasExporting = exportDialogOpenNow;
        bool vOn = psC != null && psC.printSettingsRepository != null && psC.printSettingsRepository.printSettings.hollowBaseEnabled;

        // live-fit: przycięcie każdej gumy płaszczyzną kursora.
        for (int pli = 0; pli < liveTrims.Count; pli++)
        {
            var lt = liveTrims[pli];
            if (lt.mh == null || lt.mf == null || lt.mf.mesh == null) continue;
            var jb = lt.mh.jawBase;
            bool jawVisibleV = lt.mh.isJawVisibleByVisibilityController();
            if (jb.jawHeightSetterGO != null) jb.jawHeightSetterGO.SetActive(jawVisibleV);
            if (!jawVisibleV)
            {
                // A hidden jaw gets its untrimmed mesh back and its snapshot dropped. The snapshot
                // is taken again, together with the bounds, once the jaw becomes visible.
                if (lt.orig != null)
                {
                    if (lt.origMesh != null)
                    {
                        ExportJawsManager.LogGumMeshWrite("panel:hiddenJawRestore", lt.orig.Length);
                        lt.origMesh.vertices = lt.orig;
                        lt.origMesh.RecalculateNormals();
                        unregisterSolid(lt.mf);
                        lt.mf.mesh = lt.origMesh;
                    }
                    hideHollowPreview(lt);
                    lt.orig = null;
                    lt.lastOrigin = new Vector3(1e9f, 1e9f, 1e9f);
                    lt.boundsValid = false;
                    lt.wasHollow = false;
                }
                if (lt.feetGO != null) lt.feetGO.SetActive(false);
                continue;
            }
            // The snapshot taken here is the reference for every later trim and for the hollow
            // build, so trimming never compounds over frames.
            if (lt.orig == null)
            {
                lt.orig = (Vector3[])lt.mf.mesh.vertices.Clone();
                lt.origMesh = lt.mf.mesh;
                lt.origTris = lt.mf.mesh.triangles;
                computeFeetBounds(lt);
            }
            var pl = jb.jawHeightSetterGO.transform.localPosition;
            if (lt.boundsValid)
            {
                // Keeps the cursor from leaving the gum: a lower jaw cannot go under gumMinY and
                // an upper jaw cannot go over gumMaxY. Example: lower jaw, gumMinY -12, cursor y
                // -15 gives -12, which is also written back to the gizmo transform.
                float cp = lt.isLower ? Mathf.Max(pl.y, lt.gumMinY) : Mathf.Min(pl.y, lt.gumMaxY);
                if (cp != pl.y)
                {
                    pl.y = cp;
                    Vector3 clp = jb.jawHeightSetterGO.transform.localPosition; clp.y = cp;
                    jb.jawHeightSetterGO.transform.localPosition = clp;
                }
            }
            var normal = jb.getBaseCutNormal();
            // True once the cursor is more than 0.1 past the jaw origin toward the base, that is
            // below -0.1 for a lower jaw or above 0.1 for an upper one.
            bool belowGum = lt.isLower ? pl.y < -0.1f : pl.y > 0.1f;
            // A change means the cursor moved by about 0.001 or more (squared 1e-6), or the normal
            // moved by about 0.0001 or more (squared 1e-8).
            bool changed = (pl - lt.lastOrigin).sqrMagnitude >= 1e-6f
                           || (normal - lt.lastNormal).sqrMagnitude >= 1e-8f;
            // The hollow preview only appears when the setting is on and the cursor is past the
            // threshold; otherwise the plain flattening trim is used.
            bool phVOn = vOn && belowGum;
            if (phVOn)
            {
                // A rebuild also happens when nothing moved but the hollow state was cleared, for
                // example by restoreSolidsNow.
                if (changed || !lt.wasHollow)
                {
                    lt.lastOrigin = pl; lt.lastNormal = normal;
                    lt.wasHollow = true;
                    buildHollowPreview(lt, pl, normal);
                }
            }
            else
            {
                if (lt.wasHollow)
                {
                    ExportJawsManager.LogGumMeshWrite("panel:hollowOffRestore", lt.origMesh != null ? lt.origMesh.vertexCount : -1);
                    // wyjście z hollow → wróć do meshu operacji
                    lt.wasHollow = false;
                    // The sharedMesh check avoids reassigning the mesh when the filter already
                    // shows the original.
                    if (lt.mf.sharedMesh != lt.origMesh) { unregisterSolid(lt.mf); lt.mf.mesh = lt.origMesh; }
                    lt.lastOrigin = new Vector3(1e9f, 1e9f, 1e9f);
                    hideHollowPreview(lt);
                }
                if (changed)
                {
                    lt.lastOrigin = pl; lt.lastNormal = normal;
                    // Each vertex is rebuilt from its untrimmed position, and any vertex with a
                    // positive signed distance along the normal is pulled back onto the plane.
                    // Example: normal (0,1,0), cursor y 2, vertex y 5 gives d 3 and a new y of 2;
                    // a vertex at y 1 stays where it is.
                    var work = lt.origMesh.vertices;
                    var orig = lt.orig;
                    int checkedCount = Mathf.Min(work.Length, orig.Length);
                    for (int vi = 0; vi < checkedCount; vi++)
                    {
                        Vector3 v = orig[vi];
                        float d = Vector3.Dot(v - pl, normal);
                        if (d > 0f) v -= d * normal;
                        work[vi] = v;
                    }
                    ExportJawsManager.LogGumMeshWrite("panel:liveTrimWrite", work.Length);
                    lt.origMesh.vertices = work;
                    lt.origMesh.RecalculateNormals();
                }
            }

            // Milling base follows trim plane live.
            if (changed)
            {
                // Only an active milling base is moved, and only on frames where the plane
                // changed.
                var jcComp = lt.mh.GetComponent<JawComposite>();
                if (jcComp != null && jcComp.millingBaseGO != null
                    && jcComp.millingBaseGO.activeInHierarchy)
                {
                    var mbT = jcComp.millingBaseGO.transform;
                    var bp = mbT.localPosition;
                    // Burs cut perpendicular to the trim plane, not along raw model +Z.
                    mbT.localRotation = Quaternion.LookRotation(normal, Vector3.forward)
                                        * Quaternion.Euler(-90f, 0f, 0f);
                    // Keeps the divisor away from zero while keeping its sign, so a nearly
                    // horizontal normal does not blow up the result.
                    float ny3 = Mathf.Abs(normal.y) < 1e-4f ? (normal.y < 0f ? -1e-4f : 1e-4f) : normal.y;
                    // Solves the plane equation for y at the base's current x and z, which sets
                    // the base onto the cursor plane. Example: with a normal of (0,1,0) the base's
                    // y simply becomes the cursor's y.
                    bp.y = pl.y - ((bp.x - pl.x) * normal.x + (bp.z - pl.z) * normal.z) / ny3;
                    mbT.localPosition = bp;
                }
            }

            // feet transition
            bool inBasin = lt.isLower ? pl.y < -0.1f : pl.y > 0.1f;
            // Feet are shown only when vertical printing is on, bounds exist and the cursor is
            // past the threshold; otherwise an existing feet object is hidden.
            if (trimOn && lt.boundsValid && inBasin)
            {
                ensureFeetGO(lt);
                buildFeetMesh(lt, pl, normal);
                lt.feetGO.SetActive(true);
            }
            else if (lt.feetGO != null) { lt.feetGO.SetActive(false); }
        }
    }

    /// <summary>
    /// Compute gingival-rim/foot bounds from the untouched vertices (in place, no clone).
    /// </summary>
    private void computeFeetBounds(LiveTrim lt)
    {
        // The first pass finds the global minimum z, the y range and the minimum z for each side.
        // The second pass takes each side's x extent over vertices within 4 of that side's minimum
        // z.
        var orig = lt.orig;
        lt.gMinZ = float.MaxValue;
        lt.sMinZ[0] = lt.sMinZ[1] = float.MaxValue;
        lt.gumMinY = float.MaxValue;
        lt.gumMaxY = float.MinValue;
        for (int vi = 0; vi < orig.Length; vi++)
        {
            if (orig[vi].z < lt.gMinZ) lt.gMinZ = orig[vi].z;
            if (orig[vi].y < lt.gumMinY) lt.gumMinY = orig[vi].y;
            if (orig[vi].y > lt.gumMaxY) lt.gumMaxY = orig[vi].y;
            // Vertices with x exactly 0 are counted on side 0.
            int si = orig[vi].x >= 0f ? 0 : 1;
            if (orig[vi].z < lt.sMinZ[si]) lt.sMinZ[si] = orig[vi].z;
        }
        // If a side has no vertices, its minimum stays at MaxValue and its maximum at MinValue.
        // buildFeetMesh then sees a negative width and skips that side.
        lt.sXMin[0] = lt.sXMin[1] = float.MaxValue;
        lt.sXMax[0] = lt.sXMax[1] = float.MinValue;
        for (int vi = 0; vi < orig.Length; vi++)
        {
            int si = orig[vi].x >= 0f ? 0 : 1;
            if (orig[vi].z < lt.sMinZ[si] + 4f)
            {
                if (orig[vi].x < lt.sXMin[si]) lt.sXMin[si] = orig[vi].x;
                if (orig[vi].x > lt.sXMax[si]) lt.sXMax[si] = orig[vi].x;
            }
        }
        lt.boundsValid = true;
    }

    private void ensureFeetGO(LiveTrim lt)
    {
        if (lt.feetGO != null) return;
        lt.feetGO = new GameObject("ClosedGumFeetPreview");
        lt.feetGO.transform.SetParent(lt.mh.transform, false);
        lt.feetMesh = new Mesh();
        lt.feetGO.AddComponent<MeshFilter>().sharedMesh = lt.feetMesh;
        var mr = lt.feetGO.AddComponent<MeshRenderer>();
        var src = lt.mh.GetComponent<MeshRenderer>();
        if (src != null) mr.sharedMaterial = src.sharedMaterial;
    }

    private void buildFeetMesh(LiveTrim lt, Vector3 origin, Vector3 normal)
    {
        // A degenerate normal falls back to a vertical one pointing away from the jaw, and a
        // horizontal normal gets a fallback divisor, so bvz stays finite.
        normal = normal.sqrMagnitude > 1e-9f ? normal.normalized : new Vector3(0f, lt.isLower ? -1f : 1f, 0f);
        float ny = Mathf.Abs(normal.y) < 1e-6f ? (lt.isLower ? -1f : 1f) : normal.y;
        double planeA = lt.gMinZ - 2.5f;
        double footTanA = Math.Tan(15.0 * Math.PI / 180.0);
        double footSign = lt.isLower ? 1.0 : -1.0;
        // Returns the cursor plane's y at a given x and z; it is passed to the foot profile
        // builder as the height of the base.
        Func<double, double, double> bvz = (x, z) => origin.y - (normal.x * (x - origin.x) + normal.z * (z - origin.z)) / ny;
        var verts = new List<Vector3>();
        var T = new List<int>();
        int baseIdx; bool flip;
        // Vertices are interleaved per sample: V(i) is the inner profile point Fn[i] and W(i) the
        // outer point Fx[i], for 11 samples in each side block that starts at baseIdx.
        int V(int i) { return baseIdx + 2 * i; }
        int W(int i) { return baseIdx + 2 * i + 1; }
        // Adds a quad as two triangles. flip reverses the winding for upper jaws, so faces still
        // point outward after the mirrored foot direction.
        void tri(int a, int b, int c, int d)
        {
            if (flip) { T.Add(d); T.Add(c); T.Add(b); T.Add(d); T.Add(b); T.Add(a); }
            else { T.Add(a); T.Add(b); T.Add(c); T.Add(a); T.Add(c); T.Add(d); }
        }
        void tri1(int a, int b, int c)
        {
            if (flip) { T.Add(c); T.Add(b); T.Add(a); }
            else { T.Add(a); T.Add(b); T.Add(c); }
        }
        var Fn = new g3.Vector3d[11];
        var Fx = new g3.Vector3d[11];
        for (int sideIdx = 0; sideIdx < 2; sideIdx++)
        {
            // Sides narrower than 1 are skipped, as are sides with no vertices. Example: sXMin 2
            // and sXMax 12 give center 7 and half span 5, so the foot spans 3 to 11 and the outer
            // band spans 1 to 13.
            if (lt.sXMax[sideIdx] - lt.sXMin[sideIdx] < 1f) continue;
            double cx = (lt.sXMin[sideIdx] + lt.sXMax[sideIdx]) / 2;
            double fsp = (lt.sXMax[sideIdx] - lt.sXMin[sideIdx]) / 2;
            double footMin = cx - fsp * 0.8f, footMax = cx + fsp * 0.8f;
            double outerMin = cx - fsp * 1.2f, outerMax = cx + fsp * 1.2f;
            double farZ = lt.sMinZ[sideIdx] + 4f;
            ClosedGumPrep.BuildFootProfile((footMin + footMax) / 2, (footMax - footMin) / 2,
                                             (outerMin + outerMax) / 2, (outerMax - outerMin) / 2,
                                             farZ, planeA, footTanA, footSign, 8.0, bvz, Fn, Fx);
            baseIdx = verts.Count;
            for (int k = 0; k <= 10; k++)
            {
                verts.Add(new Vector3((float)Fn[k].x, (float)Fn[k].y, (float)Fn[k].z));
                verts.Add(new Vector3((float)Fx[k].x, (float)Fx[k].y, (float)Fx[k].z));
            }
            flip = footSign < 0;
            // Builds a side wall of 10 quads between the two profiles, fans that cap each profile
            // with opposite winding, and a final quad that closes the ends between sample 0 and
            // sample 10.
            for (int k = 0; k < 10; k++) tri(V(k), W(k), W(k + 1), V(k + 1));
            for (int k = 1; k < 10; k++) tri1(V(0), V(k), V(k + 1));
            for (int k = 1; k < 10; k++) tri1(W(0), W(k + 1), W(k));
            tri(V(0), V(10), W(10), W(0));
        }
        // The mesh is cleared even when both sides were skipped, so a stale foot is not left on
        // screen.
        lt.feetMesh.Clear();
        if (verts.Count > 0)
        {
            lt.feetMesh.SetVertices(verts);
            lt.feetMesh.SetTriangles(T, 0);
            lt.feetMesh.RecalculateNormals();
        }
    }

    /// <summary>
    /// Whether the export dialog was open on the previous frame; Update uses it to detect the
    /// moment the dialog closes.
    /// </summary>
    private bool wasExporting;

/// <summary>
/// Puts each gum's filter back on its original mesh and clears the hollow state. Vertices trimmed
/// by the flattening path stay in that mesh, and the reset sentinel makes the next Update rebuild
/// the trim or the hollow.
/// </summary>
private void restoreSolidsNow()
    {
        foreach (var lt in liveTrims)
        {
            if (lt == null || lt.mf == null || lt.origMesh == null) continue;
            unregisterSolid(lt.mf);
            if (lt.mf.sharedMesh != lt.origMesh) lt.mf.mesh = lt.origMesh;
            if (lt.wasHollow)
            {
                lt.wasHollow = false; // wymusi rebuild hollow w kolejnym Update
                hideHollowPreview(lt);
            }
            lt.lastOrigin = new Vector3(1e9f, 1e9f, 1e9f);
        }
    }

    /// <summary>
    /// Build the closed hollow preview volume using RecloseBase (when enabled by feature flags) and HollowShell.
    /// Plane = same origin/normal as the live trim (kursor basy).
    /// </summary>
    private void buildHollowPreview(LiveTrim lt, Vector3 origin, Vector3 normal)
    {
        // The hollow shell is built from the untrimmed snapshot, not from the flattened vertices,
        // so trimming and hollowing do not affect each other.
        try
        {
            var fverts = new g3.Vector3f[lt.orig.Length];
            for (int vi = 0; vi < lt.orig.Length; vi++) fverts[vi] = lt.orig[vi];
            var dmesh = g3.DMesh3Builder.Build<g3.Vector3f, int, g3.Vector3f>(
                fverts, lt.origTris, null, null);


            var planeO = new g3.Vector3d(origin.x, origin.y, origin.z);
            var planeN = new g3.Vector3d(normal.x, normal.y, normal.z);
            // The base is reclosed only when both feature flags are on; the shell is built either
            // way.
            if (TeldezoFeatureFlags.GumBasePlaneLockVerticalOnly && TeldezoFeatureFlags.GumExportRecloseBase)
                dmesh = ClosedGumPrep.RecloseBase(dmesh, planeO, planeN, lt.isLower, false);
            dmesh = ClosedGumPrep.HollowShell(dmesh, 1.5, planeO, planeN, lt.isLower);

            var solid = g3UnityUtils.DMeshToUnityMesh(dmesh, false);
            if (solid == null) { hideHollowPreview(lt); return; }
            // guard: bbox wyniku nie może znacząco przekroczyć oryginału → podgląd ukryty.
            var ob = lt.origMesh.bounds.size;
            var sb = solid.bounds.size;
            float om = Mathf.Max(ob.x, Mathf.Max(ob.y, ob.z)), sm = Mathf.Max(sb.x, Mathf.Max(sb.y, sb.z));



            // Rejects a result whose largest dimension exceeds 1.5 times the original's plus 10.
            // Example: an original largest side of 40 allows up to 70.
            if (sm > om * 1.5f + 10f)
            {
                Destroy(solid);
                hideHollowPreview(lt);
                return;
            }
            solid.RecalculateNormals();

            // The previous preview mesh is destroyed before being replaced, so the meshes built on
            // each cursor move do not pile up.
            if (lt.hollowMesh != null) { Destroy(lt.hollowMesh); }
            lt.hollowMesh = solid;
            ExportJawsManager.LogGumMeshWrite("panel:hollowPreviewGO", solid.vertexCount);
            ensureHollowGO(lt);
            lt.hollowGO.GetComponent<MeshFilter>().sharedMesh = solid;
            lt.hollowGO.SetActive(true);
            // Switches off the solid gum's renderer so only the hollow shell is seen;
            // hideHollowPreview turns it back on.
            setSolidGumRenderingOff(lt, true);
            Debug.Log("[closedGum] hollow PREVIEW built: verts " + solid.vertexCount);
        }
        catch (Exception ex)
        {
            // Any failure in the geometry steps only hides the preview, and the solid gum
            // rendering is turned back on.
            Debug.LogWarning("[closedGum] hollow preview failed: " + ex.Message);
            hideHollowPreview(lt);
        }
    }

    /// <summary>
    /// Creates the preview object once per gum under the model, on the same layer and with its
    /// material. Reading .material gives the renderer its own material instance, so turning culling
    /// off to show inner faces does not change the shared material.
    /// </summary>
    private void ensureHollowGO(LiveTrim lt)
    {
        if (lt.hollowGO != null) return;
        lt.hollowGO = new GameObject("ClosedGumHollowPreview");
        lt.hollowGO.transform.SetParent(lt.mh.transform, false);
        lt.hollowGO.layer = lt.mh.gameObject.layer;
        lt.hollowGO.AddComponent<MeshFilter>();
        lt.hollowMR = lt.hollowGO.AddComponent<MeshRenderer>();
        var src = lt.mh.GetComponent<MeshRenderer>();
        if (src != null) lt.hollowMR.sharedMaterial = src.sharedMaterial;
        if (lt.hollowMR.material != null && lt.hollowMR.material.HasProperty("_Cull"))
            lt.hollowMR.material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
    }

    private void hideHollowPreview(LiveTrim lt)
    {
        if (lt == null) return;
        if (lt.hollowGO != null) lt.hollowGO.SetActive(false);
        setSolidGumRenderingOff(lt, false);
    }

    private void setSolidGumRenderingOff(LiveTrim lt, bool off)
    {
        if (lt == null || lt.mh == null) return;
        var mr = lt.mh.GetComponent<MeshRenderer>();
        if (mr != null) mr.forceRenderingOff = off;
    }

    /// <summary>
    /// Shows the milling bases with gizmo controls when the trimming machine is enabled and hides
    /// them otherwise. The first composite's milling base id picks the selector, so that path needs
    /// at least one composite.
    /// </summary>
    void enableInAlignStateController()
    {
        var psC = GetComponent<PrintSettingsController>();
        bool trimEnabled = psC != null && psC.printSettingsRepository.printSettings.trimmingMachineEnabled;
        foreach (var jc in jawModelInitializer.jawComposites)
        {
            if (trimEnabled)
            {
                jc.millingBaseGO.SetActive(true);
                jc.millingBaseGO.GetComponent<MillingBaseController>().showGizmoControls();
            }
            else
            {
                jc.millingBaseGO.SetActive(false);
            }
        }
        if (trimEnabled)
        {
            var definitionId = jawModelInitializer.jawComposites[0].millingBaseID;
            int definitions_id = JawBasesDefinitions.instance.getDefinitionIndexById(definitionId);
            GetComponent<MillingSettingsController>().setSelectedMillingBaseSelector(definitions_id);
        }

        alignStageController.switchToOtherMode();
    }

    /// <summary>
    /// Reverses enableInAlignStateController with null guards, so it can also run during teardown.
    /// </summary>
    void disableInAlignStateController()
    {
        if (jawModelInitializer == null || jawModelInitializer.jawComposites == null) return;
        foreach (var jc in jawModelInitializer.jawComposites)
        {
            if (jc == null || jc.millingBaseGO == null) continue;
            var mbc = jc.millingBaseGO.GetComponent<MillingBaseController>();
            if (mbc != null) mbc.hideGizmoControls();
            jc.millingBaseGO.SetActive(false);
        }
        if (alignStageController != null)
        {
            alignStageController.returnFromOtherMode();
        }
    }

    /// <summary>
    /// Restores each deactivated object to its recorded state by index, after the trims and milling
    /// bases have been undone.
    /// </summary>
    void OnDisable()
    {
        _instances.Remove(this);
        hideBaseHeightGizmos();
        disableInAlignStateController();
        for (int i = 0; i < objectToDeactivate.Count; i++)
        {
            objectToDeactivate[i].SetActive(activatedStates[i]);
        }

        objectToActivate.ForEach((go) =>
        {
            go.SetActive(false);
        });
    }

    /// <summary>
    /// Sets the default export name to the patient name, a space, then the current date as
    /// day.month.year, formatted with the invariant culture.
    /// </summary>
    private void prepareName()
    {
        IosAppInfo iosAppInfo = loader.getIosAppInfo();
        nameInputField.text = iosAppInfo.patientName + " " + DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    public void exportAll()
    {
        exportAligners();
    }

    public void exportFinal()
    {
        exportStl();
    }

    /// <summary>
    /// Bakes and uploads the timeline before jumping to the last step and exporting under the name
    /// in the input field; exportAligners skips the jump to the last step.
    /// </summary>
    private void exportStl()
    {
        timelineController.bakeAndUploadVisWeb();
        timelineController.setLastTimelineStep();
        Debug.Log("export stl");
        applicationActions.PERFROM_EXPORT(nameInputField.text);
    }

    private void exportAligners()
    {
        timelineController.bakeAndUploadVisWeb();
        Debug.Log("export aligners");
        applicationActions.PERFROM_EXPORT_ALIGNERS(nameInputField.text);
    }

    public void setExportVisible(bool isVisible)
    {
        exportDialogHandler.gameObject.SetActive(isVisible);
    }
}
