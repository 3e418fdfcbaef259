using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pontiky na protézách — doplněk mostu do mezery mezi zuby.
/// Implicitní pontik se najde z mezery a sedí v kontaktních bodech vypočtených přímo na
/// zubních modelech; lze ho jemně doladit.
/// 
/// Pontik se posunem/otočením/škálováním usazuje na zuby.
/// 
/// Doladění: gizmo posunu/rotace pontiku + jemné škálování (ToothGizmoController).
/// Doladěné natočení/posun se uloží do souboru zakázky a po znovuotevření se znovu aplikují.
/// </summary>
public class PonticSet {
    /// <summary>Minimální šířka mezery (mm MD), kdy se pontik ještě nabízí.</summary>
    public const float MIN_GAP_MM = 3.0f;

    /// <summary>Meze škálování pontiku v mesiodistálním směru.</summary>
    public const float SCALE_MIN = 0.6f;
    public const float SCALE_MAX = 1.6f;

    public class Instance {
        public int fdi;
        public int leftToothIndex;
        public int rightToothIndex;
        public int slot = 0;
        public int slotCount = 1;      // na kolik pontiků se mezera rozpočítává (slot/slotCount)
        public float rotationDeg = 0f; // ruční rotace kolem okluzální osy (stupně)
        public Vector3 userOffset;     // jemný posun z doladění (v lokálních souřadnicích pontiku)

        [System.NonSerialized] public GameObject go;

        // gizmo doladění
        [System.NonSerialized] public bool gizmoActive;
    }

    public class Gap {
        public int leftToothIndex;
        public int rightToothIndex;
        public float widthMm;
        public int[] suggestedFdi;  // FDI návrh pro mezeru
    }

    /// <summary>Lokální cache pro jeden zub.</summary>
    private class ToothCache {
        // Okluzální osa (rozdíl těžišť) — pro daný toothModel je konstantní.
        public Vector3 localOcclusalAxis;
        public bool hasAxis = false;

        // Lokální vrchol v okluzálním směru (pro occlusalTipLevel).
        public int tipVid = -1;
        public Vector3 lastTipUpLocal;

        // Lokální extrémy podél směru (pro extremeAlong).
        public int extremeMaxVid = -1;
        public int extremeMinVid = -1;
        public Vector3 lastExtremeDirLocal;
    }
    private readonly Dictionary<ToothModel, ToothCache> toothCaches = new Dictionary<ToothModel, ToothCache>();
    /// <summary>Práh cos(0.3°); pod tímto cache invaliduje.</summary>
    private const float DIR_TOLERANCE_DOT = 0.9986f;

    public readonly List<Instance> instances = new List<Instance>();
    readonly JawComposite jc;

    GameObject gizmoGO;
    Instance gizmoTarget;

    public PonticSet(JawComposite composite) {
        jc = composite;
    }

    private ToothCache cacheFor(ToothModel tm) {
        if (!toothCaches.TryGetValue(tm, out var c)) {
            c = new ToothCache();
            toothCaches[tm] = c;
        }
        return c;
    }

    /// <summary>Zruší cache vektorů. Volej při load projektu (transformy můžou být jiné).</summary>
    public void invalidateCaches() {
        toothCaches.Clear();
    }

    // ------------------------------------------------------------------ detekce mezer

    public List<Gap> detectGaps() {
        var gaps = new List<Gap>();
        var toothModels = jc != null ? jc.teethModels : null;
        if (toothModels == null || toothModels.Count < 2) return gaps;

        // Indexy zubů, které na modelu skutečně existují (mají svůj mesh).
        var order = new List<int>();
        for (int i = 0; i < toothModels.Count; i++) {
            var tm = toothModels[i];
            if (tm == null || tm.boundModelGO == null || tm.dMesh == null) continue;
            // Zub odstraněný v některém kroku se nepočítá.
            if (TeldezoFeatureFlags.ToothRemoval && tm.removedAtStep >= 0) continue;
            order.Add(i);
        }

        // Po sobě jdoucí sousední zuby s dostatečně širokou mezerou = kandidát.
        for (int k = 0; k + 1 < order.Count; k++) {
            int a = order[k], b = order[k + 1];
            if (!measureGap(a, b, out float widthMm, out _, out _, out _)) continue;
            if (widthMm < MIN_GAP_MM) continue;
            gaps.Add(new Gap {
                leftToothIndex = a,
                rightToothIndex = b,
                widthMm = widthMm,
                suggestedFdi = suggestFdiForGap(a, b, widthMm)
            });
        }
        return gaps;
    }

