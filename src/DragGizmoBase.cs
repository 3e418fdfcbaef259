using Lean.Touch;
using UnityEngine;

/// <summary>
/// Common base of the gizmo handles (translate along an axis, a plane or Y, rotate a tooth or any
/// target around an axis). Each handle only follows the finger that selected its own
/// LeanSelectable, so dragging one arrow or ring never moves the others.
/// </summary>
public abstract class DragGizmoBase : MonoBehaviour
{
    /// <summary>The fingers this handle reacts to.</summary>
    public LeanFingerFilter Use = new LeanFingerFilter(true);

    public void AddFinger(LeanFinger finger)
    {
        Use.AddFinger(finger);
    }

    public void RemoveFinger(LeanFinger finger)
    {
        Use.RemoveFinger(finger);
    }

    public void RemoveAllFingers()
    {
        Use.RemoveAllFingers();
    }

    protected virtual void Awake()
    {
        Use.UpdateRequiredSelectable(gameObject);
    }

    /// <summary>
    /// Handles built in code get their LeanSelectable after this component, so the selectable is
    /// looked up again before the first Update.
    /// </summary>
    protected virtual void Start()
    {
        Use.UpdateRequiredSelectable(gameObject);
    }
}
