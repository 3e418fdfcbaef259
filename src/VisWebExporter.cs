/*
 * Builds a gzip-compressed binary replay of a treatment timeline. It first chooses the steps to
 * export, then copies rest-pose geometry from every tooth, attachment, pontic and gum. Next it
 * moves the TimelineController to each step in turn, reading live transforms and gum vertices and
 * asking the CollisionDetector for that step's collisions. Every per-step list is filled in the
 * same order as the steps list, and the serializer indexes all of them by that shared position.
 * After Export returns, the timeline is left at the last exported step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// VisWeb binary interactive stage export (format VWB1) + baked collision matrix.
///
/// One mesh upload per object; thereafter only per-object positions+rotations per step.
/// Collision detection runs here once per exported step, and the result is written
/// gzip-compressed.
/// </summary>
public static class VisWebExporter
{
    /// <summary>
    /// This is a struct, so copies taken from the teeth list share its stepPos and stepRot lists
    /// but not its scalar fields.
    /// </summary>
    private struct ToothEntry
    {
        public int jawIndex;
        public int toothIndex;
        public string fdi;
        public float[] positions;                 // local-space x,y,z
        public int[] indices;
        public List<Vector3> stepPos;
        public List<Quaternion> stepRot;
        // Step at which the tooth is removed; -1 when tooth removal is off.
        public int removedAtStep;
    }

    private class GumEntry
    {
        public int jawIndex;
        public int[] indices;
        public List<float[]> stepVerts = new List<float[]>();   // world-space per step
    }

    private class AttachEntry
    {
        public int parentJaw;
        public int parentTooth;
        public float[] positions;
        public int[] indices;
        public Transform tf;
        public List<Vector3> stepPos = new List<Vector3>();
        public List<Quaternion> stepRot = new List<Quaternion>();
    }

    private class PonticEntry
    {
        public int jawIndex;
        public string fdi;
        public float[] positions;
        public int[] indices;
        public Transform tf;
        public List<Vector3> stepPos = new List<Vector3>();
        public List<Quaternion> stepRot = new List<Quaternion>();
        // Local X scale per step.
        public List<float> stepScaleX = new List<float>();
    }

    // -----------------------------------------------------------------------

    public static string Export(TimelineController tc, JawModelInitializer jmi, CollisionDetector collisionDetector,
                                string patientName, string outputPath)
    {
        // ---- key steps = union of upper and lower keystep sets (deduped, sorted) ----
        SortedSet<int> keySet = new SortedSet<int>();
        // Step 0 is always included, so the initial state is exported even when neither jaw lists
        // it as a keystep.
        keySet.Add(0);
        foreach (int s in tc.getUpperKeysteps()) keySet.Add(s);
        foreach (int s in tc.getLowerKeysteps()) keySet.Add(s);
        // Optionally export every physical step; gums are then recorded at key steps only.
        bool allSteps = TeldezoFeatureFlags.VisWebAllSteps;
        // If both jaw step counts are zero, the key-step path is taken even with the flag set, and
        // allSteps is cleared so the header flag and gum layout agree.
        int maxJawSteps = Mathf.Max(tc.actualUpperJawSteps, tc.actualLowerJawSteps);
        List<int> steps;
        // For example, with maxJawSteps 5 and key steps {0,2}, steps becomes 0..5 and keySet
        // becomes {0,2,5}, so gums are recorded only at 0, 2 and 5.
        if (allSteps && maxJawSteps > 0)
        {
            keySet.Add(maxJawSteps);  // final step exportable even when past the last keystep
            steps = new List<int>(maxJawSteps + 1);
            for (int s = 0; s <= maxJawSteps; s++) steps.Add(s);
        }
        else
        {
            allSteps = false;
            steps = new List<int>(keySet);
        }
        // Steps at which gum frames are recorded.
        List<int> stateSteps = allSteps ? new List<int>(keySet) : steps;
        HashSet<int> stateSet = new HashSet<int>(stateSteps);
        // The sorted list's last element is the step the serializer marks as phase 2 (final).
        int finalStep = steps[steps.Count - 1];

        // ---- geometry: rest-pose local-space meshes ----
        List<ToothEntry> teeth = new List<ToothEntry>();
        // Teeth are appended jaw by jaw in teethModels order; the step walk relies on that same
        // order through toothCounter.
        for (int jaw = 0; jaw < jmi.jawComposites.Count; jaw++)
        {
            JawComposite jc = jmi.jawComposites[jaw];
            for (int ti = 0; ti < jc.teethModels.Count; ti++)
            {
                ToothModel tm = jc.teethModels[ti];
                // full geometry including roots when available
                g3.DMesh3 src = tm.dMesh != null ? tm.dMesh : tm.toothDMeshWithoutRoot;
                var gm = ExtractMesh(src);
                teeth.Add(new ToothEntry {
                    jawIndex = jaw, toothIndex = tm.toothIndex,
                    fdi = tm.medicalIndex ?? "",
                    positions = gm.pos, indices = gm.idx,
                    stepPos = new List<Vector3>(), stepRot = new List<Quaternion>(),
                    removedAtStep = TeldezoFeatureFlags.ToothRemoval ? tm.removedAtStep : -1
                });
            }
        }

        List<AttachEntry> attach = new List<AttachEntry>();
        for (int jaw = 0; jaw < jmi.jawComposites.Count; jaw++)
        {
            JawComposite jc = jmi.jawComposites[jaw];
            for (int ti = 0; ti < jc.teethModels.Count; ti++)
            {
                ToothModel tm = jc.teethModels[ti];
                if (tm.attachements == null) continue;
                foreach (ToothAttachment a in tm.attachements)
                {
                    if (a == null || a.boundGO == null) continue;
                    MeshFilter mf = a.boundGO.GetComponent<MeshFilter>();
                    // The shared mesh is preferred and the per-instance mesh is used only when no
                    // shared mesh is set.
                    Mesh m = mf != null ? (mf.sharedMesh != null ? mf.sharedMesh : mf.mesh) : null;
                    if (m == null) continue;
                    Vector3[] verts = m.vertices;
                    float[] p = new float[verts.Length * 3];
                    // Vertices are flattened to x,y,z triples in local space; the per-step
                    // transforms place them in the world.
                    for (int i = 0; i < verts.Length; i++) { p[i * 3] = verts[i].x; p[i * 3 + 1] = verts[i].y; p[i * 3 + 2] = verts[i].z; }
                    attach.Add(new AttachEntry {
                        parentJaw = jaw, parentTooth = tm.toothIndex,
                        positions = p, indices = m.triangles,
                        tf = a.boundGO.transform,
                        stepPos = new List<Vector3>(), stepRot = new List<Quaternion>()
                    });
                }
            }
        }

        // ---- pontics (feature flag) ----
        List<PonticEntry> pontics = new List<PonticEntry>();
        // The if statement has no braces, so it governs the whole jaw loop below.
        if (TeldezoFeatureFlags.Pontics)
        for (int jaw = 0; jaw < jmi.jawComposites.Count; jaw++)
        {
            JawComposite jc = jmi.jawComposites[jaw];
            if (jc == null || !jc.hasPontics) continue;
            foreach (PonticSet.Instance inst in jc.ponticSet.instances)
            {
                if (inst.go == null) continue;
                MeshFilter mf = inst.go.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var gm = ExtractUnityMesh(mf.sharedMesh);
                pontics.Add(new PonticEntry {
                    jawIndex = jaw,
                    fdi = inst.fdi.ToString(),
                    positions = gm.pos, indices = gm.idx,
                    tf = inst.go.transform,
                    stepPos = new List<Vector3>(), stepRot = new List<Quaternion>()
                });
            }
        }

        // ---- gums: one entry per jaw, filled during the walk ----
        List<GumEntry> gums = new List<GumEntry>();
        // Each jaw gets one gum entry; its indices stay null until a frame with a mesh is
        // captured.
        for (int jaw = 0; jaw < jmi.jawComposites.Count; jaw++)
            gums.Add(new GumEntry { jawIndex = jaw, indices = null, stepVerts = new List<float[]>() });

        // ---- walk every step: record transforms, bake collisions ----
        List<List<CollisionDetector.BakedToothCollision>> collisionsPerStep =
            new List<List<CollisionDetector.BakedToothCollision>>();

        foreach (int step in steps)
        {
            // The timeline is moved first, so the transforms, gum mesh and collisions read below
            // all reflect this step.
            tc.setTimelineStep(step, resetCollisions: true);

            // This counter indexes teeth in the same jaw-then-tooth order used when the list was
            // built.
            int toothCounter = 0;
            for (int jaw = 0; jaw < jmi.jawComposites.Count; jaw++)
            {
                JawComposite jc = jmi.jawComposites[jaw];
                for (int ti = 0; ti < jc.teethModels.Count; ti++)
                {
                    Transform tr = jc.teethModels[ti].boundModelGO.transform;
                    // te is a copy of the struct, but its lists are references, so Add reaches the
                    // entry stored in teeth.
                    ToothEntry te = teeth[toothCounter];
                    te.stepPos.Add(tr.position);
                    te.stepRot.Add(tr.rotation);
                    toothCounter++;
                }

                // gums: world-space verts, recorded at state steps only
                GumEntry ge = gums[jaw];
                if (stateSet.Contains(step))
                {
                    MeshFilter gfMf = jc.GetComponent<MeshFilter>();
                    if (gfMf != null && gfMf.sharedMesh != null)
                    {
                        Mesh gm = gfMf.mesh;  // instantiated copy reflects live (animated) interpolator verts
                        Matrix4x4 l2w = jc.transform.localToWorldMatrix;
                        Vector3[] lv = gm.vertices;
                        float[] wv = new float[lv.Length * 3];
                        for (int i = 0; i < lv.Length; i++)
                        {
                            // MultiplyPoint3x4 applies the full affine transform (position,
                            // rotation, scale), producing world-space vertices.
                            Vector3 w = l2w.MultiplyPoint3x4(lv[i]);
                            wv[i * 3] = w.x; wv[i * 3 + 1] = w.y; wv[i * 3 + 2] = w.z;
                        }
                        ge.stepVerts.Add(wv);
                        // Topology is taken from the first captured frame only; later frames with
                        // a different vertex count are replaced by zeros during serialization.
                        if (ge.indices == null) ge.indices = gm.triangles;
                    }
                    else ge.stepVerts.Add(new float[0]);
                }
            }

            foreach (AttachEntry ae in attach)
            {
                ae.stepPos.Add(ae.tf.position);
                ae.stepRot.Add(ae.tf.rotation);
            }
            foreach (PonticEntry pe in pontics)
            {
                // A pontic whose transform is gone records an identity pose and unit scale, so its
                // lists stay step-aligned.
                pe.stepPos.Add(pe.tf != null ? pe.tf.position : Vector3.zero);
                pe.stepRot.Add(pe.tf != null ? pe.tf.rotation : Quaternion.identity);
                pe.stepScaleX.Add(pe.tf != null ? pe.tf.localScale.x : 1f);
            }

            // Exactly one collision list is added per step, so collisionsPerStep[s] matches
            // steps[s].
            collisionsPerStep.Add(collisionDetector.computeCollisionsForBake());
        }

        // ---- serialize ----
        byte[] blob;
        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter bw = new BinaryWriter(ms, new UTF8Encoding(false)))
        {
            // Four magic bytes are followed by a 32-bit version; BinaryWriter writes multi-byte
            // values little-endian.
            bw.Write((byte)'V'); bw.Write((byte)'W'); bw.Write((byte)'B'); bw.Write((byte)'1');
            bw.Write(4u);  // version
            // This flag byte tells the reader whether a separate state-step table comes before the
            // gum frames.
            bw.Write((byte)(allSteps ? 1 : 0));
            WriteStr(bw, patientName ?? "");
            // The step count is 16 bits; each entry then holds a 32-bit step number, a phase byte
            // and a label.
            bw.Write((ushort)steps.Count);
            for (int s = 0; s < steps.Count; s++)
            {
                bw.Write(steps[s]);
                // Step 0 is checked first, so a single-step export of step 0 is phase 0. For steps
                // {0,3,7} the phases are 0, 1 and 2.
                byte phaseType = steps[s] == 0 ? (byte)0 : (steps[s] == finalStep ? (byte)2 : (byte)1);
                bw.Write(phaseType);
                // All-steps labels use the step value; key-step labels number intermediates by
                // list position. For example, key steps {0,4,9} label step 4 as "Mezicíl 1".
                string label = allSteps
                    ? (phaseType == 2 ? "Final" : (phaseType == 0 ? "Initial" : "Step " + steps[s]))
                    : (phaseType == 2 ? "Finále" : (phaseType == 0 ? "Před léčbou" : "Mezicíl " + s));
                WriteStr(bw, label);
            }

            bw.Write((ushort)teeth.Count);
            foreach (ToothEntry te in teeth)
            {
                bw.Write((byte)te.jawIndex);
                bw.Write((short)te.toothIndex);
                WriteStr(bw, te.fdi);
                // Holds -1 when tooth removal is off, as set during geometry capture.
                bw.Write(te.removedAtStep);
                // Counts are written as vertices and triangles, not floats and indices; indices
                // are written as uint.
                int tv = te.positions.Length / 3;
                bw.Write((uint)tv);
                for (int i = 0; i < te.positions.Length; i++) bw.Write(te.positions[i]);
                int ti = te.indices.Length / 3;
                bw.Write((uint)ti);
                for (int i = 0; i < te.indices.Length; i++) bw.Write((uint)te.indices[i]);
                // Each step adds 7 floats (position x,y,z then quaternion x,y,z,w), 28 bytes per
                // tooth per step.
                for (int s = 0; s < steps.Count; s++)
                {
                    Vector3 p = te.stepPos[s];
                    Quaternion q = te.stepRot[s];
                    bw.Write(p.x); bw.Write(p.y); bw.Write(p.z);
                    bw.Write(q.x); bw.Write(q.y); bw.Write(q.z); bw.Write(q.w);
                }
            }

            // The collision blocks carry no outer count, because the reader already knows the step
            // count; each block is a 16-bit count followed by pair records.
            for (int s = 0; s < steps.Count; s++)
            {
                var cols = collisionsPerStep[s];
                bw.Write((ushort)cols.Count);
                foreach (var c in cols)
                {
                    bw.Write((byte)c.aJaw);
                    bw.Write((short)c.aTooth);
                    bw.Write((byte)c.bJaw);
                    bw.Write((short)c.bTooth);
                    bw.Write((byte)c.type);
                    bw.Write(c.sizeMm);
                }
            }

            // Jaws with no captured topology or no frames are dropped, so each gum record carries
            // its own jaw index.
            List<GumEntry> activeGums = gums.FindAll(g => g.indices != null && g.indices.Length > 0 && g.stepVerts.Count > 0);
            bw.Write((byte)activeGums.Count);
            // The state-step table is written only in all-steps mode; in key-step mode the gum
            // frames line up one-to-one with steps.
            if (allSteps)
            {
                bw.Write((ushort)stateSteps.Count);
                for (int s = 0; s < stateSteps.Count; s++) bw.Write(stateSteps[s]);
            }
            foreach (GumEntry ge in activeGums)
            {
                // The vertex count comes from the first frame. If that frame was the empty
                // placeholder, gv is 0 and every frame writes nothing.
                int gv = ge.stepVerts[0].Length / 3;
                bw.Write((byte)ge.jawIndex);
                bw.Write((uint)gv);
                int gi = ge.indices.Length / 3;
                bw.Write((uint)gi);
                for (int i = 0; i < ge.indices.Length; i++) bw.Write((uint)ge.indices[i]);
                int gumFrames = allSteps ? stateSteps.Count : steps.Count;
                for (int s = 0; s < gumFrames; s++)
                {
                    float[] wv = s < ge.stepVerts.Count ? ge.stepVerts[s] : null;
                    // missing or mismatched frame: written as zeros
                    if (wv == null || wv.Length != gv * 3) wv = new float[gv * 3];
                    for (int i = 0; i < wv.Length; i++) bw.Write(wv[i]);
                }
            }

            // Attachments are tied to their tooth by jaw and toothIndex, and share the tooth
            // layout of 7 floats per step.
            bw.Write((ushort)attach.Count);
            foreach (AttachEntry ae in attach)
            {
                bw.Write((byte)ae.parentJaw);
                bw.Write((short)ae.parentTooth);
                int av = ae.positions.Length / 3;
                bw.Write((uint)av);
                for (int i = 0; i < ae.positions.Length; i++) bw.Write(ae.positions[i]);
                int ai = ae.indices.Length / 3;
                bw.Write((uint)ai);
                for (int i = 0; i < ae.indices.Length; i++) bw.Write((uint)ae.indices[i]);
                for (int s = 0; s < steps.Count; s++)
                {
                    Vector3 p = ae.stepPos[s];
                    Quaternion q = ae.stepRot[s];
                    bw.Write(p.x); bw.Write(p.y); bw.Write(p.z);
                    bw.Write(q.x); bw.Write(q.y); bw.Write(q.z); bw.Write(q.w);
                }
            }

            // Pontics carry an FDI string and an eighth float per step for local X scale.
            bw.Write((ushort)pontics.Count);
            foreach (PonticEntry pe in pontics)
            {
                bw.Write((byte)pe.jawIndex);
                WriteStr(bw, pe.fdi);
                int pv = pe.positions.Length / 3;
                bw.Write((uint)pv);
                for (int i = 0; i < pe.positions.Length; i++) bw.Write(pe.positions[i]);
                int pi = pe.indices.Length / 3;
                bw.Write((uint)pi);
                for (int i = 0; i < pe.indices.Length; i++) bw.Write((uint)pe.indices[i]);
                for (int s = 0; s < steps.Count; s++)
                {
                    Vector3 p = pe.stepPos[s];
                    Quaternion q = pe.stepRot[s];
                    bw.Write(p.x); bw.Write(p.y); bw.Write(p.z);
                    bw.Write(q.x); bw.Write(q.y); bw.Write(q.z); bw.Write(q.w);
                    bw.Write(pe.stepScaleX[s]);
                }
            }

            bw.Flush();
            // Flush runs before ToArray so that all buffered writer output is in the stream; blob
            // holds the uncompressed payload.
            blob = ms.ToArray();
        }

        // File.Create replaces any existing file at outputPath. The gzip stream is disposed before
        // the file stream, so the compressed data is completed before the file closes.
        using (FileStream fs = File.Create(outputPath))
        using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionLevel.Optimal))
        {
            gz.Write(blob, 0, blob.Length);
        }

        // The logged size is the uncompressed length, not the file size on disk.
        Debug.Log($"[VisWebExporter] wrote {outputPath} ({blob.Length} bytes raw, {steps.Count} steps, {teeth.Count} teeth)");
        return outputPath;
    }

    // -----------------------------------------------------------------------
    private static (float[] pos, int[] idx) ExtractUnityMesh(Mesh mesh)
    {
        // Vertex positions are flattened to x,y,z triples; the triangle index array is returned as
        // Unity provides it.
        Vector3[] verts = mesh.vertices;
        float[] pos = new float[verts.Length * 3];
        for (int i = 0; i < verts.Length; i++)
        {
            pos[i * 3] = verts[i].x;
            pos[i * 3 + 1] = verts[i].y;
            pos[i * 3 + 2] = verts[i].z;
        }
        return (pos, mesh.triangles);
    }

    private static (float[] pos, int[] idx) ExtractMesh(g3.DMesh3 mesh)
    {
        // VertexIndices yields only valid vertex IDs, which need not be contiguous; remap packs
        // them densely in iteration order. For example, IDs {0,2,5} become 0, 1 and 2.
        Dictionary<int, int> remap = new Dictionary<int, int>();
        List<float> pos = new List<float>();
        foreach (int vi in mesh.VertexIndices())
        {
            remap[vi] = pos.Count / 3;
            g3.Vector3d v = mesh.GetVertex(vi);
            pos.Add((float)v.x); pos.Add((float)v.y); pos.Add((float)v.z);
        }
        List<int> idx = new List<int>();
        foreach (int ti in mesh.TriangleIndices())
        {
            g3.Index3i tri = mesh.GetTriangle(ti);
            // Triangle corners are translated through remap so the indices point into the packed
            // position array.
            idx.Add(remap[tri.a]); idx.Add(remap[tri.b]); idx.Add(remap[tri.c]);
        }
        return (pos.ToArray(), idx.ToArray());
    }

    private static void WriteStr(BinaryWriter bw, string s)
    {
        // The length prefix counts UTF-8 bytes, not characters, and a null string is written as
        // length 0. For example, "Finále" has 6 characters but takes 7 bytes.
        byte[] b = Encoding.UTF8.GetBytes(s ?? "");
        bw.Write((ushort)b.Length);
        bw.Write(b);
    }
}
