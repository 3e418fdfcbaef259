/*
 * Runs the stage where the user picks three points on one jaw to define an occlusal plane, then
 * aligns all jaws to it. prepareStage takes the upper jaw, or the lower one if there is no upper,
 * shows its plane controls and subscribes onJawClicked to its click detector; onEndStage
 * unsubscribes and hides them. Clicks add or move points through abstract actions supplied by
 * subclasses. getAlignTransformation turns the three points into a shift and rotation.
 * rebuildAsyncWithCallback applies these to every handler on a worker thread while clicks are off,
 * and Update finishes the job on the main thread.
 */
using System;
using System.Threading;
using ExtensionMethods;
using g3;
using Lean.Touch;
using UnityEngine;
using UnityEngine.Events;

public abstract class OcclusalPlaneGeneralStageController : _StageController {
    /// <summary>
    /// Set from the chosen jaw's modelIndex in prepareStage.
    /// </summary>
    public int selectedJawIndex = -1;
    /// <summary>
    /// A value of -1 means no point is selected. Set by onOcclusalPlanePointSelected and reset by
    /// deselectOcclusalPlanePoint.
    /// </summary>
    public int selectedOcclusalPointIndex = -1;
    private ModelPreciseClickDetector assignedClickDetector;


    private ModelHandler mh;
    public JawModelInitializer jawModelInitializer;

    private OcclusalPlane occlusalPlane;

    public GameObject movePointPanel;
    public ButtonRecolorer applyButton;
    private GameObject occlusalPlaneGO;

    Thread modelBuildingThread;
    public GameObject upperJawTextInfo;
    public GameObject lowerJawTextInfo;
    /// <summary>
    /// Raised by the worker thread. Update handles it on the main thread, even when the stage is
    /// inactive.
    /// </summary>
    bool onRebuildThreadDone = false;
    UnityAction afterRebuildCallback;
    public GameObject loaderGO;
    protected ApplicationAction applicationAction;
    /// <summary>
    /// Subclasses decide how an add or move request coming from a click is carried out.
    /// </summary>
    public abstract void addOcclusalPointAction(Vector3 pos);
    public abstract void moveOcclusalPointAction(int selectedIndex, Vector3 oldPos, Vector3 pos);
    protected override bool isJawSwitchingOnlyVisual {
        get {
            return true;
        }
    }