    /// <summary>Návrh FDI z rozpoznání zubů kolem mezery.</summary>
    private int[] suggestFdiForGap(int aIdx, int bIdx, float widthMm) {
        var toothModels = jc.teethModels;
        // (1) Zkus FDI z medicalIndex sousedících zubů
        if (int.TryParse(toothModels[aIdx].medicalIndex, out int fdiA) && int.TryParse(toothModels[bIdx].medicalIndex, out int fdiB)) {
            // Spočítej chybějící zuby mezi nimi.
            int[] missing = PonticLibrary.missingFdiBetween(fdiA, fdiB);
            // An empty result falls through to the width-based estimate.
            if (missing.Length > 0) return missing;
        }
        // (2) Fallback: odhad z šířky a polohy
        bool isUpper = jc.mh != null && jc.mh.jawType == ModelHandler.ModelJawType.UPPER;
        // The side of the arch is taken from the sign of the left tooth's local x.
        bool isRight = toothModels[aIdx].boundModelGO.transform.localPosition.x > 0f;
        int fdi = PonticLibrary.guessFdiByWidth(widthMm, isUpper, isRight);
        // (3) Rozdělení: 1, 2 nebo 3 zuby podle šířky / nominálu
        float nominalMD = PonticLibrary.getNominalMesiodistalMm(fdi);
        // This gives one to three replacements of the guessed tooth, e.g. a 15 mm gap with a 7 mm
        // nominal rounds to 2.
        int slots = Mathf.Clamp(Mathf.RoundToInt(widthMm / nominalMD), 1, 3);
        var result = new int[slots];
        for (int i = 0; i < slots; i++) result[i] = fdi;
        return result;
    }

    /// <summary>Kontaktní body pro mezeru + směr od zubu A k zubu B.</summary>
    bool measureGap(int aIdx, int bIdx, out float widthMm, out Vector3 contactA, out Vector3 contactB, out Vector3 dir) {
        widthMm = 0f;
        contactA = Vector3.zero;
        contactB = Vector3.zero;
        dir = Vector3.right;

        var tmA = jc.teethModels[aIdx];
        var tmB = jc.teethModels[bIdx];
        if (tmA?.dMesh == null || tmB?.dMesh == null) return false;

        Transform tA = tmA.boundModelGO.transform;
        Vector3 d = tmB.boundModelGO.transform.localPosition - tA.localPosition;
        // Coincident teeth have no gap direction.
        if (d.sqrMagnitude < 1e-6f) return false;
        dir = d.normalized;

        // Kontaktní bod: nejvzdálenější vrchol zubu A směrem k zubu B a opačně u zubu B.
        if (!extremeAlong(tmA, dir, true, out contactA)) return false;
        if (!extremeAlong(tmB, dir, false, out contactB)) return false;
        // The width is the signed distance between the contacts along the gap direction;
        // overlapping teeth give a negative value, which the minimum-width check rejects.
        widthMm = Vector3.Dot(contactB - contactA, dir);
        return true;
    }

