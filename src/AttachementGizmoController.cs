/*
 * Keeps references to a gizmo's target, axis arrows, rotation handle and camera, looks the camera
 * up by its MainCamera tag at start, and shows or hides the gizmo by toggling its own GameObject.
 */
using UnityEngine;

public class AttachementGizmoController : MonoBehaviour
{
	[SerializeField]
	public GameObject currentTarget;
	[SerializeField]
	public GameObject XArrow;
	[SerializeField]
	public GameObject YArrow;
	[SerializeField]
	public GameObject ZRotate;

	[SerializeField]
	public Transform cameraTranform;

    public float hiddingAngle = 30;

    void Start()
	{
		GameObject cameraGO = GameObject.FindGameObjectWithTag("MainCamera");
		cameraTranform = cameraGO != null ? cameraGO.transform : null;
		// A missing camera only logs a warning and leaves cameraTranform null.
		if (cameraTranform == null)
		{
			Debug.LogWarning("could not find camera with tag MainCamera");
		}
	}

    public void setGizmoVisible(bool visible)
    {
        this.gameObject.SetActive(visible);
    }
}
