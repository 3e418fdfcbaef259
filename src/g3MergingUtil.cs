/*
 * Converts Unity meshes into geometry3Sharp DMesh3 meshes in world space and combines or
 * repositions them. The simpleMerge overloads take the first item as the base mesh of a MeshEditor
 * and append every later item to it. getMeshes and getMesh convert filters one by one, optionally
 * applying a shift vector and rotation during the world-space conversion. updateDMeshes returns
 * rotated and translated copies of already converted meshes.
 */
using UnityEngine;
using g3;
using System.Collections.Generic;

/// <summary>
/// requires geometry3Sharp version as of 28.Jan2019
/// </summary>
public class g3MergingUtil
{
	public static DMesh3 simpleMerge(List<GameObject> objectsToMerge)
	{
        // Index 0 requires a non-empty list; the mesh comes from the first MeshFilter found on the
        // object or its children.
        DMesh3 firstMesh = g3UnityUtils.UnityMeshToDMesh(objectsToMerge[0].GetComponentInChildren<MeshFilter>().mesh);
        g3UnityUtils.convertMeshToWorldSpace(firstMesh, objectsToMerge[0]);
        MeshEditor editor = new MeshEditor(firstMesh);
        bool first = true;
        foreach(GameObject g in objectsToMerge)
        {
            // The first object is already the editor's base mesh, so it is skipped here.
            if (first) { first = false; continue; }
            DMesh3 mesh = g3UnityUtils.UnityMeshToDMesh(g.GetComponentInChildren<MeshFilter>().mesh);
            g3UnityUtils.convertMeshToWorldSpace(mesh, g);
            editor.AppendMesh(mesh);
        }
        return editor.Mesh;
    }

    public static DMesh3 simpleMerge(List<MeshFilter> filtersToMerge)
    {
        DMesh3 firstMesh = g3UnityUtils.UnityMeshToDMesh(filtersToMerge[0].mesh);
        g3UnityUtils.convertMeshToWorldSpace(firstMesh, filtersToMerge[0].gameObject);
        MeshEditor editor = new MeshEditor(firstMesh);
        bool first = true;
        foreach (MeshFilter filter in filtersToMerge)
        {
            if (first) { first = false; continue; }
            DMesh3 mesh = g3UnityUtils.UnityMeshToDMesh(filter.mesh);
            g3UnityUtils.convertMeshToWorldSpace(mesh, filter.gameObject);
            editor.AppendMesh(mesh);
        }
        return editor.Mesh;
    }
    public static List<DMesh3> getMeshes(List<MeshFilter> filters)
    {
        // The list is pre-sized to the filter count; each entry matches the filter at the same
        // index.
        List<DMesh3> returnList = new List<DMesh3>(filters.Count);
        foreach (MeshFilter filter in filters)
        {
            DMesh3 mesh = g3UnityUtils.UnityMeshToDMesh(filter.mesh);
            g3UnityUtils.convertMeshToWorldSpace(mesh, filter.gameObject);
            returnList.Add(mesh);
        }
        return returnList;
    }

    public static List<DMesh3> getMeshes(List<MeshFilter> filters, Vector3 shiftVector, Quaternion shiftRotation)
    {
        List<DMesh3> returnList = new List<DMesh3>(filters.Count);
        foreach (MeshFilter filter in filters)
        {
            DMesh3 mesh = g3UnityUtils.UnityMeshToDMesh(filter.mesh);
            g3UnityUtils.convertMeshToWorldSpace(mesh, filter.gameObject, shiftVector, shiftRotation);
            returnList.Add(mesh);
        }
        return returnList;
    }

    public static DMesh3 getMesh(MeshFilter filter, Vector3 shiftVector, Quaternion shiftRotation)
    {
        // Uses the solid STL mesh for this filter when there is one; falls back to the plain mesh.
        DMesh3 mesh = g3UnityUtils.UnityMeshToDMesh(ExportStlPanelController.SolidMeshFor(filter) ?? filter.mesh);
        g3UnityUtils.convertMeshToWorldSpace(mesh, filter.gameObject, shiftVector, shiftRotation);
        return mesh;
    }

    public static List<DMesh3> updateDMeshes(List<DMesh3> dmeshes, List<Vector3> positions, List<Quaternion> rotations)
    {
        List<DMesh3> returnList = new List<DMesh3>();
        for (int i = 0; i < dmeshes.Count; i++)
        {
            // Each mesh is copied, so the input meshes stay unchanged; rotation about the origin
            // happens before the translation, giving the offset unrotated.
            DMesh3 newMesh = new DMesh3(dmeshes[i]);
            MeshTransforms.Rotate(newMesh, (Quaternionf)rotations[i]);
            MeshTransforms.Translate(newMesh, (Vector3d)positions[i]);
            returnList.Add(newMesh);
        }
        return returnList;
    }

    public static DMesh3 simpleMerge(List<DMesh3> meshes)
    {
        // The editor appends into meshes[0] itself, so the caller's first mesh is modified and is
        // also the mesh returned.
        MeshEditor editor = new MeshEditor(meshes[0]);
        bool first = true;
        foreach (DMesh3 m in meshes)
        {
            if (first) { first = false; continue; }
            DMesh3 mesh = m;
            editor.AppendMesh(mesh);
        }
        return editor.Mesh;
    }
}
