using System.Collections.Generic;
using System.Linq;
using g3;
using UnityEngine;

/// <summary>
/// The gum of a separated jaw: the jaw's own mesh (ModelHandler.dMesh) after the teeth were cut
/// out of it. Keeps, per tooth, the ring of gum vertices around its socket (closestTeethPoints,
/// in loop order) and the bonds of nearby gum vertices to each tooth (deformationMap), which
/// JawGumDeformer uses to let the gum follow moved teeth. Successor of JawGumModel: the bonds
/// come from DMeshEditor.calculateDeformValues with the socket rings as sources.
/// </summary>
public class JawGumProcessor
{
    // Export of the smooth (solid) gum variant; hollowing is not available for it.
    public static bool UseSmoothGum = false;

    /// <summary>
    /// weight: how strongly the vertex follows the tooth (0..1); distance: straight-line distance
    /// to the nearest ring vertex of the tooth; simpleDistance: distance to the ring's centre.
    /// </summary>
    public class ToothDeformationBond
    {
        public float weight;
        public float distance;
        public float simpleDistance;

        public ToothDeformationBond(float weight, float distance, float simpleDistance)
        {
            this.weight = weight;
            this.distance = distance;
            this.simpleDistance = simpleDistance;
        }
    }

    private readonly JawComposite jc;
    public List<int>[] closestTeethPoints = new List<int>[0];
    public Dictionary<int, ToothDeformationBond>[] deformationMap = new Dictionary<int, ToothDeformationBond>[0];
    public GumBaseZone baseZone;

    public JawGumProcessor(JawComposite jc)
    {
        this.jc = jc;
    }

    private DMesh3 gum => jc.mh.dMesh;

    /// <summary>
    /// After the teeth were cut out: rings[i] holds the gum vertices along tooth i's cervical
    /// margin, in margin order. Builds the base zone (with GumBaseZoneGrid) and the bonds.
    /// </summary>
    public void buildFromRings(DMesh3 mesh, List<int>[] rings)
    {
        closestTeethPoints = rings;
        var ringSet = new HashSet<int>(rings.SelectMany(r => r));
        baseZone = TeldezoFeatureFlags.GumBaseZoneGrid ? GumBaseZone.build(mesh, ringSet) : null;
        computeBonds(mesh);
    }

    /// <summary>
    /// Ring vertices follow their tooth fully; other gum vertices get the weights that
    /// DMeshEditor spreads from the rings, summed per tooth. The outer rim of the gum (and the base
    /// zone) stays fixed.
    /// </summary>
    public void computeBonds(DMesh3 mesh = null)
    {
        mesh = mesh ?? gum;
        int n = closestTeethPoints.Length;
        deformationMap = new Dictionary<int, ToothDeformationBond>[n];
        var owner = new Dictionary<int, int>();
        var sources = new List<(int id, Vector3f pos)>();
        var ringCenters = new Vector3d[n];
        for (int i = 0; i < n; i++)
        {
            deformationMap[i] = new Dictionary<int, ToothDeformationBond>();
            var ring = closestTeethPoints[i].Where(mesh.IsVertex).ToList();
            ringCenters[i] = Vector3d.Zero;
            foreach (int v in ring)
                ringCenters[i] += mesh.GetVertex(v);
            if (ring.Count > 0)
                ringCenters[i] /= ring.Count;
            foreach (int v in ring)
            {
                owner[v] = i;
                sources.Add((v, (Vector3f)mesh.GetVertex(v)));
                deformationMap[i][v] = new ToothDeformationBond(1f, 0f, (float)mesh.GetVertex(v).Distance(ringCenters[i]));
            }
        }
        var fixedVids = fixedVertices(mesh, owner);
        var constrains = new List<(int, List<(int, float)>)>();
        DMeshEditor.calculateDeformValues(mesh, ref constrains, sources, new List<(int, Vector3f)>(), fixedVids, jc.useWideGumDeform);
        foreach (var (vid, weights) in constrains)
        {
            if (owner.ContainsKey(vid))
                continue;
            Vector3d p = mesh.GetVertex(vid);
            foreach (var (src, w) in weights)
            {
                int tooth = owner[src];
                float dist = (float)p.Distance(mesh.GetVertex(src));
                if (deformationMap[tooth].TryGetValue(vid, out var bond))
                {
                    bond.weight = Mathf.Min(1f, bond.weight + w);
                    bond.distance = Mathf.Min(bond.distance, dist);
                }
                else
                {
                    deformationMap[tooth][vid] = new ToothDeformationBond(Mathf.Min(1f, w), dist, (float)p.Distance(ringCenters[tooth]));
                }
            }
        }
        baseZone?.InvalidateRuntime();
    }

