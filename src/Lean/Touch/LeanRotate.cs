using UnityEngine;

namespace Lean.Touch
{
	/// <summary>This component allows you to manipulate the attached GameObject.</summary>
	[AddComponentMenu(LeanTouch.ComponentPathPrefix + "Lean Rotate")]
    public class LeanRotate : MonoBehaviour
    {
        /// <summary>
        /// Shared by every LeanRotate. While it is nonzero, rotation is suspended in both modes. It
        /// is reset to 0 once no finger touches the screen.
        /// </summary>
        public static int LeanRotateHoldCounter = 0;

		public float strength = 0.5f;

		/// <summary>The method used to find fingers to use with this component. See LeanFingerFilter documentation for more information.</summary>
		public LeanFingerFilter Use = new LeanFingerFilter(true);

		/// <summary>If you want this component to change smoothly over time, then this allows you to control how quick the changes reach their target value.
		/// -1 = Instantly change.
		/// 1 = Slowly change.
		/// 10 = Quickly change.</summary>
		[Tooltip("If you want this component to change smoothly over time, then this allows you to control how quick the changes reach their target value.\n\n-1 = Instantly change.\n\n1 = Slowly change.\n\n10 = Quickly change.")]
		public float Dampening = -1.0f;

		private float rotX = 0.0f;
		private float rotY = 0.0f;
		public bool ignoreFingersWithStylusTap;

		/// <summary>This is used to store the smoothly dragged value.</summary>
		[HideInInspector]
		[SerializeField]
		private Vector3 remainingTranslation;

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
			// With the flag on, the whole frame goes to the smoothed orbit and the direct-rotation
			// path below never runs.
			if (TeldezoFeatureFlags.SmoothOrbitCamera)
			{
				UpdateOrbit();
				return;
			}

			if (ignoreFingersWithStylusTap && KeyboardInputHandler.isAnyTouchFromStylus())
			{
				return;
			}

			// Get the fingers we want to use
			var fingers = Use.GetFingers(false);
			
			var screenDelta = LeanGesture.GetScreenDelta(fingers);

			if (screenDelta != Vector2.zero)
            {
				if(LeanSelectable.IsSelectedCount == 0)
                {
					if(LeanRotate.LeanRotateHoldCounter == 0) {
						// Perform the translation
						Rotate(screenDelta);
					}
                }
            }

			// Get t value
			var factor = LeanTouch.GetDampenFactor(Dampening, Time.deltaTime);

			// Lerp current value to zero
			Vector3.Lerp(remainingTranslation, Vector3.zero, factor);

			// Get all fingers, including ignored ones
			var allFingers = LeanTouch.GetFingers(false);

			// Counts ignored fingers too, so the hold counter is cleared only once every touch has
			// lifted.
			if (allFingers.Count == 0)
			{
				LeanRotate.LeanRotateHoldCounter = 0;
			}
		}

		/// <summary>
		/// The rotation is post-multiplied, so both axes are the camera's own, and this mode has no
		/// pitch limit. A delta of (10,0) at strength 0.5 turns 5 degrees about local up.
		/// </summary>
		private void Rotate(Vector2 screenDelta)
        {
			rotX = screenDelta.x * strength;
			rotY = screenDelta.y * strength;
			//use local rotation, so that camera is always facing the scene
			transform.localRotation *= Quaternion.AngleAxis(rotX, Vector3.up) * Quaternion.AngleAxis(rotY, Vector3.right);
		}

		// ---- Smooth orbit (TeldezoFeatureFlags.SmoothOrbitCamera) ----

		private float pendingYaw;
		private float pendingPitch;

		private float orbitYaw;
		private float orbitPitch;
		private float orbitRoll;
		private Quaternion orbitLastRotation;
		private bool orbitStateValid;
		private Camera orbitCamera;

		/// <summary>
		/// Forces a resync from the transform on the next orbit update, so no stale angles are
		/// applied.
		/// </summary>
		protected virtual void OnEnable()
		{
			pendingYaw = 0f;
			pendingPitch = 0f;
			orbitStateValid = false;
		}

		protected virtual void OnDisable()
		{
			pendingYaw = 0f;
			pendingPitch = 0f;
		}

