/*
 * Orbits this object's transform around the world origin on a sphere, driven by one-finger drags
 * and the mouse scroll wheel. Lean Touch callbacks turn finger motion into a drag velocity
 * (mouseX, mouseZ). Update then moves the position along a tangent basis (right, up), projects it
 * back onto the unit sphere, rebuilds the basis and scales the result by an eased radius. The
 * basis is carried from frame to frame, so each step depends on the previous one.
 */
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using UnityEngine.Events;
using UnityEngine.EventSystems;

[ExecuteInEditMode]
public class ArcBall : MonoBehaviour {

    public Lean.Touch.LeanTouch leanTouch;
    /// <summary>
    /// up and right form a tangent basis at the current position and are rebuilt from it every
    /// frame.
    /// </summary>
    private Vector3 up = new Vector3(0, 1, 0);
    private Vector3 right = new Vector3(0, 0, 1);
    private Vector3 newPosition = Vector3.zero;
    public GameObject target;
    public float radius = 5;
    public float minRadius = 1.5f;
    public float maxRadius = 10.0f;
    public float scale = 0.002f;
    /// <summary>
    /// Zoom goal set by the scroll wheel and kept within minRadius..maxRadius; radius eases toward
    /// it.
    /// </summary>
    private float targetRadius = 8.0f;

    /// <summary>
    /// -1 marks "no previous sample", so the first callback after a finger goes down or up records
    /// a baseline instead of producing a jump.
    /// </summary>
    private float lastScreenX = -1;
    private float lastScreenY = -1;

    void Start () {
        transform.position = new Vector3 (radius, 0, 0);
        Lean.Touch.LeanTouch.OnFingerDown += HandleFingerReset;
		Lean.Touch.LeanTouch.OnFingerUp += HandleFingerReset;
	    Lean.Touch.LeanTouch.OnFingerSet += HandleFingerSet;
	}

    private void HandleFingerReset(Lean.Touch.LeanFinger finger) {
        lastScreenX = -1;
        lastScreenY = -1;
    }

    float mouseX = 0;
    float mouseZ = 0;
    private void HandleFingerSet(Lean.Touch.LeanFinger finger) {
        // Velocity only updates with exactly one finger and a stored sample. It is the change in
        // SwipeScreenDelta divided by 30; a 60-pixel change gives 2.
        if (lastScreenX != -1 && lastScreenY != -1 && Lean.Touch.LeanTouch.Fingers.Count == 1){
            mouseX = (finger.SwipeScreenDelta.x - lastScreenX)/30f;
            mouseZ =  (finger.SwipeScreenDelta.y - lastScreenY)/30f;
        }

        
	    lastScreenX = finger.SwipeScreenDelta.x;
        lastScreenY = finger.SwipeScreenDelta.y;
    }

	void Update () {

        newPosition = transform.position;

		// Unless mouse button 0 is held and there is exactly one touch, the velocity loses 20% per
		// frame (2, 1.6, 1.28, ...).
		if(!Input.GetMouseButton(0) || Input.touchCount != 1) {
            mouseX = Mathf.Lerp(mouseX, 0, 0.2f);
            mouseZ = Mathf.Lerp(mouseZ, 0, 0.2f);
        }


        // The step is scaled by radius/4 so a drag moves a similar distance on screen at any zoom;
        // the up component is negated.
        newPosition += right * mouseX * (radius / 4f) + (up * mouseZ * (-radius / 4f));
        
  
		newPosition.Normalize ();
		// Re-deriving right and then up from the new position keeps the basis perpendicular to it,
		// so the next step stays tangent to the sphere.
		right = Vector3.Cross (up, newPosition);
		up = Vector3.Cross (newPosition, right);
		right.Normalize ();
		up.Normalize ();

        if (Input.GetAxis("Mouse ScrollWheel") > 0f) {
            // Each scroll notch in divides the goal by 1.1 (8 becomes about 7.27), with minRadius
            // as the floor; scrolling out multiplies by 1.1, capped at maxRadius.
            targetRadius = Mathf.Max(targetRadius / 1.1f, minRadius);
        }else if (Input.GetAxis("Mouse ScrollWheel") < 0f) {
            targetRadius =  Mathf.Min(targetRadius * 1.1f, maxRadius);
        }

        // Moves 10% of the remaining gap each frame.
        radius = Mathf.Lerp(radius, targetRadius, 0.1f);

		newPosition.Normalize ();
		transform.position = newPosition * radius;
		// Passing the carried up vector keeps the camera's roll consistent with the orbit basis.
		transform.LookAt (new Vector3 (0, 0, 0), up);
	}
}
