using UnityEngine;

namespace Lean.Touch
{
	/// <summary>This component allows you to zoom the current camera orthographically (must be on the same object as the Camera component).</summary>
	[HelpURL(LeanTouch.HelpUrlPrefix + "LeanPinchScaleOrtho")]
	[AddComponentMenu(LeanTouch.ComponentPathPrefix + "Lean Pinch Scale Ortho")]
	public class LeanPinchScaleOrtho : MonoBehaviour
	{
		[Tooltip("The camera that will be used to calculate the zoom.\n\nNone = MainCamera.")]
		public Camera Camera;

		/// <summary>The method used to find fingers to use with this component. See LeanFingerFilter documentation for more information.</summary>
		public LeanFingerFilter Use = new LeanFingerFilter(true);

		/// <summary>If you want this component to change smoothly over time, then this allows you to control how quick the changes reach their target value.
		/// -1 = Instantly change.
		/// 1 = Slowly change.
		/// 10 = Quickly change.</summary>
		[Tooltip("If you want this component to change smoothly over time, then this allows you to control how quick the changes reach their target value.\n\n-1 = Instantly change.\n\n1 = Slowly change.\n\n10 = Quickly change.")]
		public float Dampening = -1.0f;

		/// <summary>Should the scaling be performanced relative to the finger center?</summary>
		[Tooltip("Should the scaling be performanced relative to the finger center?")]
		public bool Relative;

		public bool ignoreFingersWithStylusTap;

		/// <summary>This is used to store the smoothly scaling value.</summary>
		[HideInInspector]
		[SerializeField]
		private Vector3 remainingScale;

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

		protected virtual void Update()
		{
			// Any stylus touch on screen skips the whole frame when this is on, so a pinch made
			// with the stylus never zooms.
			if (ignoreFingersWithStylusTap && KeyboardInputHandler.isAnyTouchFromStylus())
            {
				return;
            }
			// An unset Camera falls back to the MainCamera. With no camera found, nothing is
			// zoomed.
			var camera = LeanTouch.GetCamera(Camera, gameObject);

			if (camera == null)
			{
				return;
			}

			float orthographicSize = camera.orthographicSize; //get zoom amount

			// Get the fingers we want to use
			var fingers = Use.GetFingers(false);

			var pinchScale = LeanGesture.GetPinchScale(fingers, 0.0f);

			// A zero scale would make the reciprocal below infinite and push an infinite
			// orthographicSize into the camera.
			if(pinchScale == 0.0f)
            {
				UnityEngine.Debug.LogWarning("Fingers scale was 0, skipping ortho scaling");
				return;
            }

			// The size moves opposite to the finger spread. A scale of 1.25 turns a size of 10
			// into 8, so spreading the fingers zooms in.
			float orthographicSizeScale = 1.0f / pinchScale;

			// Make sure the scale is different before zooming
			if (orthographicSizeScale != 1.0f)
			{
				var screenCenter = LeanGesture.GetScreenCenter(fingers);

				camera.orthographicSize = orthographicSizeScale * orthographicSize; //update zoom amount
			}
		}

		/// <summary>
		/// Pushes this transform's screen point away from screenCenter by pinchScale. With center
		/// (100,100), point (150,100) and scale 2, the result is (200,100). The screen depth from
		/// WorldToScreenPoint is kept for the conversion back.
		/// </summary>
		protected virtual void Translate(float pinchScale, Vector2 screenCenter)
		{
			var oldCamera = LeanTouch.GetCamera(Camera, gameObject);

			if (oldCamera != null)
			{
				// Screen position of the transform
				var screenPosition = oldCamera.WorldToScreenPoint(transform.position);

				// Push the screen position away from the reference point based on the scale
				screenPosition.x = screenCenter.x + (screenPosition.x - screenCenter.x) * pinchScale;
				screenPosition.y = screenCenter.y + (screenPosition.y - screenCenter.y) * pinchScale;

				// Convert back to world space
				transform.position = oldCamera.ScreenToWorldPoint(screenPosition);
			}
			else
			{
				Debug.LogError("Failed to find camera. Either tag your cameras MainCamera, or set one in this component.", this);
			}
		}
	}
}
