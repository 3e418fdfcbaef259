/*
 * A Unity event raised with one integer index and a RayHitInfo.
 */
using UnityEngine.Events;
using UnityEngine;

public class ModelWithIndexSelectedEvent : UnityEvent<int, RayHitInfo>
{
}
