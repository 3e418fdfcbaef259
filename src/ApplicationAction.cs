using UnityEngine;

/// <summary>
/// Entry point for UI and stage requests that become recorded StateManager actions or app-level jobs.
/// Lives on the workspace object beside StateManager, so stages under it find it with GetComponentInParent.
/// </summary>
public class ApplicationAction : MonoBehaviour
{
    private StateManager stateManager
    {
        get { return GetComponentInChildren<StateManager>(); }
    }

    public void PERFROM_EXPORT(string fileName)
    {
        stateManager._exportModel(fileName);
    }

    public void PERFROM_EXPORT_ALIGNERS(string fileName)
    {
        stateManager._exportAligners(fileName);
    }

    public void PERFROM_EXPORT_VIS()
    {
        GetComponentInChildren<VisFileExport>().exportVisFile();
    }

    /// <summary>
    /// Used by the upgrade button: the app saves and leaves toward the subscription page.
    /// </summary>
    public void PERFORM_AplicationExit()
    {
        GetComponentInChildren<ApplicationExiter>().exitAppToSubscription();
    }

    public void PERFORM_SegmentAddOcclusalPoint(Vector3 pos)
    {
        stateManager._segmentAddOcclusalPlanePoint(pos);
    }

    public void PERFORM_SegmentMoveOcclusalPoint(int index, Vector3 oldPos, Vector3 newPos)
    {
        stateManager._segmentMoveOcclusalPlanePoint(index, oldPos, newPos);
    }

    public void PERFORM_SegmentationSelectOutline(int toothIndex)
    {
        stateManager._editOutline(toothIndex);
    }

    public void PERFORM_SelectedOutline_RequestTooth(int newToothIndex, int oldToothIndex)
    {
        stateManager._segmentSelectedOutlineReselectTooth(newToothIndex, oldToothIndex);
    }

    public void PERFORM_EditOutlineControlPoints(int[] oldVrtxIds, int[] newVrtxIds)
    {
        stateManager._editOutlineControlPoints(oldVrtxIds, newVrtxIds);
    }
}
