/*
 * A Unity event raised with two integer indices and a RayHitInfo.
 */
using UnityEngine.Events;
using UnityEngine;

public class ToothWithIndexSelectedEvent : UnityEvent<int, int, RayHitInfo>
{
}
