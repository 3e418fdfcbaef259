using UnityEngine;
using Lean.Touch;

/// <summary>This script allows you to move the current GameObject along the surface of a model using a finger.</summary>
public class MovableAlongModel : MonoBehaviour {
    public int nearestTriID = -1;
    public int nearestVertexID = -1;

    public LeanFingerFilter Use = new LeanFingerFilter(true);

    /// <summary>If you want this component to change smoothly over time, then this allows you to control how quick the changes reach their target value.
    /// -1 = Instantly change.
    /// 1 = Slowly change.
    /// 10 = Quickly change.</summary>
    [Tooltip(
        "If you want this component to change smoothly over time, then this allows you to control how quick the changes reach their target value.\n\n-1 = Instantly change.\n\n1 = Slowly change.\n\n10 = Quickly change.")]
    public float Dampening = -1.0f;

    /// <summary>The camera the translation will be calculated using.
    /// None = MainCamera.</summary>
    [Tooltip(
        "The camera the translation will be calculated using.\n\nNone = MainCamera.")]
    public Camera Camera;

    public ModelPreciseClickDetector modelToBeMovedAlong;

    [HideInInspector] [SerializeField] Vector3 remainingTranslation;

    public void AddFinger(LeanFinger finger) {
        Use.AddFinger(finger);
    }

    public void RemoveFinger(LeanFinger finger) {
        Use.RemoveFinger(finger);
    }

    public void RemoveAllFingers() {
        Use.RemoveAllFingers();
    }

    protected virtual void Awake() {
        Use.UpdateRequiredSelectable(gameObject);
    }

    /// <summary>
    /// Only a single-finger gesture moves the object; with none or several fingers it stays put.
    /// </summary>
    protected virtual void Update() {
        var fingers = Use.GetFingers();
        if (fingers.Count == 1) {
            var ray = fingers[0].GetRay(null);

            RayHitInfo rhi = modelToBeMovedAlong.getPositionByRay(ray);
            if (rhi.wasHit) {
                // The hit position is assigned as a local position, so it has to be in the same
                // space as this object's parent.
                transform.localPosition = (Vector3)rhi.pos;
                // On a miss the previous triangle and vertex ids are kept.
                nearestTriID = rhi.tId;
                nearestVertexID = rhi.vId;
            }
        }
    }
}
