/*
 * Keeps a list of ToothControlPoints and routes each picked mesh position to the last tooth as a
 * distal or mesial point, depending on the current PointingMode. nextTooth marks the last tooth
 * ready to outline once it is complete, and getReadyTooth hands out ready teeth in list order
 * through the actualTooth cursor.
 */
using System.Collections.Generic;
using UnityEngine;
using g3;

public class SegmentationBulkController : MonoBehaviour
{
    private int actualTooth = 0;
    [SerializeField]
    public GameObject pointTemplateGO;
    [SerializeField]
    public PointingMode mode = PointingMode.NONE;

    internal GameObject selectedGameObjectToSeparation;
    internal ModelPreciseClickDetector modelPreciseClickDetector;
    internal ModelHandler modelHandler;
    private List<ToothControlPoints> teeth = new List<ToothControlPoints>();

    private SegmentationBulkController()
    {
    }

    public enum PointingMode
    {
        NONE,
        DISTAL,
        MESIAL
    }

    public void setDistalMode()
    {
        mode = PointingMode.DISTAL;
    }

    public void setMesialMode()
    {
        mode = PointingMode.MESIAL;
    }

    public void clearMode()
    {
        mode = PointingMode.NONE;
    }

    /// <summary>
    /// Returns the last entry of teeth, and the List indexer throws when the list is empty.
    /// </summary>
    public ToothControlPoints currentTooth()
    {
        return teeth[teeth.Count - 1];
    }

    public void nextTooth()
    { 
        if(currentTooth().isComplete)
        {
            currentTooth().readyToOutline = true;
        }
    }

    /// <summary>
    /// Each ready tooth is handed out once, and actualTooth advances only on success, so a tooth
    /// that is not ready holds back every tooth after it.
    /// </summary>
    public ToothControlPoints getReadyTooth()
    {
        if(teeth[actualTooth].readyToOutline)
        {
            return teeth[actualTooth++];
        }
        else
        {
            return null;
        }
    }

    public void beginSegmentation()
    {
    }

    public void endSegmentation()
    {
    }

    void onClick(GameObject go, int triangleId)
    {
        // The centroid of the clicked triangle becomes the picked point.
        Vector3d pos = modelHandler.dMesh.GetTriCentroid(triangleId);
        setPointPosition(pos);
    }

    public void setPointPosition(Vector3d pos)
    {
        // In NONE mode the position is ignored.
        switch (mode)
        {
            case PointingMode.DISTAL:

                currentTooth().setDistal((Vector3)pos);
                break;
            case PointingMode.MESIAL:

                currentTooth().setMesial((Vector3)pos);
                break;
        }
    }

    public void endStage()
    {
        foreach (var tooth in teeth)
        {
            tooth.hideToothControlPoints();
        }
    }
}
