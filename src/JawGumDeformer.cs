using System.Collections.Generic;
using g3;
using UnityEngine;

/// <summary>
/// Shows the gum following the teeth: the rest gum stays in the jaw's DMesh3 and only the Unity
/// mesh on this GameObject is displaced. Each gum vertex bonded to teeth (JawGumProcessor bonds)
/// moves by the weighted blend of its teeth's rigid motions from rest (loadedPos / loadedRot) to
/// their current pose. Also sets the gum floor height and draws debug triangles.
/// </summary>
public class JawGumDeformer : MonoBehaviour
{
    // While true (during export) the base rim is kept rigid even for wide gum deformation.
    public static bool exportRigidBase;

    private JawComposite jc;
    private Vector3[] restVectors;
    private Vector3[] meshVectors;
    private DMesh3 restMesh;
    private Dictionary<int, List<(int tooth, float weight)>> vertexBonds;
    private List<int>[] toothVertices;
    private bool cacheEnabled;

    private JawComposite composite => jc != null ? jc : (jc = GetComponent<JawComposite>());

    /// <summary>
    /// Takes the rest gum again from the jaw mesh (after the mesh or the bonds changed) and bends
    /// it to the teeth's current poses.
    /// </summary>
    public void reset()
    {
        restMesh = null;
        vertexBonds = null;
        MeshFilter mf = GetComponent<MeshFilter>();
        if (mf == null || mf.mesh == null || composite?.mh?.dMesh == null || !ensureRest())
            return;
        meshVectors = (Vector3[])restVectors.Clone();
        mf.mesh.vertices = meshVectors;
        deform(null);
    }

    public void invalidateWeights()
    {
        vertexBonds = null;
    }

    // A deformation made while the cache is on, not yet finished by a full deformation.
    public bool cachedDeformPending { get; private set; }

    public void setCacheEnabled(bool enabled)
    {
        cacheEnabled = enabled;
        if (!enabled) cachedDeformPending = false;
    }

    private bool ensureRest()
    {
        DMesh3 mesh = composite.mh.dMesh;
        MeshFilter mf = GetComponent<MeshFilter>();
        if (mf == null || mf.mesh == null || mesh == null || mf.mesh.vertexCount != mesh.VertexCount)
            return false;
        if (restMesh != mesh || restVectors == null || restVectors.Length != mesh.VertexCount)
        {
            restMesh = mesh;
            restVectors = new Vector3[mesh.VertexCount];
            int i = 0;
            foreach (int vid in mesh.VertexIndices())
                restVectors[i++] = (Vector3)mesh.GetVertex(vid);
            meshVectors = (Vector3[])restVectors.Clone();
            vertexBonds = null;
        }
        return true;
    }

    private void ensureBonds(Dictionary<int, JawGumProcessor.ToothDeformationBond>[] map)
    {
        if (vertexBonds != null)
            return;
        vertexBonds = new Dictionary<int, List<(int, float)>>();
        toothVertices = new List<int>[map.Length];
        for (int t = 0; t < map.Length; t++)
        {
            toothVertices[t] = new List<int>(map[t].Keys);
            foreach (var kv in map[t])
            {
                if (!vertexBonds.TryGetValue(kv.Key, out var list))
                    vertexBonds[kv.Key] = list = new List<(int, float)>();
                list.Add((t, kv.Value.weight));
            }
        }
    }

    /// <summary>
    /// Deforms the vertices bonded to the given teeth (all teeth when null) and uploads the mesh.
    /// </summary>
    public void deform(IEnumerable<int> teeth)
    {
        composite.ensureGumLocks();
        var gp = composite.gumProcessor;
        if (gp == null || gp.deformationMap == null || !ensureRest())
            return;
        ensureBonds(gp.deformationMap);
        List<ToothModel> models = composite.teethModels;
        IEnumerable<int> vids;
        if (teeth == null)
        {
            vids = vertexBonds.Keys;
        }
        else
        {
            var set = new HashSet<int>();
            foreach (int t in teeth)
                if (t >= 0 && t < toothVertices.Length)
                    set.UnionWith(toothVertices[t]);
            vids = set;
        }
        bool rigidRim = exportRigidBase || !composite.useWideGumDeform;
        var baseZone = gp.baseZone;
        foreach (int vid in vids)
        {
            if (vid < 0 || vid >= restVectors.Length)
                continue;
            Vector3 rest = restVectors[vid];
            Vector3 offset = Vector3.zero;
            float total = 0f;
            foreach (var (t, w) in vertexBonds[vid])
            {
                if (t >= models.Count || models[t]?.boundModelGO == null || w <= 0f)
                    continue;
                ToothModel tm = models[t];
                Transform tr = tm.boundModelGO.transform;
                Vector3 moved = tr.localPosition + tr.localRotation * (Quaternion.Inverse(tm.loadedRot) * (rest - tm.loadedPos));
                offset += (moved - rest) * w;
                total += w;
            }
            // Weights from several teeth add up to at most a full follow.
            if (total > 1f)
                offset /= total;
            meshVectors[vid] = rest + offset;
            if (baseZone != null && offset.sqrMagnitude > 1e-10f)
                baseZone.markMoved(vid);
        }
        if (rigidRim && baseZone != null)
            foreach (int vid in baseZone.seamVids)
                if (vid >= 0 && vid < meshVectors.Length)
                    meshVectors[vid] = restVectors[vid];
        Mesh mesh = GetComponent<MeshFilter>().mesh;
        mesh.vertices = meshVectors;
        if (cacheEnabled) cachedDeformPending = true;
        if (!cacheEnabled)
        {
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }
    }

    /// <summary>
    /// The displaced gum positions in DMesh3 order, for exporting the gum as shown.
    /// </summary>
    public Vector3[] getDeformedVectors()
    {
        return meshVectors;
    }

    public void setJawFloorHeight(int[] floorVids, float y)
    {
        MeshFilter mf = GetComponent<MeshFilter>();
        if (mf == null || mf.mesh == null || floorVids == null)
            return;
        Vector3[] vertices = mf.mesh.vertices;
        foreach (int vid in floorVids)
            if (vid >= 0 && vid < vertices.Length)
                vertices[vid].y = y;
        mf.mesh.vertices = vertices;
        mf.mesh.RecalculateBounds();
    }

    public void setJawFloorHeightOfDmesh(DMesh3 mesh, int[] floorVids, float y)
    {
        if (mesh == null || floorVids == null)
            return;
        foreach (int vid in floorVids)
        {
            if (!mesh.IsVertex(vid))
                continue;
            Vector3d p = mesh.GetVertex(vid);
            p.y = y;
            mesh.SetVertex(vid, p);
        }
    }

    public void debugDrawTriangle(int a, int b, int c, Color color)
    {
        MeshFilter mf = GetComponent<MeshFilter>();
        if (mf == null || mf.mesh == null)
            return;
        Vector3[] v = mf.mesh.vertices;
        if (a < 0 || b < 0 || c < 0 || a >= v.Length || b >= v.Length || c >= v.Length)
            return;
        Vector3 pa = transform.TransformPoint(v[a]), pb = transform.TransformPoint(v[b]), pc = transform.TransformPoint(v[c]);
        Debug.DrawLine(pa, pb, color);
        Debug.DrawLine(pb, pc, color);
        Debug.DrawLine(pc, pa, color);
    }
}