    /// <summary>Vrchol meshe zubu (v souřadnicích rodiče), který je v daném směru nejvíc na +max/-min.
    /// Používá cache, přepočet při změně směru > 0.3°.</summary>
    bool extremeAlong(ToothModel tm, Vector3 dir, bool max, out Vector3 point) {
        point = Vector3.zero;
        var mesh = tm.dMesh;
        if (mesh == null) return false;
        Transform t = tm.boundModelGO.transform;
        // The direction is taken into the tooth's local frame so vertex positions can be compared
        // without transforming every vertex. Parent scale is not applied.
        Vector3 ld = Quaternion.Inverse(t.localRotation) * dir;

        var cache = cacheFor(tm);
        int cachedVid = max ? cache.extremeMaxVid : cache.extremeMinVid;
        // The cache is reused only while the local direction stays within about 0.3° of the one it
        // was computed for. Both extremes are stored together, so one scan serves the max and min
        // queries.
        bool cacheValid = cachedVid >= 0 && Vector3.Dot(cache.lastExtremeDirLocal, ld) >= DIR_TOLERANCE_DOT;

        if (!cacheValid) {
            int bestV = -1, bestMin = -1;
            float bestMax = float.MinValue, bestMinVal = float.MaxValue;
            foreach (int vid in mesh.VertexIndices()) {
                Vector3 v = (Vector3)mesh.GetVertex(vid);
                float dot = Vector3.Dot(v, ld);
                if (dot > bestMax) { bestMax = dot; bestV = vid; }
                if (dot < bestMinVal) { bestMinVal = dot; bestMin = vid; }
            }
            if (bestV < 0) return false;
            cache.extremeMaxVid = bestV;
            cache.extremeMinVid = bestMin;
            cache.lastExtremeDirLocal = ld;
        }

        int vid_ = max ? cache.extremeMaxVid : cache.extremeMinVid;
        // The cached vertex id is checked again because the mesh may have lost that vertex since
        // it was cached.
        if (vid_ < 0 || !mesh.IsVertex(vid_)) return false;
        Vector3 local = (Vector3)mesh.GetVertex(vid_);
        point = t.localRotation * local + t.localPosition;
        return true;
    }

    // ------------------------------------------------------------------ správa instancí

    public void add(Instance inst) {
        if (inst == null) return;
        instances.Add(inst);
        rebuildGameObject(inst);
        updateAll();
    }

    public void removeAt(int index) {
        if (index < 0 || index >= instances.Count) return;
        var inst = instances[index];
        if (gizmoTarget == inst) deselectGizmo();
        if (inst.go != null) Object.Destroy(inst.go);
        instances.RemoveAt(index);
    }

    public void removeAll() {
        // Removes from the end so earlier indices stay valid during removal.
        for (int i = instances.Count - 1; i >= 0; i--) removeAt(i);
    }

    public int indexOf(int leftToothIndex, int rightToothIndex, int slot) {
        for (int i = 0; i < instances.Count; i++) {
            var p = instances[i];
            if (p.leftToothIndex == leftToothIndex && p.rightToothIndex == rightToothIndex && p.slot == slot) return i;
        }
        return -1;
    }

    void rebuildGameObject(Instance inst) {
        if (inst.go != null) Object.Destroy(inst.go);

        var mesh = PonticLibrary.getMesh(inst.fdi);
        if (mesh == null) return;

        var go = new GameObject("Pontic_" + inst.fdi);
        go.transform.SetParent(jc.transform, false);
        var mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = makePonticMaterial();
        var mc = go.AddComponent<MeshCollider>();
        mc.sharedMesh = mesh;
        mc.convex = true;

        // kliknutí myší vybere pontik a zapne jeho gizmo
        var handler = go.AddComponent<PonticSelectHandler>();
        handler.ponticSet = this;
        handler.instance = inst;

        inst.go = go;
    }