    private HashSet<int> fixedVertices(DMesh3 mesh, Dictionary<int, int> ringOwner)
    {
        var result = new HashSet<int>();
        foreach (int vid in mesh.VertexIndices())
            if (!ringOwner.ContainsKey(vid) && mesh.IsBoundaryVertex(vid))
                result.Add(vid);
        if (baseZone != null)
        {
            result.UnionWith(baseZone.seamVids);
            result.UnionWith(baseZone.capVids);
        }
        return result;
    }

    /// <summary>
    /// After an edit that left gaps in the gum's ids (socket cap, trims): compacts the mesh and
    /// moves every stored id to its new number.
    /// </summary>
    public void compactAndRemapAfterEdit()
    {
        DMesh3.CompactInfo info = jc.mh.compactDmesh(null, false);
        remap(info.MapV);
    }

    public void remap(IIndexMap map)
    {
        remap(id => id >= 0 ? map[id] : -1);
    }

    public void remap(System.Func<int, int> map)
    {
        for (int i = 0; i < closestTeethPoints.Length; i++)
            closestTeethPoints[i] = closestTeethPoints[i].Select(map).Where(v => v >= 0).ToList();
        for (int i = 0; i < deformationMap.Length; i++)
        {
            var remapped = new Dictionary<int, ToothDeformationBond>();
            foreach (var kv in deformationMap[i])
            {
                int n = map(kv.Key);
                if (n >= 0)
                    remapped[n] = kv.Value;
            }
            deformationMap[i] = remapped;
        }
        baseZone?.remap(map);
    }

    /*
     * Saving and loading (keys scoped by the jaw index, like the other jaw parts)
     */

    private string getVisDataName(string append)
    {
        return "JawGumProcessor:" + jc.jawIndex + "/" + append;
    }

    public void saveDataToStream(VisFileWriter vfw)
    {
        vfw.write(closestTeethPoints.Length, getVisDataName("RingsCount"));
        for (int i = 0; i < closestTeethPoints.Length; i++)
            vfw.write(closestTeethPoints[i].ToArray(), getVisDataName("Ring:" + i));
        vfw.write(deformationMap, getVisDataName("DeformationMap"));
        vfw.write(baseZone != null, getVisDataName("BaseZoneExists"));
        if (baseZone != null)
        {
            vfw.write(baseZone.seamVids, getVisDataName("BaseZoneSeam"));
            vfw.write(baseZone.gridVids, getVisDataName("BaseZoneGrid"));
            vfw.write(baseZone.capVids, getVisDataName("BaseZoneCap"));
        }
    }

    public void loadDataFromStream(VisFileReader vfr)
    {
        int count = vfr.readInt(getVisDataName("RingsCount"));
        closestTeethPoints = new List<int>[count];
        for (int i = 0; i < count; i++)
            closestTeethPoints[i] = new List<int>(vfr.readIntArray(getVisDataName("Ring:" + i)));
        deformationMap = vfr.readArrayDictionaryToothDeformationBonds(getVisDataName("DeformationMap"));
        baseZone = null;
        if (vfr.readBoolean(getVisDataName("BaseZoneExists")))
        {
            baseZone = new GumBaseZone
            {
                seamVids = vfr.readIntArray(getVisDataName("BaseZoneSeam")),
                gridVids = vfr.readIntArray(getVisDataName("BaseZoneGrid")),
                capVids = vfr.readIntArray(getVisDataName("BaseZoneCap"))
            };
        }
    }
}
