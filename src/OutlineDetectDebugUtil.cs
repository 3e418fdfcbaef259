/*
 * Debug helpers that recolor a jaw model to show analysis data, or run mesh repair on every loaded
 * jaw. The draw methods disable the model's ModelColorizer and swap in vertexColorMaterial before
 * writing per-vertex colors, so the debug colors are not overwritten and actually appear.
 */
using UnityEngine;
using g3;

public class OutlineDetectDebugUtil : MonoBehaviour
{
    public JawModelInitializer jmi;
    public SeparationToothPointsSelectionStageController stpssc;
    public JawComposite jc;
    public StateManager sm;
    public Material vertexColorMaterial;
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
    public void drawDetection()
    {
        var gobj = jmi.getJawGameObjectByIndex(stpssc.targetJawModelIndex);
        this.jc = gobj.GetComponent<JawComposite>();

        ModelHandler handler = gobj.GetComponent<ModelHandler>();
        handler.GetComponent<ModelColorizer>().enabled = false; 
        var graph = handler.modelGraph;
        // Negative normalHeight shows red, amplified 10000 times; positive shows green, amplified
        // 100 times: -0.0001 gives full red, 0.005 half green. Length follows the graph, which
        // SetColors needs to equal the mesh's vertex count.
        Color[] cols = new Color[graph.vertices.Count];
        for (int i = 0; i < cols.Length; i++)
        {
            cols[i] = new Color(
                Mathf.Min((float)(-graph.vertices[i].normalHeight * 10000), 1),
                Mathf.Min((float)(graph.vertices[i].normalHeight * 100), 1), 
                0,1);
        }
        var mr = gobj.GetComponent<MeshRenderer>();
        mr.material = this.vertexColorMaterial;
        gobj.GetComponent<MeshFilter>().mesh.SetColors(cols);
    }
    public void drawDeformation()
    {
        var toothIndexes = sm.alignStageController.getSelectedFirstToothIndexes();
        var jw = jmi.jawComposites[toothIndexes.Item1];
        this.jc = jw.GetComponent<JawComposite>();

        ModelHandler handler = jw.GetComponent<ModelHandler>();
        handler.GetComponent<ModelColorizer>().enabled = false;

        // Red for each vertex index among the selected tooth's closest teeth points, black
        // otherwise; Min over one element returns that element.
        Color[] cols = new Color[handler.dMesh.VertexCount];
        for (int i = 0; i < cols.Length; i++)
        {
            cols[i] = new Color(
                Mathf.Min(new float[]
                {
                    jc.gumProcessor.closestTeethPoints[toothIndexes.Item2].Contains(i)?1:0,
                }),
                0, 0, 1);
        }
        var mr = jw.GetComponent<MeshRenderer>();
        mr.material = this.vertexColorMaterial;
        jw.GetComponent<MeshFilter>().mesh.SetColors(cols);
    }
    public void detectReturningVerticles()
    {
        // Repairs edge loops and fills small holes, then flags each handler to rebuild its
        // rendered mesh.
        var fixer = new EdgeloopFixer();
        jmi.modelHandlers.ForEach((mh) => {
            Debug.Log("-----------------------"+mh.jawType+ "----------------------");
            fixer.fixEdgeLoop(mh.dMesh);
            mh.fillSmallHoles();
            mh.readyToUpdateMesh = true;

        });

    }
}