    /// <summary>Kliknutí vybere pontik — ToothGizmoController ho posouvá/otáčí.</summary>
    public void selectForGizmo(Instance inst) {
        if (inst == null || inst.go == null) return;
        // Reselecting the same pontic leaves the running gizmo alone instead of rebuilding it and
        // saving the offset.
        if (gizmoTarget == inst) return;  // stejný pontik — gizmo už je aktivní
        deselectGizmo();

        // Najdi gizmo prefab zubů.
        var init = Object.FindObjectOfType<JawModelInitializer>();
        GameObject gizmoPrefab = init != null ? init.toothGizmoPrefab : null;
        if (gizmoPrefab == null) {
            Debug.LogWarning("[pontic] toothGizmoPrefab není k dispozici — gizmo nelze postavit.");
            return;
        }

        // Aktivuj pontik v gizmo módě
        gizmoTarget = inst;
        inst.gizmoActive = true;

        // ToothRotateHelper poskytuje rotatePoint pro gizmo rotaci
        var helper = inst.go.GetComponent<ToothRotateHelper>();
        if (helper == null) helper = inst.go.AddComponent<ToothRotateHelper>();
        helper.rotatePoint = meshBoundsCenterWorld(inst.go);

        // WingRotatePointSync (pokud je zapnuto)
        if (TeldezoFeatureFlags.PonticGizmoArchAxes && inst.go.GetComponent<WingRotatePointSync>() == null) {
            inst.go.AddComponent<WingRotatePointSync>();
        }

        // Gizmo instance — rodič je pontik; pozice na centru mesh boundů.
        gizmoGO = Object.Instantiate(gizmoPrefab, inst.go.transform);
        gizmoGO.name = "PonticGizmo";

        // Osy gizma podle pontiku místo světové identity
        if (TeldezoFeatureFlags.PonticGizmoArchAxes) {
            gizmoGO.transform.localRotation = Quaternion.identity;
            // Invertuj parent scale, aby gizmo nebylo ovlivněno.
            Vector3 parentScale = inst.go.transform.localScale;
            Vector3 gizmoScale = gizmoGO.transform.localScale;
            gizmoGO.transform.localScale = new Vector3(
                gizmoScale.x / Mathf.Max(0.0001f, Mathf.Abs(parentScale.x)),
                gizmoScale.y / Mathf.Max(0.0001f, Mathf.Abs(parentScale.y)),
                gizmoScale.z / Mathf.Max(0.0001f, Mathf.Abs(parentScale.z))
            );
        } else {
            gizmoGO.transform.rotation = Quaternion.identity;
        }

        // The position is set after rotation and scale so the gizmo sits on the mesh centre
        // whichever axis mode is used.
        gizmoGO.transform.position = meshBoundsCenterWorld(inst.go);

        // Odstraň ToothKeyboardController z gizma.
        var kbd = gizmoGO.GetComponent<ToothKeyboardController>();
        if (kbd != null) Object.Destroy(kbd);

        // Napoj ToothGizmoController na pontik místo zubu.
        var ctrl = gizmoGO.GetComponent<ToothGizmoController>();
        // Without the controller, all gizmo state is undone so the pontic is not left stuck with
        // gizmoActive set, which would block updateAll.
        if (ctrl == null) {
            Debug.LogError("[pontic] ToothGizmoController chybí na gizmo prefabu.");
            Object.Destroy(gizmoGO);
            gizmoGO = null;
            gizmoTarget = null;
            inst.gizmoActive = false;
            return;
        }
        ctrl.isRotationEnabled = true;
        ctrl.setTargetToChildren(new List<GameObject> { inst.go });

        // Vypni collider pontiku po dobu doladění.
        var col = inst.go.GetComponent<Collider>();
        if (col != null) col.enabled = false;

        Debug.Log($"[pontic] Gizmo na pontiku {inst.fdi} — doladění polohy.");
    }

