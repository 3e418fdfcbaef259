/*
 * Keeps planned tooth motion alive across a rescan. At save time, the pose of every bound tooth is
 * captured at a reference keystep and at each later keystep, written as JSON next to the case
 * file, and the case file is copied to a backup. On import, RoughAlignToOldJaw coarsely fits the
 * new scan mesh onto the old one using PCA axes and point-to-surface ICP. ApplyToNewJaw then pairs
 * new teeth with snapshot teeth by position, bakes the resulting rigid transform into the jaw, and
 * appends one movement per snapshot keystep to each tooth. HornFit is the rigid solver that both
 * registrations share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using g3;
using UnityEngine;

/// <summary>
/// Refinement (revize plánu po předávce aligneru):
///
///   Save-time: snapshot poz zubů v referenčním keystepu a ve všech pozdějších
///   keystepech se uloží vedle případu (.refinement.json), případ se zálohuje.
///
///   Import-refine: nový sken se zaregistruje (Horn/ICP) proti snapshotu v ref.
///   keystepu, transform se zapeče do čelisti a pohyby zubů se přenesou forward od refine.
/// </summary>
public static class RefinementManager
{
    /// <summary>
    /// The pose is kept as plain float fields because JsonUtility serializes fields, not
    /// properties; pos and rot rebuild the Unity types on read.
    /// </summary>
    [Serializable] public class Pose6 { public float px, py, pz, qx, qy, qz, qw; public Vector3 pos => new Vector3(px, py, pz); public Quaternion rot => new Quaternion(qx, qy, qz, qw); public static Pose6 From(Vector3 p, Quaternion q) => new Pose6 { px = p.x, py = p.y, pz = p.z, qx = q.x, qy = q.y, qz = q.z, qw = q.w }; }
    /// <summary>
    /// poseN is the pose at refStep; posesK[j] belongs to the jaw's keysteps[j], and CaptureJaw
    /// fills both lists in the same order and count.
    /// </summary>
    [Serializable] public class PendingTooth { public string fdi; public Pose6 poseN; public List<Pose6> posesK = new List<Pose6>(); }
    /// <summary>
    /// keysteps holds only keysteps strictly after refStep; the jaw type is stored as its int
    /// value.
    /// </summary>
    [Serializable] public class PendingJaw { public int jawTypeInt; public string scanPath; public int refStep; public int slotIndex; public List<int> keysteps = new List<int>(); public List<PendingTooth> teeth = new List<PendingTooth>(); }
    [Serializable] public class RefinementPending { public List<PendingJaw> jaws = new List<PendingJaw>(); }

    // ---------- Soubory na disku ----------
    public static string PendingPath(string visPath) => visPath + ".refinement.json";
    public static string BackupPath(string visPath) => visPath + ".prerefinement"; // stav .vis před refinementem
    /// <summary>
    /// A null or empty path counts as having no pending file; HasBackup follows the same rule.
    /// </summary>
    public static bool HasPending(string visPath) => !string.IsNullOrEmpty(visPath) && File.Exists(PendingPath(visPath));
    public static bool HasBackup(string visPath) => !string.IsNullOrEmpty(visPath) && File.Exists(BackupPath(visPath));

    /// <summary>
    /// Overwrites any existing pending file for the case.
    /// </summary>
    public static void SavePending(RefinementPending pending, string visPath)
    {
        File.WriteAllText(PendingPath(visPath), JsonUtility.ToJson(pending));
        Debug.Log($"[refinement] Pending uložen: {PendingPath(visPath)} ({pending.jaws.Count} čelistí)");
    }

    /// <summary>
    /// A missing file or bad JSON returns null after a warning, so callers must check for null.
    /// </summary>
    public static RefinementPending LoadPending(string visPath)
    {
        try { return JsonUtility.FromJson<RefinementPending>(File.ReadAllText(PendingPath(visPath))); }
        catch (Exception e) { Debug.LogWarning($"[refinement] Pending nejde načíst: {e.Message}"); return null; }
    }

    /// <summary>
    /// Any error from the delete is swallowed.
    /// </summary>
    public static void DeletePending(string visPath)
    {
        try { if (HasPending(visPath)) File.Delete(PendingPath(visPath)); } catch { }
    }

    /// <summary>
    /// Záloha .vis před refinementem.
    /// </summary>
    public static void CreateBackup(string visPath)
    {
        // Overwrite is on, so a second backup replaces the earlier pre-refinement state.
        File.Copy(visPath, BackupPath(visPath), true);
        Debug.Log($"[refinement] Záloha případu: {BackupPath(visPath)}");
    }

    /// <summary>
    /// Obnoví .vis ze zálohy (stav před refinementem) a smaže pending i zálohu.
    /// Vrací false pokud záloha chybí.
    /// </summary>
    public static bool RestoreBackup(string visPath)
    {
        if (!HasBackup(visPath)) return false;
        // The copy runs first, so if it throws, neither the pending file nor the backup is
        // removed.
        File.Copy(BackupPath(visPath), visPath, true);
        DeletePending(visPath);
        // A failure to delete the backup is ignored; the restore still reports success.
        try { File.Delete(BackupPath(visPath)); } catch { }
        Debug.Log("[refinement] Záloha obnovena — case je ve stavu před refinementem.");
        return true;
    }

    // ---------- Snapshot (save-time, před rollbackem; poses v ai0 prostoru) ----------
    public static PendingJaw CaptureJaw(TimelineController tc, JawComposite jc,
        ModelHandler.ModelJawType jawType, int refStep, string scanPath, int slotIndex)
    {
        // Poses are taken in the tooth's local space via computeLocalPoseForStep, the same space
        // ApplyToNewJaw later reads from boundModelGO.transform.
        var pj = new PendingJaw { jawTypeInt = (int)jawType, scanPath = scanPath, refStep = refStep, slotIndex = slotIndex };
        var keysteps = (jawType == ModelHandler.ModelJawType.UPPER) ? tc.getUpperKeysteps() : tc.getLowerKeysteps();
        // refStep itself is excluded; its pose goes into poseN instead.
        foreach (int ks in keysteps) if (ks > refStep) pj.keysteps.Add(ks);
        foreach (var tm in jc.teethModels)
        {
            // Teeth without a bound GameObject are left out, so the snapshot may hold fewer teeth
            // than teethModels.
            if (tm == null || tm.boundModelGO == null) continue;
            // A null label is stored as an empty string; such a tooth can then only be paired by
            // geometry, because empty labels on the new side are skipped.
            var pt = new PendingTooth { fdi = tm.medicalIndex ?? "" };
            tm.computeLocalPoseForStep(tc, jawType, refStep, out var p1, out var q1);
            pt.poseN = Pose6.From(p1, q1);
            foreach (int ks in pj.keysteps)
            {
                tm.computeLocalPoseForStep(tc, jawType, ks, out var p2, out var q2);
                pt.posesK.Add(Pose6.From(p2, q2));
            }
            pj.teeth.Add(pt);
        }
        Debug.Log($"[refinement] Snapshot čelisti {jawType}: {pj.teeth.Count} zubů, " +
                  $"{pj.keysteps.Count} keysteps > {refStep}.");
        return pj;
    }

    // ---------- Přenos do nové čelisti (registrace + forward tok) ----------
    public class ApplyResult { public int pairs, labelMismatches, unmatchedNew; public float rmsMm; }

    /// <summary>
    /// Returns an all-zero result and changes nothing if either side has fewer than 3 usable teeth.
    /// Only tooth positions enter the registration; rotations are used only for the forward motion.
    /// </summary>
    public static ApplyResult ApplyToNewJaw(PendingJaw pj, JawComposite newJc, TimelineController tc)
    {
        var res = new ApplyResult();
        var newTeeth = newJc.teethModels.Where(t => t != null && t.boundModelGO != null).ToList();
        if (newTeeth.Count < 3 || pj.teeth.Count < 3)
        { Debug.LogWarning("[refinement] Málo zubů pro registraci — přenos přeskočen."); return res; }

        // Počáteční párování podle FDI štítku
        Vector3[] src = newTeeth.Select(t => t.boundModelGO.transform.localPosition).ToArray();   // nový sken
        // dst holds snapshot positions at refStep; src holds the new teeth's current local
        // positions.
        Vector3[] dst = pj.teeth.Select(t => t.poseN.pos).ToArray();                              // snapshot, ref krok
        // match[i] is the index into pj.teeth paired with new tooth i, or -1 if it has no pair.
        int[] match = new int[newTeeth.Count];
        for (int i = 0; i < newTeeth.Count; i++)
        {
            match[i] = -1;
            var f = newTeeth[i].medicalIndex;
            if (string.IsNullOrEmpty(f)) continue;
            // The first snapshot tooth carrying the same label wins; later duplicates are ignored.
            for (int k = 0; k < pj.teeth.Count; k++) if (pj.teeth[k].fdi == f) { match[i] = k; break; }
        }
        // ICP: párování podle štítku jen inicializuje iteraci, dál se páruje geometricky.
        Quaternion R = Quaternion.identity; Vector3 T = Vector3.zero;
        // Each of the three rounds fits on the current pairs, re-pairs greedily under that fit,
        // then drops outliers.
        for (int iter = 0; iter < 3; iter++)
        {
            var fitSrc = new List<Vector3>(); var fitDst = new List<Vector3>();
            for (int i = 0; i < newTeeth.Count; i++) if (match[i] >= 0) { fitSrc.Add(src[i]); fitDst.Add(dst[match[i]]); }
            // With fewer than 3 pairs the loop stops, and R and T keep the last fit, or identity
            // if there was none.
            if (fitSrc.Count < 3) break;
            HornFit(fitSrc, fitDst, out R, out T);
            // greedy párování nejbližších dvojic po transformaci
            var cand = new List<(float d, int i, int k)>();
            // Every new×old combination becomes a candidate, e.g. 14×14 = 196 distances.
            for (int i = 0; i < newTeeth.Count; i++) { var s = R * src[i] + T; for (int k = 0; k < pj.teeth.Count; k++) cand.Add(((s - dst[k]).magnitude, i, k)); }
            cand.Sort((a, b) => a.d.CompareTo(b.d));
            var used1 = new bool[newTeeth.Count]; var used2 = new bool[pj.teeth.Count];
            for (int a = 0; a < match.Length; a++) match[a] = -1;
            // Greedy matching takes the shortest distance first and uses each tooth on either side
            // at most once; a pair is kept only if both teeth are still free.
            foreach (var (d, i, k) in cand)
            {
                if (used1[i] || used2[k]) continue;
                // Pairs farther apart than 8 (millimetres, per the RMS log) stay unmatched.
                const int PAIR_MAX_MM = 8;
                if (d > PAIR_MAX_MM) continue; // úplně mimo
                used1[i] = true; used2[k] = true; match[i] = k;
            }
            // outlier guard: páry s residuálem > max(1.5, 2.5× medián) z 6+ párů
            // jdou z fitu ven; HornFit proběhne znovu v další iteraci.
            var resid = new List<(int i, float d)>();
            for (int i = 0; i < newTeeth.Count; i++) if (match[i] >= 0) resid.Add((i, (R * src[i] + T - dst[match[i]]).magnitude));
            if (resid.Count >= 6)
            {
                var sorted = resid.Select(r => r.d).OrderBy(d => d).ToList();
                // For an even count this is the upper median, e.g. 6 residuals give sorted[3].
                float med = sorted[sorted.Count / 2];
                // Example: a median of 0.4 gives 2.5×0.4 = 1.0, so the threshold is the floor of
                // 1.5; a median of 1.0 gives 2.5.
                float thr = Mathf.Max(1.5f, med * 2.5f);
                // Outliers dropped in the last round are not refit inside the loop; the final fit
                // below covers them.
                foreach (var r in resid) if (r.d > thr) match[r.i] = -1;
            }
        }
        var sparseSrc = new List<Vector3>(); var sparseDst = new List<Vector3>();
        for (int i = 0; i < newTeeth.Count; i++) if (match[i] >= 0) { sparseSrc.Add(src[i]); sparseDst.Add(dst[match[i]]); }
        // Final fit on the surviving pairs. With fewer than 3, R and T stay as the loop left them.
        if (sparseSrc.Count >= 3) HornFit(sparseSrc, sparseDst, out R, out T);
        // RMS a kontrola štítků
        float se = 0; int cnt = 0;
        for (int i = 0; i < newTeeth.Count; i++)
        {
            if (match[i] < 0) { res.unmatchedNew++; continue; }
            float e = (R * src[i] + T - dst[match[i]]).magnitude; se += e * e; cnt++;
            res.pairs++;
            // konzistence labelu (přenesené movementy míří na matchovaný slot — starý)
            string newLabel = pj.teeth[match[i]].fdi;
            if (!string.IsNullOrEmpty(newTeeth[i].medicalIndex) && newTeeth[i].medicalIndex != newLabel)
            { res.labelMismatches++; Debug.LogWarning($"[refinement] Štítek nesedí: nový zub {newTeeth[i].medicalIndex} spárován geometricky se starým {newLabel} — beru geometrii."); }
        }
        // Root mean square of the paired residuals under the final R and T; 0 when no pairs
        // remain.
        res.rmsMm = cnt > 0 ? Mathf.Sqrt(se / cnt) : 0;
        Debug.Log($"[refinement] Registrace: {res.pairs} párů, RMS {res.rmsMm:F2} mm, " +
                  $"štítky nesedí u {res.labelMismatches}, nespárováno nových {res.unmatchedNew}.");

        // Zapéct transform do čelisti (mesh i zuby).
        ApplyRigidToJaw(newJc, R, T);

        // Forward tok od refine (poses[ks] = pozice zubu v keystepu ks).
        int K = pj.keysteps.Count;
        // Each usable tooth gets exactly K movements appended after any it already has, one per
        // snapshot keystep.
        for (int s = 0; s < newTeeth.Count; s++)
        {
            var tm = newTeeth[s];
            Vector3 startP = tm.boundModelGO.transform.localPosition;
            Quaternion startQ = tm.boundModelGO.transform.localRotation;
            Vector3 prevP = startP;
            Quaternion prevQ = startQ;
            for (int k = 0; k < K; k++)
            {
                Vector3 toP; Quaternion toQ;
                if (match[s] >= 0)
                {
                    var pd = pj.teeth[match[s]];
                    Vector3 oldNP = pd.poseN.pos; Quaternion oldNR = pd.poseN.rot;
                    Vector3 oldKP = pd.posesK[k].pos; Quaternion oldKR = pd.posesK[k].rot;
                    // q is the old plan's rotation from the refStep pose to keystep k. The new
                    // tooth's offset from the old ref position is rotated by q and added to the
                    // old keystep position. Example: if startP equals oldNP and startQ equals
                    // oldNR, then toP = oldKP and toQ = oldKR. Every target is measured from the
                    // start pose; prev supplies only the from side.
                    Quaternion q = oldKR * Quaternion.Inverse(oldNR);
                    toQ = q * startQ;
                    toP = q * (startP - oldNP) + oldKP;
                }
                else { toP = prevP; toQ = prevQ; }
                tm.movements.Add(new ToothTimelineMovement(prevP, toP, prevQ, toQ));
                prevP = toP; prevQ = toQ;
            }
        }
        // Marks the jaw as refined from refStep, moves manufacture to start at refStep + 1 while
        // keeping the previous value, and drops cached data that depended on the old positions.
        newJc.refinementStartStep = pj.refStep;
        newJc.refinementHasNewModel = true;
        newJc.refinementFrozenCounts = new List<int> { pj.refStep };
        newJc.preRefinementManufactureFrom = newJc.manufactureFromStep;
        newJc.markManufactureFrom(pj.refStep + 1);
        newJc.invalidateSkinWeights();
        newJc.invalidateBasePlaneLock();
        newJc.invalidateSocketRelax();

        return res;
    }

    // ---------- Hrubé předzarovnání nového skenu na starý ----------
    // Nový sken se zarovná PCA + 4-hypotézovým ICP proti starému skenu;
    // nejlepší hypotéza (nejmenší RMS) se zapeče do čelisti.
    public static void RoughAlignToOldJaw(JawComposite newJc, DMesh3 oldMesh)
    {
        // Does nothing if the new jaw's mesh is missing, or the old mesh is null or has no
        // triangles.
        if (newJc?.mh?.dMesh == null || oldMesh == null || oldMesh.TriangleCount == 0) return;
        DMesh3 mesh = newJc.mh.dMesh;
        // AABB tree over the old mesh, used for the nearest-triangle queries in ICP.
        var tree = new DMeshAABBTree3(oldMesh, false);
        tree.Build(DMeshAABBTree3.BuildStrategy.TopDownMidpoint, DMeshAABBTree3.ClusterPolicy.Default);

        var samples = new List<Vector3d>();
        // Keeps every stride-th vertex, roughly 800 or more samples, e.g. 10000 vertices give
        // stride 12 and 834 samples; meshes under 800 vertices use all of them.
        int stride = Math.Max(1, mesh.VertexCount / 800);
        int n = 0;
        foreach (int vid in mesh.VertexIndices())
            if (n++ % stride == 0) samples.Add(mesh.GetVertex(vid));

        Vector3d cNew = CentroidOf(mesh);
        Vector3d cOld = CentroidOf(oldMesh);
        Vector3d[] axNew = PcaAxes(mesh, cNew);
        Vector3d[] axOld = PcaAxes(oldMesh, cOld);
        Quaternion bestR = Quaternion.identity;
        Vector3 bestT = Vector3.zero;
        double bestRms = double.MaxValue;
        // PCA axes have arbitrary sign, so four hypotheses flip the first two new axes. The third
        // axis is their cross product, which keeps the basis right-handed, while the old basis
        // stays fixed.
        for (int hyp = 0; hyp < 4; hyp++)
        {
            double s0 = (hyp & 1) == 0 ? 1 : -1;
            double s1 = (hyp & 2) == 0 ? 1 : -1;
            Vector3d a0 = axNew[0] * s0;
            Vector3d a1 = axNew[1] * s1;
            Vector3d a2 = a0.Cross(a1);
            Quaternion r0 = BasisRotation(a0, a1, a2, axOld[0], axOld[1], axOld[0].Cross(axOld[1]));
            // The initial translation carries the new centroid onto the old centroid under r0.
            Vector3 t0 = (Vector3)cOld - r0 * (Vector3)cNew;
            Quaternion r = r0;
            Vector3 t = t0;
            double rms = double.MaxValue;
            // Each round pairs the moved samples with their closest points on the old surface,
            // then refits from the unmoved samples, so r and t stay absolute rather than
            // incremental.
            for (int it = 0; it < 8; it++)
            {
                var fitSrc = new List<Vector3>(); var fitDst = new List<Vector3>();
                double se = 0; int cnt = 0;
                foreach (Vector3d v in samples)
                {
                    Vector3 pv = new Vector3((float)v.x, (float)v.y, (float)v.z);
                    Vector3 moved = r * pv + t;
                    Vector3d md = new Vector3d(moved.x, moved.y, moved.z);
                    int tid = tree.FindNearestTriangle(md, double.MaxValue);
                    if (tid == DMesh3.InvalidID) continue;
                    Vector3d closest = MeshQueries.TriangleDistance(oldMesh, tid, md).TriangleClosest;
                    fitSrc.Add(pv);
                    fitDst.Add(new Vector3((float)closest.x, (float)closest.y, (float)closest.z));
                    double dist = md.Distance(closest);
                    se += dist * dist;
                    cnt++;
                }
                // Fewer than 10 correspondences ends the hypothesis; rms stays at the last
                // completed round, or MaxValue.
                if (cnt < 10) break;
                // rms is measured before this round's refit, so it describes the previous
                // transform.
                rms = Math.Sqrt(se / cnt);
                HornFit(fitSrc, fitDst, out r, out t);
            }
            Debug.Log($"[refinement] ICP hypotéza {hyp}: RMS {rms:F2} mm");
            // Ties keep the earlier hypothesis; if no hypothesis produced an RMS, identity is
            // baked.
            if (rms < bestRms) { bestRms = rms; bestR = r; bestT = t; }
        }
        Debug.Log($"[refinement] Hrubé zarovnání skenu: RMS {bestRms:F2} mm — zapékám.");
        ApplyRigidToJaw(newJc, bestR, bestT);
    }

    private static Vector3d CentroidOf(DMesh3 m)
    {
        Vector3d sum = Vector3d.Zero;
        int count = 0;
        foreach (int vid in m.VertexIndices()) { sum += m.GetVertex(vid); count++; }
        // An empty mesh yields the zero vector.
        if (count <= 0) return Vector3d.Zero;
        return sum / count;
    }

    /// <summary>Dvě hlavní osy (PCA) vrcholů meshe: power iterace + deflace.</summary>
    private static Vector3d[] PcaAxes(DMesh3 m, Vector3d centroid)
    {
        // Unnormalized scatter matrix; the scale does not change its eigenvectors. Only the upper
        // triangle is accumulated, then mirrored.
        var cov = new double[3, 3];
        foreach (int vid in m.VertexIndices())
        {
            Vector3d d = m.GetVertex(vid) - centroid;
            cov[0, 0] += d.x * d.x; cov[0, 1] += d.x * d.y; cov[0, 2] += d.x * d.z;
            cov[1, 1] += d.y * d.y; cov[1, 2] += d.y * d.z;
            cov[2, 2] += d.z * d.z;
        }
        cov[1, 0] = cov[0, 1]; cov[2, 0] = cov[0, 2]; cov[2, 1] = cov[1, 2];
        // The starting vector is off-axis, so it is unlikely to be orthogonal to the dominant
        // eigenvector.
        Vector3d ax0 = PowerIter3(cov, new Vector3d(1, 0.1, 0.1));
        var deflated = (double[,])cov.Clone();
        // The Rayleigh quotient of the unit vector ax0 gives its eigenvalue; subtracting
        // lambda·ax0·ax0ᵀ removes that axis, so the next power iteration finds the second axis.
        double lambda = Rayleigh(cov, ax0);
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                deflated[i, j] -= lambda * ax0[i] * ax0[j];
        Vector3d ax1 = PowerIter3(deflated, new Vector3d(0.1, 1, 0.1));
        // Gram-Schmidt against ax0 removes any residual component that iteration left behind.
        ax1 = (ax1 - ax0 * ax1.Dot(ax0)).Normalized;
        return new[] { ax0, ax1 };
    }

    /// <summary>
    /// Runs 40 iterations, stopping early if the product vanishes; for a zero matrix the normalized
    /// start vector is returned.
    /// </summary>
    private static Vector3d PowerIter3(double[,] M, Vector3d v0)
    {
        Vector3d v = v0.Normalized;
        for (int it = 0; it < 40; it++)
        {
            var mv = new Vector3d(M[0, 0] * v.x + M[0, 1] * v.y + M[0, 2] * v.z,
                                  M[1, 0] * v.x + M[1, 1] * v.y + M[1, 2] * v.z,
                                  M[2, 0] * v.x + M[2, 1] * v.y + M[2, 2] * v.z);
            if (mv.Length < 1e-12) break;
            v = mv.Normalized;
        }
        return v;
    }

    /// <summary>
    /// Computes vᵀMv, which equals the eigenvalue when v is a unit eigenvector.
    /// </summary>
    private static double Rayleigh(double[,] M, Vector3d v)
    {
        var mv = new Vector3d(M[0, 0] * v.x + M[0, 1] * v.y + M[0, 2] * v.z,
                              M[1, 0] * v.x + M[1, 1] * v.y + M[1, 2] * v.z,
                              M[2, 0] * v.x + M[2, 1] * v.y + M[2, 2] * v.z);
        return mv.Dot(v);
    }

    private static Quaternion BasisRotation(Vector3d f0, Vector3d f1, Vector3d f2, Vector3d t0, Vector3d t1, Vector3d t2)
    {
        Matrix4x4 from = Matrix4x4.identity;
        from.SetColumn(0, new Vector4((float)f0.x, (float)f0.y, (float)f0.z, 0f));
        from.SetColumn(1, new Vector4((float)f1.x, (float)f1.y, (float)f1.z, 0f));
        from.SetColumn(2, new Vector4((float)f2.x, (float)f2.y, (float)f2.z, 0f));
        Matrix4x4 to = Matrix4x4.identity;
        to.SetColumn(0, new Vector4((float)t0.x, (float)t0.y, (float)t0.z, 0f));
        to.SetColumn(1, new Vector4((float)t1.x, (float)t1.y, (float)t1.z, 0f));
        to.SetColumn(2, new Vector4((float)t2.x, (float)t2.y, (float)t2.z, 0f));
        // The columns hold the basis vectors, so for orthonormal bases the transpose inverts from,
        // and the product maps each f_i onto t_i.
        return (to * from.transpose).rotation;
    }

    /// <summary>Zapeče rigidní transform do meshe čelisti i do zubů (pozice, pohyby, osy, obrysy).</summary>
    public static void ApplyRigidToJaw(JawComposite jc, Quaternion R, Vector3 T)
    {
        // Converts to g3 types for the mesh transforms.
        var rot = new Quaternionf(R.x, R.y, R.z, R.w);
        var shift = new Vector3d(T.x, T.y, T.z);
        if (jc.mh != null && jc.mh.dMesh != null)
        {
            // Rotation is applied before translation, the same order as R * p + T for the teeth
            // below.
            MeshTransforms.Rotate(jc.mh.dMesh, rot);
            MeshTransforms.Translate(jc.mh.dMesh, shift);
            jc.mh.rebuildFoundationObjectsFromDmesh(false);
        }
        foreach (var tm in jc.teethModels)
        {
            if (tm == null || tm.boundModelGO == null) continue;
            Transform tr = tm.boundModelGO.transform;
            // Every stored position of a tooth (pose, movement ends, centroid, loaded pose,
            // outline) gets R * p + T, so they all stay in one frame.
            tr.localPosition = R * tr.localPosition + T;
            tr.localRotation = R * tr.localRotation;
            for (int i = 0; i < tm.movements.Count; i++)
            {
                ToothTimelineMovement mv = tm.movements[i];
                mv.fromPos = R * mv.fromPos + T;
                mv.fromRot = R * mv.fromRot;
                mv.toPos = R * mv.toPos + T;
                mv.toRot = R * mv.toRot;
            }
            Vector3 c = R * new Vector3((float)tm.centroid.x, (float)tm.centroid.y, (float)tm.centroid.z) + T;
            tm.centroid = new Vector3d(c.x, c.y, c.z);
            // longAxis is a direction, so it is rotated only.
            tm.longAxis = R * tm.longAxis;
            tm.longAxisRotation = R * tm.longAxisRotation;
            tm.loadedPos = R * tm.loadedPos + T;
            tm.loadedRot = R * tm.loadedRot;
            if (tm.outlinePositions != null)
            {
                for (int i = 0; i < tm.outlinePositions.Count; i++)
                {
                    Vector3d op = tm.outlinePositions[i];
                    Vector3 p = R * new Vector3((float)op.x, (float)op.y, (float)op.z) + T;
                    tm.outlinePositions[i] = new Vector3d(p.x, p.y, p.z);
                }
            }
        }
        Debug.Log($"[refinement] Transform zapečen do čelisti {jc.jawIndex}: t={T}, R={R.eulerAngles}.");
    }

    /// <summary>Hornova metoda (kvaterniony): rigidní fit src → dst, dominantní vlastní vektor power iterací.</summary>
    private static void HornFit(List<Vector3> src, List<Vector3> dst, out Quaternion R, out Vector3 T)
    {
        int n = src.Count;
        Vector3 cs = Vector3.zero, cd = Vector3.zero;
        for (int i = 0; i < n; i++) { cs += src[i]; cd += dst[i]; }
        // Callers pass at least 3 pairs.
        cs /= n; cd /= n;
        // Cross-covariance of the centred point sets.
        var S = new double[3, 3];
        for (int i = 0; i < n; i++)
        {
            Vector3 a = src[i] - cs, b = dst[i] - cd;
            S[0, 0] += a.x * b.x; S[0, 1] += a.x * b.y; S[0, 2] += a.x * b.z;
            S[1, 0] += a.y * b.x; S[1, 1] += a.y * b.y; S[1, 2] += a.y * b.z;
            S[2, 0] += a.z * b.x; S[2, 1] += a.z * b.y; S[2, 2] += a.z * b.z;
        }
        double tr = S[0, 0] + S[1, 1] + S[2, 2];
        // Horn's symmetric 4×4 matrix: the unit quaternion that maximizes qᵀNq is the optimal
        // rotation, i.e. the eigenvector of N's largest eigenvalue.
        var N = new double[,]
        {
            { tr, S[1, 2] - S[2, 1], S[2, 0] - S[0, 2], S[0, 1] - S[1, 0] },
            { S[1, 2] - S[2, 1], S[0, 0] - S[1, 1] - S[2, 2], S[0, 1] + S[1, 0], S[2, 0] + S[0, 2] },
            { S[2, 0] - S[0, 2], S[0, 1] + S[1, 0], S[1, 1] - S[0, 0] - S[2, 2], S[1, 2] + S[2, 1] },
            { S[0, 1] - S[1, 0], S[2, 0] + S[0, 2], S[1, 2] + S[2, 1], S[2, 2] - S[0, 0] - S[1, 1] }
        };
        // By Gershgorin every eigenvalue's magnitude is at most 4×MaxAbs. The shift makes all
        // eigenvalues non-negative, so power iteration converges to the largest algebraic
        // eigenvalue instead of a large negative one.
        double shift = 4 * MaxAbs(N);
        // All components are non-zero, so the start is unlikely to be orthogonal to the wanted
        // eigenvector.
        var q = new double[] { 1, 0.1, 0.1, 0.1 };
        for (int it = 0; it < 60; it++)
        {
            var nq = new double[4];
            for (int r = 0; r < 4; r++)
            {
                nq[r] = shift * q[r];
                for (int c = 0; c < 4; c++) nq[r] += N[r, c] * q[c];
            }
            double len = Math.Sqrt(nq[0] * nq[0] + nq[1] * nq[1] + nq[2] * nq[2] + nq[3] * nq[3]);
            if (len < 1e-12) break;
            for (int r = 0; r < 4; r++) q[r] = nq[r] / len;
        }
        // q is ordered (w, x, y, z), while Unity's constructor takes (x, y, z, w).
        R = new Quaternion((float)q[1], (float)q[2], (float)q[3], (float)q[0]);
        R.Normalize();
        // T carries the source centroid onto the target centroid after rotation.
        T = cd - R * cs;
    }

    /// <summary>
    /// Assumes a 4×4 matrix.
    /// </summary>
    private static double MaxAbs(double[,] m)
    {
        double max = 0;
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                max = Math.Max(max, Math.Abs(m[r, c]));
        return max;
    }
}
