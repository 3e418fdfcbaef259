/*
 * Inspector booleans work as one-shot buttons: Update clears each flag before acting, then either
 * converts this object's MeshFilter mesh into the dmesh field or spawns a new red GameObject from
 * it.
 */
using g3;
using UnityEngine;

public class RemesherTester : MonoBehaviour
{
    DMesh3 dmesh = null;
    public bool doLoadFromUnity = false;
    public bool doUpdateUnity = false;
    public bool doRemesh = false;
    public bool doAll = false;
    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        if (doLoadFromUnity)
        {
            doLoadFromUnity = false;
            loadFromUnity();
        }
        if (doUpdateUnity)
        {
            doUpdateUnity = false;
            updateUnity();
        }
        if (doRemesh)
        {
            doRemesh = false;
            remesh();
        }
        // The order matters here, because the spawn step reads dmesh, which the load step sets
        // first.
        if (doAll)
        {
            doAll = false;
            loadFromUnity();
            remesh();
            updateUnity();
        }

    }
    public void remesh()
    {

    }

    public void loadFromUnity()
    {
        dmesh = g3UnityUtils.UnityMeshToDMesh(this.GetComponent<MeshFilter>().mesh);
    }

    /// <summary>
    /// Spawns a separate object named Novy and leaves this object's mesh as it is; loadFromUnity
    /// must have run first so dmesh is set.
    /// </summary>
    public void updateUnity()
    {
        g3UnityUtils.CreateMeshGO("Novy", dmesh, Colorf.Red, false);
    }
}
