/*
 * On click, spawns a world-space g3 copy of this object's mesh as a new object.
 */
using g3;
using UnityEngine;

public class created3MeshOnTap : MonoBehaviour
{
    void OnMouseDown()
    {
        DMesh3 mesh = g3UnityUtils.UnityMeshToDMesh(gameObject.GetComponent<MeshFilter>().mesh);
        convertToWorldSpace(mesh, gameObject);
        g3UnityUtils.CreateMeshGO("Copy of mesh " + gameObject.name, mesh);
    }
    public static void convertToWorldSpace(DMesh3 mesh, GameObject original)
    {
        // Scale, then rotate, then translate is the order a Unity transform applies to local
        // points; any other order would misplace the copy.
        MeshTransforms.Scale(mesh, original.transform.lossyScale);
        MeshTransforms.Rotate(mesh, original.transform.rotation);
        MeshTransforms.Translate(mesh, original.transform.position);
    }
}