    /// <summary>Ruší gizmo u aktivního pontiku. Uloží offset a rotaci zpět do instance.</summary>
    public void deselectGizmo() {
        // Nejprve zruš gizmo GameObject a všechny jeho komponenty.
        if (gizmoGO != null) {
            Object.Destroy(gizmoGO);
            gizmoGO = null;
        }

        var inst = gizmoTarget;
        gizmoTarget = null;
        if (inst == null) return;

        inst.gizmoActive = false;

        // Re-enable MeshCollider.
        var col = inst.go != null ? inst.go.GetComponent<Collider>() : null;
        if (col != null) col.enabled = true;

        // Remove sync component.
        var sync = inst.go != null ? inst.go.GetComponent<WingRotatePointSync>() : null;
        if (sync != null) Object.Destroy(sync);

        // Ulož posun a rotaci do instance.userOffset a instance.rotationDeg.
        if (inst.go != null) {
            Vector3 localPosAfter = inst.go.transform.localPosition;
            Quaternion localRotAfter = inst.go.transform.localRotation;

            // Posun z doladění (userOffset) vynuluj, aby šlo spočítat základní umístění.
            Vector3 oldOffset = inst.userOffset;
            inst.userOffset = Vector3.zero;
            applyPlacement(inst);

            // Vypočti rozdíl od základního umístění.
            Vector3 localPosBase = inst.go.transform.localPosition;
            Quaternion localRotBase = inst.go.transform.localRotation;

            // Rozdíl rotace přičti k rotationDeg.
            Quaternion relRot = Quaternion.Inverse(localRotBase) * localRotAfter;
            if (Quaternion.Angle(localRotBase, localRotAfter) > 0.5f) {
                relRot.ToAngleAxis(out float rotAngle, out Vector3 rotAxis);
                if (rotAxis.y < 0) rotAngle = -rotAngle;
                inst.rotationDeg += rotAngle;
            }

            // The base placement is recomputed with the new rotation before taking the offset.
            applyPlacement(inst);
            localPosBase = inst.go.transform.localPosition;
            localRotBase = inst.go.transform.localRotation;

            Vector3 userOffsetWld = localPosAfter - localPosBase;
            // The offset is stored in the pontic's own rotated frame, because applyPlacement adds
            // it back as placementRot * userOffset.
            Vector3 userOffsetLocal = Quaternion.Inverse(localRotBase) * userOffsetWld;

            // Aplikuj userOffset a rotaci znovu.
            inst.userOffset = userOffsetLocal.sqrMagnitude < 1e-8f ? oldOffset : userOffsetLocal;
            applyPlacement(inst);

            Debug.Log($"[pontic] Doladění uloženo: offset {inst.userOffset}, rotace {inst.rotationDeg:F1}°");
        }
    }

