using UnityEngine;


public class WireframeCamera : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    /// <summary>
    /// Wireframe is switched on only for this camera's render and switched off again afterwards, so
    /// other cameras draw normally.
    /// </summary>
    private void OnPreRender() //for legacy render pipeline only
    { 
        GL.wireframe = true;
    }

    private void OnPostRender() 
    { 
        GL.wireframe = false;
    }
}