		private void UpdateOrbit()
		{
			// True when stylus filtering is off or no stylus touch is present.
			var stylusWin = !ignoreFingersWithStylusTap || !KeyboardInputHandler.isAnyTouchFromStylus();

			// A rotation changed elsewhere by more than 0.05 degrees since the last write is
			// re-read, and any queued drag is dropped.
			if (!orbitStateValid || Quaternion.Angle(transform.rotation, orbitLastRotation) > 0.05f)
			{
				SyncOrbitStateFromTransform();
			}

			if (LeanSelectable.IsSelectedCount != 0 || LeanRotateHoldCounter != 0)
			{
				// Rotation is locked while a GameObject is selected or a fly button is held,
				// so dragging a GameObject along the surface never bends the view.
				pendingYaw = 0f;
				pendingPitch = 0f;
			}
			else if (stylusWin)
			{
				var screenDelta = LeanGesture.GetScreenDelta(Use.GetFingers(false));
				if (screenDelta != Vector2.zero)
				{
					// Degrees per pixel, independent of resolution. A flag value of 180 at 720
					// pixels gives 0.25 degrees per pixel, so a full-height drag turns 180
					// degrees.
					var scale = TeldezoFeatureFlags.OrbitDegreesPerViewportHeight / GetOrbitViewportHeight();
					// Undoes the roll so that the drag direction matches the direction on the
					// rolled view.
					var screenDeltaInCameraSpace = Quaternion.Euler(0f, 0f, -orbitRoll) * new Vector3(screenDelta.x, screenDelta.y, 0f);
					pendingYaw += screenDeltaInCameraSpace.x * scale;
					pendingPitch += screenDeltaInCameraSpace.y * scale;
				}
			}

			var anyFingers = LeanTouch.GetFingers(false, false, 0).Count > 0;
			ApplyPendingOrbit(anyFingers);

			// Not cleared while a filtered stylus touch is present.
			if (stylusWin && !anyFingers)
			{
				LeanRotateHoldCounter = 0;
			}
		}

		private void ApplyPendingOrbit(bool anyFingers)
		{
			// Last-resort guard: a NaN or infinite pending angle would poison the orbit
			// state and stay visible until the app is restarted.
			if (IsOrbitAngleBroken(pendingYaw) || IsOrbitAngleBroken(pendingPitch))
			{
				pendingYaw = 0f;
				pendingPitch = 0f;
			}

			if (pendingYaw == 0f && pendingPitch == 0f)
				return;

			// time.deltaTime is 0 when the game is paused via Time.timeScale = 0, so the
			// unscaled time keeps the orbit animation running while the UI is open.
			var dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

			// Exponential smoothing: roughly 37% of the pending offset remains after
			// 1 / DampingPerSec seconds; drag uses DampingPerSec, release uses ReleaseDamping.
			var damping = anyFingers
				? Mathf.Max(0.01f, TeldezoFeatureFlags.OrbitDampingPerSec)
				: Mathf.Max(0.01f, TeldezoFeatureFlags.OrbitReleaseDampingPerSec);
			// Damping 10 at 16 ms gives a step of about 0.148. The 0.1 s cap on dt bounds how much
			// a long frame applies, and the 0.01 minimum keeps the step above zero.
			var step = 1f - Mathf.Exp(-damping * dt);

			var applyYaw = pendingYaw * step;
			var applyPitch = pendingPitch * step;
			pendingYaw -= applyYaw;
			pendingPitch -= applyPitch;

			// Once the pending offset is tiny, the exponential would converge forever;
			// apply the remainder and stop the animation.
			if (Mathf.Abs(pendingYaw) < 0.01f)
			{
				applyYaw += pendingYaw;
				pendingYaw = 0f;
			}
			if (Mathf.Abs(pendingPitch) < 0.01f)
			{
				applyPitch += pendingPitch;
				pendingPitch = 0f;
			}

			// Hard pitch limit: the view can never tilt beyond the configured angle.
			// A pitch that is already beyond the limit (old camera file) is left untouched
			// instead of being slammed back to the limit.
			var limit = Mathf.Abs(TeldezoFeatureFlags.OrbitPitchLimitDeg);
			var newPitch = orbitPitch + applyPitch;
			// Limit 80 with the current pitch at 85 allows the range -80..85, so the pitch may
			// come back toward the limit but never go further out.
			var clampedPitch = Mathf.Clamp(newPitch, Mathf.Min(-limit, orbitPitch), Mathf.Max(limit, orbitPitch));
			if (clampedPitch != newPitch)
			{
				// Drops the rest of the pitch so it does not press against the limit on every
				// frame.
				pendingPitch = 0f;
			}

			var newYaw = orbitYaw + applyYaw;
			// Skips the transform write when nothing moved.
			if (newYaw == orbitYaw && clampedPitch == orbitPitch)
				return;

			orbitYaw = newYaw;
			orbitPitch = clampedPitch;

			if (orbitYaw > 360f || orbitYaw < -360f)
			{
				// The remainder keeps its sign: 370 becomes 10 and -370 becomes -10.
				orbitYaw %= 360f;
			}

			transform.rotation = Quaternion.Euler(orbitPitch, orbitYaw, orbitRoll);
			// Stored so that the 0.05-degree check only catches changes made elsewhere.
			orbitLastRotation = transform.rotation;
		}