    public override string stageName {
        get {
            return "OcclusalPlaneStageController";
        }
    }
    void Start() {
        applicationAction = GetComponentInParent<ApplicationAction>();
    }
    protected override void onBeginStage() {
        prepareStage();
    }
    protected override void onEndStage() {
        // A different stage uses precise click detector.
        assignedClickDetector.clickEventTap.RemoveListener(onJawClicked);

        mh.GetComponent<JawComposite>().occlusalPlaneGroupGO.SetActive(false);
        upperJawTextInfo.SetActive(false);
        lowerJawTextInfo.SetActive(false);

        jawModelInitializer.hideAll();
    }
    public void prepareStage() {
        mh = jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER);
        if (mh != null) {
            mh.gameObject.SetActive(true);
            upperJawTextInfo.SetActive(true);
        } else {
            // Falls back to the lower jaw, which must then exist.
            mh = jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER);
            mh.gameObject.SetActive(true);
            lowerJawTextInfo.SetActive(true);
        }
        selectedJawIndex = mh.modelIndex;
        occlusalPlaneGO = mh.GetComponent<JawComposite>().getOcclusalPlaneControlObject();
        occlusalPlane = occlusalPlaneGO.GetComponent<OcclusalPlane>();

        // Gives the plane a way back to this controller.
        occlusalPlane.occlusalPlaneStageController = this;

        mh.GetComponent<JawComposite>().occlusalPlaneGroupGO.SetActive(true);
        assignedClickDetector = mh.GetComponent<ModelPreciseClickDetector>();
        
        // Let this controller handle clicks on the model for adding occlusal points.
        assignedClickDetector.clickEventTap.AddListener(onJawClicked);

        // Points kept from an earlier visit can already be complete, so Apply is enabled right
        // away.
        if (occlusalPlane.points.Count == 3) {
            applyButton.setAsBlue();
            applyButton.GetComponent<Lean.Gui.LeanButton>().enabled = true;
        }
    }

    public void onJawClicked(RayHitInfo hitInfo) {
        // With no selection, a click adds a point until three exist, and later clicks are ignored.
        // With a selection, the click moves that point to the hit position and passes its old
        // position along.
        if (selectedOcclusalPointIndex == -1) {
            if (occlusalPlane.points.Count < 3) {
                addOcclusalPointAction((Vector3)hitInfo.pos);
            }
        } else {
            Vector3 oldPos = occlusalPlane.points[selectedOcclusalPointIndex].transform.position;
            moveOcclusalPointAction(selectedOcclusalPointIndex, oldPos, (Vector3)hitInfo.pos);
        }
    }
    public void addOcclusalPlanePoint(Vector3 pos) {
        occlusalPlaneGO.GetComponent<OcclusalPlane>().attachPoint(pos);
    }

    public void removeLastOcclusalPlanePoint() {
        int indexOfRemovedElement = occlusalPlaneGO.GetComponent<OcclusalPlane>().deleteLastPoint();
        // deleteLastPoint returns the removed index, and a selection at or past it no longer names
        // a valid point. For example, with three points and point 2 selected, removal returns 2
        // and the selection is cleared.
        if (selectedOcclusalPointIndex >= indexOfRemovedElement) {
            deselectOcclusalPlanePoint();
        }
    }

    public void moveOcclusalPlanePoint(int index, Vector3 pos) {
        occlusalPlane.points[index].transform.position = pos;
    }

    public void onOcclusalPlanePointSelected(int index) {
        // Only one point is highlighted at a time.
        if (selectedOcclusalPointIndex != -1) {
            occlusalPlane.dehighlightPoint(selectedOcclusalPointIndex);
        }
        selectedOcclusalPointIndex = index;
        occlusalPlane.highlightPoint(index);
        movePointPanel.SetActive(true);
    }

    public void deselectOcclusalPlanePoint() {
        occlusalPlane.dehighlightPoint(selectedOcclusalPointIndex);
        selectedOcclusalPointIndex = -1;
        movePointPanel.SetActive(false);
    }

    public void rebuildAsyncWithCallback(Vector3 shiftVector, Quaternion rotation, bool posBeforeRot, UnityAction callback) {
        // NEW PATTERN-SENSITIVE
        jawModelInitializer.modelHandlers.ForEach(mh => {
            // Click detection stays off on every jaw until Update sees the rebuild finish, so no
            // points can be placed while meshes change.
            mh.GetComponent<ModelPreciseClickDetector>().enabled = false;
        });
        afterRebuildCallback = callback;
        loaderGO.SetActive(true);
        modelBuildingThread = new Thread(() => {
            rebuildMethod(shiftVector, rotation, posBeforeRot);
            onRebuildThreadDone = true;
        }
        );
        modelBuildingThread.Start();
    }

    public void setAsAligned() {
        // NEW PATTERN-SENSITIVE
        jawModelInitializer.modelHandlers.ForEach(mh => {
            mh.isAlignedByOcclusalBase = true;
        });
    }
    public void unsetAsAligned() {
        // NEW PATTERN-SENSITIVE
        jawModelInitializer.modelHandlers.ForEach(mh => {
            mh.isAlignedByOcclusalBase = false;
        });
    }
    private void rebuildMethod(Vector3 shiftVector, Quaternion rotation, bool posBeforeRot) {
        // NEW PATTERN-SENSITIVE
        jawModelInitializer.modelHandlers.ForEach(mh => {
            // Runs on the worker thread: each handler is transformed and its foundation objects
            // are rebuilt without collision. readyToUpdateMesh is set later by Update.
            mh.applyTransform(shiftVector, rotation, posBeforeRot);
            mh.rebuildFoundationObjectsFromDmesh(false);
        });
    }

    public void setJawBaseEnabled(bool isJawBaseEnabled) {
        // NEW PATTERN-SENSITIVE
        jawModelInitializer.modelHandlers.ForEach(mh => {
            mh.modelBaseEnabled = isJawBaseEnabled;
        });
    }

    public void setTextEnabled() {
        foreach (ModelHandler mh in jawModelInitializer.modelHandlers) {
            // Each handler gets its own text-with-base object carrying the patient name. The
            // object is parented here and reset to the world origin with no rotation before it is
            // passed to the jaw base.
            string textToWrite = GetComponentInParent<WorkspaceLoader>().getPatientName();
            mh.letterCreator.textToWrite = textToWrite;
            GameObject letterWithBase = mh.letterCreator.createTextWithBase(true);
            letterWithBase.transform.SetParent(transform);
            letterWithBase.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            mh.jawBase.addText(letterWithBase, textToWrite);
        }
    }

    public (Vector3 shiftVector, Quaternion rotation) getAlignTransformation() {
        // Centroid of the three points, which becomes the alignment origin.
        Vector3 planePointsMid = (occlusalPlane.points[0].transform.position + occlusalPlane.points[1].transform.position +
            occlusalPlane.points[2].transform.position) / 3;
        Plane plane = new Plane(occlusalPlane.points[0].transform.position,
            occlusalPlane.points[1].transform.position, occlusalPlane.points[2].transform.position);
        // The normal is flipped if it points more than 90 degrees away from up, so the tilt never
        // turns the jaw upside down.
        if (Vector3.Angle(plane.normal, Vector3.up) > 90f) {
            plane.Flip();
        }
        Quaternion rotation = Quaternion.FromToRotation(plane.normal, Vector3.up);
        Vector3 rotatedPointZero = rotation * occlusalPlane.points[0].transform.position;
        Vector3 rotatedPlanePointMid = rotation * planePointsMid;
        // After tilting, the direction from the centroid to point 0 is flattened onto XZ, and the
        // yaw that turns it onto forward is measured. For points (0,0,1), (1,0,-1) and (-1,0,-1),
        // the centroid is (0,0,-1/3) and the normal is already up, so there is no tilt; the
        // direction (0,0,4/3) is already forward, so the yaw is 0.
        float angle = Vector3.SignedAngle(((Vector3f)(rotatedPointZero - rotatedPlanePointMid)) * new Vector3f(1, 0, 1), Vector3.forward, Vector3.up);
        Quaternion rotationFinal = Quaternion.Euler(0, angle, 0);
        // The shift moves the centroid to the origin. The rotation applies the tilt first and then
        // the yaw.
        return (-planePointsMid, rotationFinal * rotation);
    }


    void Update() {
        // Marks each handler ready for a mesh update and turns clicking back on, hides the loader,
        // then invokes the callback once and clears it.
        if (onRebuildThreadDone) {
            // Make models Ready to be updated
            // NEW PATTERN SENSITIVE
            jawModelInitializer.modelHandlers.ForEach(mh => {
                mh.readyToUpdateMesh = true;
                mh.GetComponent<ModelPreciseClickDetector>().enabled = true;
            });

            loaderGO.SetActive(false);
            onRebuildThreadDone = false;
            afterRebuildCallback?.Invoke();
            afterRebuildCallback = null;
        }

        if (isStageActive) {
            // Apply is enabled only when exactly three points exist.
            if (occlusalPlane.points.Count == 3) {
                applyButton.setAsBlue();
                applyButton.GetComponent<Lean.Gui.LeanButton>().enabled = true;
            } else {
                applyButton.setAsDisabled();
                applyButton.GetComponent<Lean.Gui.LeanButton>().enabled = false;
            }
        }
    }
}
