/*
 * Each frame, sets the target's local scale on all three axes to its distance from the camera
 * found at Start, times additionalScale.
 */
using UnityEngine;
 
public class DistanceBaseScaler : MonoBehaviour {
	public Transform targetTransform;
	public double additionalScale = 1;
	
	private Camera mainCamera;
	
	void Start() {
		mainCamera = Camera.main;
	}

	void Update() {
		targetTransform.localScale = (Vector3)(g3.Vector3d.One * ((g3.Vector3d)targetTransform.position).Distance((g3.Vector3d)mainCamera.transform.position) * additionalScale);
	}
}
