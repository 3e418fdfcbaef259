using UnityEngine;

/// <summary>
/// Keeps the wing's ToothRotateHelper.rotatePoint in sync with its actual mesh center in world space.
/// </summary>
[RequireComponent(typeof(ToothRotateHelper))]
public class WingRotatePointSync : MonoBehaviour
{
    private ToothRotateHelper _trh;

    void Awake()
    {
        _trh = GetComponent<ToothRotateHelper>();
    }

    /// <summary>
    /// This runs every frame so the pivot follows any move of the transform or change of the mesh.
    /// </summary>
    void Update()
    {
        if (_trh == null) return;
        var mf = GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null)
            _trh.rotatePoint = transform.TransformPoint(mf.sharedMesh.bounds.center);
        else
            _trh.rotatePoint = transform.position;
    }
}
