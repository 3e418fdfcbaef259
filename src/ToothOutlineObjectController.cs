/*
 * Keeps the movable control points placed on a tooth model and feeds them to a ToothOutline.
 * Deselecting any point rebuilds the outline's control points from every point's nearest model
 * vertex, in the order the points were assigned, and asks the outline to recompute. Update then
 * redraws the outline lines once each time the outline's outlineReady flag is set.
 */
using Lean.Touch;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class ToothOutlineObjectController : MonoBehaviour
{

    List<GameObject> controlPoints = new List<GameObject>();

    ToothOutline pack;

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        // pack must be assigned through assingToothOutlinePack before the first frame. The flag is
        // cleared before drawing, so each ready outline is drawn once.
        if (pack.outlineReady)
        {
            pack.outlineReady = false;
            pack.drawOutlineLines();
        }
    }

    public void assignControlPoint(GameObject controlPoint)
    {
        controlPoint.GetComponent<LeanSelectable>().OnDeselect.AddListener(() => {


            // The listener reads the list when it fires, so points assigned after this one are
            // included as well.
            pack.controlPoints.Clear();

            for (int i = 0; i < controlPoints.Count; i++)
            {
                GameObject cp = controlPoints[i];

                int nearestVID = cp.GetComponent<MovableAlongModel>().nearestVertexID;
                Debug.Log("Found nearestVID: " + nearestVID.ToString());
                pack.controlPoints.Add(pack.mh.modelGraph.vertices[nearestVID]);
            }
            pack.recomputeOutline();
        });


        controlPoints.Add(controlPoint);

    }

    public void clearAllControlPoints()
    {
        controlPoints.ForEach((GameObject po) => {
            Destroy(po);
        });

        controlPoints.Clear();
    }

    public void assingToothOutlinePack(ToothOutline pack)
    {
        this.pack = pack;
    }

    public void hideControlPoints()
    {
        controlPoints.ForEach((GameObject po) => {
            po.SetActive(false);
        });
    }

    public void showControlPoints()
    {
        controlPoints.ForEach((GameObject po) => {
            po.SetActive(true);
        });

    }
}
