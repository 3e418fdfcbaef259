using UnityEngine;

/// <summary>
/// Only caches the MeshFilter in Start; nothing is drawn.
/// </summary>
public class OrientedBoundaryBoxDebugDraw : MonoBehaviour
{
    private MeshFilter mf;
    // Start is called before the first frame update
    void Start()
    {
        mf = GetComponent<MeshFilter>();
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
