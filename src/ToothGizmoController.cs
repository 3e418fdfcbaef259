/*
 * Keeps a transform gizmo readable from the camera and points its drag handles at the selected
 * teeth. Each frame Update measures the angle between the camera direction and each local axis. An
 * axis seen nearly end-on has its arrow hidden, along with the rotate handles and planes of the
 * other two axes, and a summary GizmoVisibility value is stored for getGizmoVisibility.
 * setTargetToChildren hands the target list to the rotate, axis-move and plane-move handlers found
 * under this object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Lean.Touch;
using UnityEngine;
using UnityEngine.EventSystems;

public class ToothGizmoController : MonoBehaviour
{

    public List<GameObject> currentTargets;

    public GameObject XArrow;
    public GameObject YArrow;
    public GameObject ZArrow;

    public GameObject XRotate;
    public GameObject YRotate;
    public GameObject ZRotate;

    public GameObject XPlane;
    public GameObject YPlane;
    public GameObject ZPlane;

    /// <summary>
    /// When false, Update leaves the rotate handles in whatever active state they already have.
    /// </summary>
    public Boolean isRotationEnabled = true;
    public Transform cameraTranform;
    [SerializeField]
    private Vector3 cameraAngle = Vector3.zero;

    GizmoVisibility visibility;

    /// <summary>
    /// The tolerance in degrees around 90 within which an axis counts as perpendicular to the
    /// camera direction.
    /// </summary>
    public float hiddingAngle = 30;

    // Start is called before the first frame update
    void Start()
    {
        cameraTranform = GameObject.FindGameObjectWithTag("MainCamera").transform;
        if (cameraTranform == null) {
            UnityEngine.Debug.LogWarning("could not find camera with tag MainCamera");
        }

    }

    // Update is called once per frame
    void Update()
    {
        // Without a camera, the handles keep their last visibility.
        if(cameraTranform == null)
        {
            return;
        }


        Vector3 pos = this.gameObject.transform.position;
        Vector3 dirvec = (cameraTranform.position - pos);

        // Vector3.Angle returns 0..180. Each axis is flipped by the sign of the matching world
        // component of the direction, so 90 means the camera line is perpendicular to that axis.
        // With an unrotated gizmo and the camera straight above, x = z = 90 and y = 0, so only the
        // first block below matches.
        float anglex = Vector3.Angle(dirvec, transform.right * getSignedOne(dirvec.x));
        float angley = Vector3.Angle(dirvec, transform.up * getSignedOne(dirvec.y));
        float anglez = Vector3.Angle(dirvec, transform.forward * getSignedOne(dirvec.z));
        cameraAngle = new Vector3(anglex, angley, anglez);


        Boolean enableXAngle = false;
        Boolean enableYAngle = false;
        Boolean enableZAngle = false;

        Boolean enableXRotJ = false;
        Boolean enableYRotJ = false;
        Boolean enableZRotJ = false;

        // Each block covers the camera lying near one axis, with the other two angles near 90: Y
        // here, then Z, then X. That axis's arrow is hidden along with the other two axes' rotate
        // handles and planes, and the flags combine when several blocks match.
        if ((Mathf.Abs(90 - cameraAngle.x) < hiddingAngle && Mathf.Abs(90 - cameraAngle.z) < hiddingAngle))
        {
            enableYAngle = true;

            enableXRotJ = true;
            enableZRotJ = true;
        }

        if ((Mathf.Abs(90 - cameraAngle.x) < hiddingAngle && Mathf.Abs(90 - cameraAngle.y) < hiddingAngle))
        {
            enableZAngle = true;

            enableXRotJ = true;
            enableYRotJ = true;
        }

        if ((Mathf.Abs(90 - cameraAngle.y) < hiddingAngle && Mathf.Abs(90 - cameraAngle.z) < hiddingAngle))
        {
            enableXAngle = true;

            enableZRotJ = true;
            enableYRotJ = true;
        }

        XArrow.SetActive(!enableXAngle);
        YArrow.SetActive(!enableYAngle);
        ZArrow.SetActive(!enableZAngle);


        if (isRotationEnabled)
        {
        XRotate.SetActive(!enableXRotJ);
        YRotate.SetActive(!enableYRotJ);
        ZRotate.SetActive(!enableZRotJ);

        }

        XPlane.SetActive(!enableXRotJ);
        YPlane.SetActive(!enableYRotJ);
        ZPlane.SetActive(!enableZRotJ);

        // Visibility changes only when at most one arrow is hidden; with two or three hidden, it
        // keeps the previous frame's value.
        if (!enableXAngle && !enableYAngle && !enableZAngle)
        {
            visibility = GizmoVisibility.ALL;

        }
        else if (enableXAngle && !enableYAngle && !enableZAngle)
        {
            visibility = GizmoVisibility.BLUE_GREEN;
        }
        else if (!enableXAngle && enableYAngle && !enableZAngle)
        {
            visibility = GizmoVisibility.BLUE_RED;

        }
        else if (!enableXAngle && !enableYAngle && enableZAngle)
        {
            visibility = GizmoVisibility.RED_GREEN;
        }



    }

    /// <summary>
    /// Zero counts as positive.
    /// </summary>
    float getSignedOne(float number)
    {
        if (number >= 0)
        {
            return 1;
        }

        return -1;
    }

    /// <summary>
    /// Every target must carry a ToothRotateHelper; otherwise an error is logged and the previous
    /// targets stay. An empty list passes the check: rotate handlers then keep their old targets,
    /// while move and plane handlers get empty lists.
    /// </summary>
    public void setTargetToChildren(List<GameObject> targets)
    {

        if (!targets.All((GameObject target) => {

            return checkTargetProperties(target);
        }))
        {

            UnityEngine.Debug.LogError("settet target should have ToothRotateHelper a Transform components");
            return;
        }

        currentTargets = targets;

        // Rotate handlers use either the single-target fields or the list fields, and the pair not
        // in use is set to null.
        if (targets.Count == 1)
        {

            GameObject target = targets[0];
            DragRotateToothAroundAxis[] roties = this.gameObject.GetComponentsInChildren<DragRotateToothAroundAxis>();
            foreach (DragRotateToothAroundAxis rotate in roties)
            {
                rotate.targetTransform = target.GetComponent<Transform>();
                rotate.toothRotateHelper = target.GetComponent<ToothRotateHelper>();
                rotate.targetTransforms = null;
                rotate.targetRotateHelpers = null;
            }
        }
        else if (targets.Count > 1)
        {

            DragRotateToothAroundAxis[] roties = this.gameObject.GetComponentsInChildren<DragRotateToothAroundAxis>();
            foreach (DragRotateToothAroundAxis rotate in roties)
            {
                rotate.targetTransform = null;
                rotate.toothRotateHelper = null;
                rotate.targetTransforms = targets.Select((GameObject target) => {

                    return target.GetComponent<Transform>();
                }).ToList<Transform>();
                rotate.targetRotateHelpers = targets.Select((GameObject target) => {

                    return target.GetComponent<ToothRotateHelper>();
                }).ToList<ToothRotateHelper>();
            }

        }


        // Move and plane handlers always get a list, even for a single target.
        LeanDragTranslateAlongAxis[] moves = this.gameObject.GetComponentsInChildren<LeanDragTranslateAlongAxis>();
        foreach (LeanDragTranslateAlongAxis move in moves) {
            move.targetTransforms = targets.Select((GameObject target) => {

                return target.GetComponent<Transform>();
            }).ToList<Transform>();
        }

        LeanDragTranslateAlongPlane[] planes = this.gameObject.GetComponentsInChildren<LeanDragTranslateAlongPlane>();
        foreach (LeanDragTranslateAlongPlane plane in planes)
        {
            plane.targetTransforms = targets.Select((GameObject target) => {

                return target.GetComponent<Transform>();
            }).ToList<Transform>();
        }

    }

    /// <summary>
    /// Every GameObject has a Transform, so the result depends on the ToothRotateHelper lookup.
    /// </summary>
    Boolean checkTargetProperties(GameObject target)
    {
        Transform targetTransform = target.GetComponent<Transform>();
        ToothRotateHelper toothHelper = target.GetComponent<ToothRotateHelper>();

        return targetTransform != null && toothHelper != null;
    }

    public GizmoVisibility getGizmoVisibility()
    {
        return this.visibility;
    }
}
