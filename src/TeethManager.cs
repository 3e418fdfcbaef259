using System.Collections.Generic;
using UnityEngine;

public class TeethManager : MonoBehaviour
{
    public GameObject templateGO;

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    List<GameObject> teethGoList = new List<GameObject>();

    public void insertTooth(g3.DMesh3 dmesh, Material mat = null)
    {
        // Created under this object. The local position is then reset to the origin of the parent.
        GameObject go = UnityEngine.GameObject.Instantiate(templateGO, new Vector3(0, 0, 0), Quaternion.identity, this.transform);
        g3UnityUtils.SetGOMesh(go, dmesh);
        go.transform.localPosition = new Vector3(0, 0, 0);

        go.GetComponent<MeshRenderer>().material = mat;


    }
}