		private void SyncOrbitStateFromTransform()
		{
			var rotation = transform.rotation;

			pendingYaw = 0f;
			pendingPitch = 0f;

			// NaN guard: a NaN component rebuilt into the transform would freeze the
			// orbit animation permanently (NaN stays NaN), so fall back to identity.
			if (IsOrbitAngleBroken(rotation.x) || IsOrbitAngleBroken(rotation.y) || IsOrbitAngleBroken(rotation.z) || IsOrbitAngleBroken(rotation.w))
			{
				orbitPitch = 0f;
				orbitYaw = 0f;
				orbitRoll = 0f;
				orbitLastRotation = Quaternion.identity;
				orbitStateValid = true;
				return;
			}

			// The camera yaws around the world Y axis and pitches around its own local X axis,
			// so pitch and yaw follow from the camera's forward direction, and the roll is
			// whatever twist is left over.
			var forward = rotation * Vector3.forward;
			// The clamp keeps float drift beyond ±1 from turning Asin into NaN. A forward.y of
			// -0.5 gives a pitch of 30, looking down.
			orbitPitch = -Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
			orbitYaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;

			var twist = Quaternion.Inverse(Quaternion.Euler(orbitPitch, orbitYaw, 0f)) * rotation;
			// The twist is a rotation about local Z, and its angle is 2·atan2(z, w).
			orbitRoll = NormalizeOrbitAngle(2f * Mathf.Atan2(twist.z, twist.w) * Mathf.Rad2Deg);
			orbitLastRotation = rotation;
			orbitStateValid = true;
		}

		/// <summary>
		/// Maps into -180..180: 350 becomes -10 and 540 becomes 180.
		/// </summary>
		private static float NormalizeOrbitAngle(float degrees)
		{
			degrees %= 360f;
			if (degrees > 180f)
			{
				degrees -= 360f;
			}
			else if (degrees < -180f)
			{
				degrees += 360f;
			}
			return degrees;
		}

		private static bool IsOrbitAngleBroken(float degrees)
		{
			return float.IsNaN(degrees) || float.IsInfinity(degrees);
		}

		private float GetOrbitViewportHeight()
		{
			if (orbitCamera == null)
			{
				// Cached after the first find. Inactive children are searched first, then
				// Camera.main is used.
				orbitCamera = GetComponentInChildren<Camera>(true);
				if (orbitCamera == null)
				{
					orbitCamera = Camera.main;
				}
			}

			// A height under 64 pixels is treated as unusable, falling back to Screen.height and
			// then to 720.
			var height = orbitCamera != null ? orbitCamera.pixelHeight : 0;
			if (height < 64)
			{
				height = Screen.height;
			}
			if (height < 64)
			{
				// No viewport found (e.g. editor-only edge cases): still too small to
				// divide by, so fall back to HD720.
				height = 720;
			}
			return height;
		}
	}
}
