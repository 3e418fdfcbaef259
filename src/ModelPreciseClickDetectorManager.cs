/*
 * Turns single-finger touches into clicks on the nearest ModelPreciseClickDetector. On press it
 * stores the screen position and sends down to the closest hit. A release within 5 pixels sends
 * up, and tap as well if no second finger appeared meanwhile. wasClicked and wasHit are static and
 * shared by every instance and reset in LateUpdate. A click that hit nothing raises
 * onEmptySpaceClick, unless other code called registerExternalHit in the same frame.
 */
using Lean.Touch;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ModelPreciseClickDetectorManager : MonoBehaviour
{
    static bool wasClicked = false;
    static bool wasHit = false;
    /// <summary>
    /// Marks the current frame's click as handled so LateUpdate does not report empty space; it
    /// must be called before LateUpdate runs.
    /// </summary>
    public static void registerExternalHit()
    {
        wasHit = true;
    }

    public bool pointingEnabled = true;
    public UnityEvent onEmptySpaceClick = new UnityEvent();

    public LeanFingerFilter Use = new LeanFingerFilter(true);

    /// <summary>
    /// Maximum drift in screen pixels between press and release for a release to count as a click.
    /// </summary>
    public const float validTapDistance = 5f;
    Camera _camera;
    void Start()
    {
        _camera = Camera.current;
    }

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
        // If this is true then we increment the required selectable count by 1
        Use.UpdateRequiredSelectable(gameObject);
    }

    private g3.Vector2d? pressedScreenLocation;
    private bool touchValid = false;

    [HideInInspector]
    [SerializeField]
    private Vector3 remainingTranslation;

    // Update is called once per frame
    void Update()
    {
        var fingers = Use.GetFingers(false);

        if (fingers.Count == 1 && fingers[0].Down)
        {
            // The press position is stored only on the first down frame and cleared once every
            // finger is lifted.
            if (pressedScreenLocation == null)
            {
                pressedScreenLocation = new g3.Vector2d(fingers[0].ScreenPosition.x, fingers[0].ScreenPosition.y);
                touchValid = true;
            }

            if(pointingEnabled)
            {
                // With no hit both tuple items are null, and the null-conditional calls then do
                // nothing.
                Tuple<ModelPreciseClickDetector, RayHitInfo> closest = getClosestHit(fingers[0].GetRay(_camera));
                closest.Item1?.clickEventDown?.Invoke(closest?.Item2);
            }
        }

        if (fingers.Count == 1 && fingers[0].Up && pointingEnabled && !isPointerOverUIElement())
        {
            g3.Vector2d posNow = new g3.Vector2d(fingers[0].ScreenPosition.x, fingers[0].ScreenPosition.y);
            // A null press position makes the lifted comparison false, so no click is recorded. A
            // 3 pixel drift counts as a click and a 6 pixel one does not.
            if (pressedScreenLocation?.Distance(posNow) < validTapDistance)
            {
                // Set before hit testing, so a click that misses every model still reaches the
                // empty-space check.
                wasClicked = true;

                Ray ray = fingers[0].GetRay(_camera);

                Tuple<ModelPreciseClickDetector, RayHitInfo> closest = getClosestHit(ray);
                RayHitInfo hit = closest.Item2;

                if (hit != null && hit.wasHit)
                {
                    closest.Item1?.clickEventUp?.Invoke(hit);

                    // A second finger during the touch clears touchValid, which suppresses the tap
                    // but not up.
                    if (touchValid && pressedScreenLocation != null)
                    {
                        closest.Item1?.clickEventTap?.Invoke(hit);

                        wasHit = true;
                    }
                }
            }
        }

        // Any multi-finger moment during a touch cancels its tap.
        if (fingers.Count > 1 && pressedScreenLocation != null)
        {
            touchValid = false;
        }

        if (fingers.Count == 0)
        {
            pressedScreenLocation = null;
            touchValid = false;
        }
    }

    private bool isPointerOverUIElement()
    {
        // Returns true when a physics ray from the main camera through the mouse position hits any
        // collider, and false if that raycast throws.
        return getEventSystemRaycastResults();
    }

    private static bool getEventSystemRaycastResults()
    {
        try {
            return Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition));
        }
        catch (Exception) { return false;  }
    }

    private void LateUpdate()
    {
        // Runs after every Update, so a hit from any instance or from registerExternalHit in this
        // frame is already counted. Both flags are then cleared for the next frame.
        if(wasClicked)
        {
            if(!wasHit)
            {
                onEmptySpaceClick.Invoke();
            }    
        }

        wasClicked = false;
        wasHit = false;
    }

    private Tuple<ModelPreciseClickDetector, RayHitInfo> getClosestHit(Ray ray)
    {
        // Queries every detector in the scene each time and keeps the hit nearest the ray origin;
        // if nothing is hit, both items are null.
        ModelPreciseClickDetector[] modelPreciseClickDetectors = FindObjectsOfType<ModelPreciseClickDetector>();
        ModelPreciseClickDetector closestRayHit = null;
        RayHitInfo closestRayHitInfo = null;
        double closestClickDetectorDistance = double.MaxValue;

        foreach (ModelPreciseClickDetector modelPreciseClickDetector in modelPreciseClickDetectors)
        {
            RayHitInfo rayHitInfo = modelPreciseClickDetector.getPositionByRay(ray);

            if (rayHitInfo != null && rayHitInfo.wasHit)
            {
                double distFromCam = rayHitInfo.pos.Distance(ray.origin);
                if (distFromCam < closestClickDetectorDistance)
                {
                    closestClickDetectorDistance = distFromCam;
                    closestRayHit = modelPreciseClickDetector;
                    closestRayHitInfo = rayHitInfo;
                }
            }
        }

        return new Tuple<ModelPreciseClickDetector, RayHitInfo>(closestRayHit, closestRayHitInfo);
    }
}