    /// <summary>Centrum meshe v world space — pro rotate point gizma.</summary>
    static Vector3 meshBoundsCenterWorld(GameObject go) {
        var mf = go.GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null) return go.transform.position;
        return go.transform.TransformPoint(mf.sharedMesh.bounds.center);
    }

    // ——— DŮLEŽITÉ: toothMaterial NEOBARVUJ ———
    // Sdílený materiál zubů se nemění; pontik dostane vlastní kopii (nebo Standard)
    // a barvu na instanci.
    internal static readonly Color PONTIC_COLOR = new Color(0.82f, 0.82f, 0.84f, 1f);

    Material makePonticMaterial() {
        Material baseMat = null;
        var colorizer = jc.GetComponent<ModelColorizer>();
        if (colorizer != null) baseMat = colorizer.toothMaterial;
        // The material is copied so the shared tooth material keeps its colour.
        Material m = baseMat != null ? new Material(baseMat) : new Material(Shader.Find("Standard"));
        m.name = "PonticMaterial";
        if (m.HasProperty("_Color")) m.color = PONTIC_COLOR;
        return m;
    }

    public void setVisible(bool visible) {
        foreach (var inst in instances) {
            if (inst.go == null) continue;
            var mr = inst.go.GetComponent<MeshRenderer>();
            if (mr != null) mr.enabled = visible;
        }
    }

    /// Pontiky pro export jako bonusové meshe: DMesh3 v lokálním rámci modelu.
    public List<g3.DMesh3> getExportDMeshes() {
        var result = new List<g3.DMesh3>();
        foreach (var inst in instances) {
            if (inst.go == null || !inst.go.activeSelf) continue;
            var mf = inst.go.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            var dm = g3UnityUtils.UnityMeshToDMesh(mf.sharedMesh);
            if (dm == null || dm.TriangleCount == 0) continue;
            // Lokální transform instance (scale, rotation, position) → lokální rámec modelu.
            var pt = inst.go.transform;
            // The order scale, rotate, translate matches how Unity applies a local transform,
            // giving the mesh in the model's local frame.
            g3.MeshTransforms.Scale(dm, pt.localScale.x, pt.localScale.y, pt.localScale.z);
            g3.MeshTransforms.Rotate(dm, pt.localRotation);
            g3.MeshTransforms.Translate(dm, pt.localPosition);
            result.Add(dm);
        }
        return result;
    }

    /// MeshFilters pontiků pro bake do podmodelu.
    public List<MeshFilter> getMeshFilters() {
        var result = new List<MeshFilter>();
        foreach (var inst in instances) {
            if (inst.go == null) continue;
            var mf = inst.go.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) result.Add(mf);
        }
        return result;
    }

    // ------------------------------------------------------------------ umístění

    /// <summary>Přepočítá pozici všech pontiků (volej po pohybu zubní sady / při načtení projektu).</summary>
    public void updateAll() {
        // A pontic whose GameObject is gone, for example after loading, is rebuilt first; it is
        // skipped if the library has no mesh for its FDI.
        for (int i = instances.Count - 1; i >= 0; i--) {
            var p = instances[i];
            if (p.go == null) {
                rebuildGameObject(p);   // instance po načtení projektu
                if (p.go == null) continue;
            }
            // While a gizmo is active placement is skipped so the user's drag is not overwritten;
            // deselectGizmo folds it into the instance afterwards.
            if (p.gizmoActive) continue;  // při doladění gizmem updateAll nesmí posouvat
            applyPlacement(p);
        }
    }

    /// <summary>Umístění samotného pontiku (base + userOffset, škálování + rotace).</summary>
    void applyPlacement(Instance p) {
        var toothModels = jc.teethModels;
        if (toothModels == null || p.leftToothIndex < 0 || p.leftToothIndex >= toothModels.Count
                                || p.rightToothIndex < 0 || p.rightToothIndex >= toothModels.Count) {
            p.go.SetActive(false);
            return;
        }
        if (!measureGap(p.leftToothIndex, p.rightToothIndex, out float widthMm, out Vector3 contactA, out Vector3 contactB, out Vector3 gapDir)) {
            p.go.SetActive(false);
            return;
        }
        p.go.SetActive(true);

        // Okluzální směr: součet okluzálních os sousedních zubů, promítnutý kolmo na směr mezery.
        Vector3 stackDir = occlusalDir(toothModels[p.leftToothIndex]) + occlusalDir(toothModels[p.rightToothIndex]);
        if (stackDir.sqrMagnitude < 1e-6f) stackDir = Vector3.up;
        // Projecting onto the plane normal to the gap keeps the occlusal direction perpendicular
        // to the mesiodistal axis, which LookRotation needs. It falls back to up when the sum
        // cancels or is parallel to the gap.
        stackDir = Vector3.ProjectOnPlane(stackDir, gapDir).normalized;
        if (stackDir.sqrMagnitude < 1e-6f) stackDir = Vector3.up;

        // Výška (na stackDir) = průměr výšek hrotů sousedních zubů.
        float baseHeight = 0.5f * (occlusalTipLevel(toothModels[p.leftToothIndex], stackDir)
                                   + occlusalTipLevel(toothModels[p.rightToothIndex], stackDir));

        Vector3 axisSide = Vector3.Cross(gapDir, stackDir).normalized;
        Vector3 archCenter = archCentroid();
        Vector3 gapCenter = 0.5f * (contactA + contactB);
        // The side axis is flipped to point away from the arch centroid, so every pontic faces
        // outward regardless of gap direction.
        if (Vector3.Dot(axisSide, gapCenter - archCenter) < 0f) axisSide = -axisSide;

        int slotCount = Mathf.Max(1, p.slotCount);
        // Each slot sits at the centre of its share of the gap, e.g. slot 1 of 3 gives t = 0.5 and
        // slot 0 gives t ≈ 0.167.
        float t = (p.slot + 0.5f) / slotCount;
        Vector3 contact = Vector3.Lerp(contactA, contactB, t);

        Quaternion placementRot = Quaternion.AngleAxis(p.rotationDeg, stackDir) * Quaternion.LookRotation(axisSide, stackDir);

        float nominalMD = PonticLibrary.getNominalMesiodistalMm(p.fdi);
        // Each slot gets widthMm / slotCount, e.g. a 10 mm gap split in 2 with a 7 mm nominal
        // needs 0.71×. The divisor is kept at least 0.01 so a zero nominal cannot divide by zero.
        float requiredScale = widthMm / slotCount / Mathf.Max(0.01f, nominalMD);
        float scale = Mathf.Clamp(requiredScale, SCALE_MIN, SCALE_MAX);

        // Posun: střed meshe se zakotví v kontaktu, pak se posune tak,
        // aby jeho okluzální `max.y` (nejvyšší vrchol) nasedl na baseHeight.
        var mesh = PonticLibrary.getMesh(p.fdi);
        // Without a library mesh an 8×12×8 box stands in for the bounds, so placement still yields
        // a pose.
        Bounds b = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, new Vector3(8f, 12f, 8f));
        // Only x is scaled, matching the localScale of (scale, 1, 1); y is zeroed so the height
        // comes solely from the tip alignment below.
        Vector3 localCenter = new Vector3(b.center.x * scale, 0f, b.center.z);

        Vector3 pos = contact - (placementRot * localCenter);
        // Height of the mesh's top vertex along stackDir; the shift below puts it level with the
        // neighbours' average tip height.
        float topLocal = Vector3.Dot(pos + placementRot * new Vector3(0f, b.max.y, 0f), stackDir);
        pos += stackDir * (baseHeight - topLocal);
        if (p.userOffset.sqrMagnitude > 1e-8f) pos += placementRot * p.userOffset;

        p.go.transform.localPosition = pos;
        p.go.transform.localRotation = placementRot;
        p.go.transform.localScale = new Vector3(scale, 1f, 1f);

        if (Mathf.Abs(requiredScale - scale) > 0.001f) {
            Debug.Log($"[pontic] {p.fdi}: mezera {widthMm:F2} mm / {slotCount}, nominál {nominalMD:F2} mm → " +
                      $"potřeba {requiredScale:F2}×, oříznuto na {scale:F2}× (mez {SCALE_MIN}–{SCALE_MAX})");
        }
    }

    /// <summary>„Okluzální" směr zubu — osa z těžiště celého meshe do těžiště meshe bez kořene,
    /// otočená lokální rotací zubu do rodiče.</summary>
    Vector3 occlusalDir(ToothModel tm) {
        if (tm?.boundModelGO == null) return Vector3.zero;
        var cache = cacheFor(tm);
        if (!cache.hasAxis) {
            var gum = tm.toothDMeshWithoutRoot;
            var full = tm.dMesh;
            if (gum == null || full == null) return Vector3.zero;
            // The axis points from the full-mesh centroid toward the crown-only centroid, that is
            // away from the root. It is cached per tooth model, so it is never refreshed until
            // invalidateCaches is called.
            Vector3 axis = meshCentroid(gum) - meshCentroid(full);
            if (axis.sqrMagnitude < 1e-8f) return Vector3.zero;
            cache.localOcclusalAxis = axis.normalized;
            cache.hasAxis = true;
        }
        return (tm.boundModelGO.transform.localRotation * cache.localOcclusalAxis).normalized;
    }

    static Vector3 meshCentroid(g3.DMesh3 mesh) {
        var c = g3.Vector3d.Zero;
        int n = 0;
        foreach (int vi in mesh.VertexIndices()) { c += mesh.GetVertex(vi); n++; }
        return n > 0 ? (Vector3)(c / n) : Vector3.zero;
    }

    /// <summary>Výška nejvyššího vrcholu zubu (mesh bez kořene, jinak celý mesh) v kladném směru `up`;
    /// počítá se v lokálním prostoru zubního modelu a přes localRotation/localPosition se
    /// transformuje do rodiče.</summary>
    float occlusalTipLevel(ToothModel tm, Vector3 up) {
        // Uses the crown-only mesh when present, so the root cannot be picked as the highest
        // point.
        var mesh = tm?.toothDMeshWithoutRoot ?? tm?.dMesh;
        if (mesh == null || tm.boundModelGO == null) return 0f;
        Transform t = tm.boundModelGO.transform;
        Vector3 localUp = Quaternion.Inverse(t.localRotation) * up;

        var cache = cacheFor(tm);
        // This uses the same 0.3° tolerance rule as extremeAlong, but with its own cached vertex
        // and direction.
        bool cacheValid = cache.tipVid >= 0 && Vector3.Dot(cache.lastTipUpLocal, localUp) >= DIR_TOLERANCE_DOT;

        if (!cacheValid) {
            int bestV = -1;
            float bestScore = float.MinValue;
            foreach (int vi in mesh.VertexIndices()) {
                Vector3 v = (Vector3)mesh.GetVertex(vi);
                float s = Vector3.Dot(v, localUp);
                if (s > bestScore) { bestScore = s; bestV = vi; }
            }
            if (bestV < 0) return 0f;
            cache.tipVid = bestV;
            cache.lastTipUpLocal = localUp;
        }

        if (!mesh.IsVertex(cache.tipVid)) return 0f;
        Vector3 local = (Vector3)mesh.GetVertex(cache.tipVid);
        Vector3 world = t.localRotation * local + t.localPosition;
        return Vector3.Dot(world, up);
    }

    Vector3 archCentroid() {
        Vector3 sum = Vector3.zero;
        int n = 0;
        foreach (var tm in jc.teethModels) {
            if (tm?.boundModelGO == null) continue;
            sum += tm.boundModelGO.transform.localPosition;
            n++;
        }
        return n > 0 ? sum / n : Vector3.zero;
    }

    // ------------------------------------------------------------------ serializace projektu

    public void saveToStream(VisFileWriter vfw, string prefix) {
        vfw.write(instances.Count, prefix + "PonticCount");
        for (int i = 0; i < instances.Count; i++) {
            var p = instances[i];
            vfw.write(p.fdi, prefix + "Pontic" + i + "Fdi");
            vfw.write(p.leftToothIndex, prefix + "Pontic" + i + "Left");
            vfw.write(p.rightToothIndex, prefix + "Pontic" + i + "Right");
            vfw.write(p.slot, prefix + "Pontic" + i + "Slot");
            vfw.write(p.slotCount, prefix + "Pontic" + i + "SlotCount");
            vfw.write(p.rotationDeg, prefix + "Pontic" + i + "Rotation");
            vfw.write(p.userOffset, prefix + "Pontic" + i + "Offset");
        }
    }

    public void loadFromStream(VisFileReader vfr, string prefix) {
        removeAll();
        if (!vfr.hasKey(prefix + "PonticCount")) return;   // projekt bez pontiků
        int n = vfr.readInt(prefix + "PonticCount");
        for (int i = 0; i < n; i++) {
            // Reading stops at the first missing entry, so a truncated file loads only the pontics
            // before it.
            if (!vfr.hasKey(prefix + "Pontic" + i + "Fdi")) break;
            var p = new Instance {
                fdi = vfr.readInt(prefix + "Pontic" + i + "Fdi"),
                leftToothIndex = vfr.readInt(prefix + "Pontic" + i + "Left"),
                rightToothIndex = vfr.readInt(prefix + "Pontic" + i + "Right"),
                slot = vfr.readInt(prefix + "Pontic" + i + "Slot"),
                slotCount = vfr.readInt(prefix + "Pontic" + i + "SlotCount"),
                rotationDeg = vfr.readFloat(prefix + "Pontic" + i + "Rotation")
            };
            // Older cases without an offset key load with a zero offset.
            if (vfr.hasKey(prefix + "Pontic" + i + "Offset")) p.userOffset = vfr.readVector3(prefix + "Pontic" + i + "Offset");
            instances.Add(p);
            rebuildGameObject(p);
        }
        updateAll();
    }
}
