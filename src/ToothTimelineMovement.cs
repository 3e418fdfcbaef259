/*
 * Holds a tooth's start and end position and rotation; the list constructor merges a sequence of
 * movements into one spanning from the first start to the last end.
 */
using System.Collections.Generic;
using UnityEngine;

public class ToothTimelineMovement
{
    public  Vector3          fromPos;
    public  Vector3          toPos;
    public  Quaternion       fromRot;
    public  Quaternion       toRot;
    public ToothTimelineMovement(Vector3 fromPos, Vector3 toPos, Quaternion fromRot, Quaternion toRot)
    {
        this.fromPos = fromPos;
        this.toPos = toPos;
        this.fromRot = fromRot;
        this.toRot = toRot;
    }

    /// <summary>
    /// Intermediate steps are ignored: for movements A, B, C the result goes from A.fromPos to
    /// C.toPos. Null or empty input leaves all fields at their defaults.
    /// </summary>
    public ToothTimelineMovement(List<ToothTimelineMovement> movements)
    {
        if(movements == null || movements.Count == 0)
        {
            Debug.LogWarning("No movement sent to ToothTimelineMovement");
            return;
        }
        fromPos = movements[0].fromPos;
        fromRot = movements[0].fromRot;
        toPos = movements[movements.Count - 1].toPos;
        toRot = movements[movements.Count - 1].toRot;

        

    }

}
