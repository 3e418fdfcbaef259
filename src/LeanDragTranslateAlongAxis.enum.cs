/*
 * Maps each of the three axes to its unit vector; the drag components rotate that vector by their
 * transform's rotation to get the world drag direction.
 */
using UnityEngine;

/// @file   LeanDragTranslateAlongAxis.enum.cs
/// @brief  Axis enum used by LeanDragTranslateAlongAxis and LeanDragTranslateAlongPlane.

public enum Axis
{
	AXIS_X,
	AXIS_Y,
	AXIS_Z
}

public static class AxisVector
{
    public static Vector3 getAxisVector(Axis axis)
    {
        switch(axis)
        {
            case Axis.AXIS_X:
                return new Vector3(1f, 0, 0);
            case Axis.AXIS_Y:
                return new Vector3(0f, 1f, 0);
            case Axis.AXIS_Z:
                return new Vector3(0, 0f, 1f);
        }
        // Values outside the three named members, such as a cast integer, get the zero vector.
        return new Vector3(0, 0f, 0);
    }
}
