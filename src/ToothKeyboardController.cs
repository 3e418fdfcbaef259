/*
 * Moves or rotates a set of tooth transforms from keyboard axes each frame, then reports each
 * finished gesture to the callback delegate as one record. Update chooses rotation when the option
 * key is held or translation is disabled, and translation otherwise. Both handlers build a
 * direction from this object's right, up and forward vectors, each kept or dropped by how closely
 * it lines up with the main camera's axes. The first frame with nonzero movement snapshots the
 * begin state and sets a pressed flag. handleActionSaving waits until no axis is active, clears
 * the flag and passes begin and end states to the callback. setTargetToChildren must run before
 * Update, because the handlers use the input handler, gizmo controller and transforms it stores.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ToothKeyboardController : MonoBehaviour
{

    [Header("Public properties")]
    public float translationSpeed=0.5f;

    public float rotationSpeed=10f;

    public bool rotationEnabled=true;

    public bool translationEnabled=true;

    public float translationMaxAngle=40f;


     /// <summary>
     /// Local positions captured at the start of a gesture, in the same order as teethTransfoms and
     /// teethIndexes, and read back when the gesture is recorded.
     /// </summary>
     List<Vector3> moveMultipleBeginPositions=new List<Vector3>();
    List<Quaternion> rotateMultipleBeginRotations=new List<Quaternion>();

    private KeyboardInputHandler keyboardInputHandler;

    private List<(int, int)> teethIndexes;

    private List<Transform> teethTransfoms;

    private ToothGizmoController toothGizmoController;

    private ToothRotateHelper toothRotateHelper;

    JawModelInitializer.ToothActionPerformedDelegate callbackDelegate=null;
    JawModelInitializer.JawActionPerformedDelegate jawCallbackDelegate=null;

    /// <summary>
    /// Set on the first frame of a translation gesture and cleared once all axes are released, so
    /// the begin snapshot is not overwritten while keys stay held.
    /// </summary>
    private bool isMovingPressed = false;

    private bool isRotationPressed = false;

    /// <summary>
    /// Begin pose for a rotation gesture when exactly one tooth is selected; gestures on several
    /// teeth use the lists instead.
    /// </summary>
    Vector3 beginSinglePosition;
    Quaternion beginSingleRotation;
    void Update()
    {
        // The option key only forces rotation; with translation disabled, plain axis input also
        // rotates.
        if(keyboardInputHandler.isHoldingOption()==true && rotationEnabled==true)
        {
            handleRotationMovement();
        }
        else if(translationEnabled == true)
        {
              handleTranslationMovement();
        }
        else if(rotationEnabled==true)
        {
            handleRotationMovement();
        }

        // Runs after the movement step every frame, so the first frame in which no axis is active
        // closes whichever gesture was in progress.
        handleActionSaving();
    }

    public void setTargetToChildren(KeyboardInputHandler keyboardInputHandler,
    List<GameObject> targetGameObjects,List<(int, int)> teethIndexes,
    ToothGizmoController toothGizmoController,ToothRotateHelper toothRotateHelper ,JawModelInitializer.ToothActionPerformedDelegate callbackDelegate,JawType jawType=JawType.upper)
    {
      // Transforms keep list order, which must match teethIndexes entry by entry for the recording
      // callbacks.
      this.teethTransfoms=targetGameObjects.Select(go => go.transform).ToList();
      this.teethIndexes=teethIndexes;
      this.toothRotateHelper=toothRotateHelper;
      this.keyboardInputHandler=keyboardInputHandler;
      this.toothGizmoController=toothGizmoController;
      this.callbackDelegate=callbackDelegate;
      this.jawCallbackDelegate=jawCallbackDelegate;
    }


    private void handleTranslationMovement()
    {
        Vector3 movement=Vector3.zero;

        Vector3 cameraRight=transform.right;
        Vector3 cameraForward=transform.forward;
        Vector3 cameraUp=transform.up;

        GizmoVisibility gizmoVisibility=toothGizmoController.getGizmoVisibility();

        // Only the ALL gizmo mode translates; any other visibility leaves movement at zero, so
        // nothing is moved or recorded.
        switch(gizmoVisibility)
        {
            case GizmoVisibility.ALL:
                // A local axis contributes only when it lies within translationMaxAngle of the
                // camera's up or right vector, with sign +1, or -1 when nearly opposite. With 40
                // degrees, an axis 30 degrees from camera up gives +1, 150 degrees gives -1, and
                // 90 degrees gives 0, which drops that axis.
                movement+=getUpMovement(cameraUp)*(cameraUp)*keyboardInputHandler.isHoldingUpDownAxis();
                movement+=getRightMovement(cameraUp)*(cameraUp)*keyboardInputHandler.isHoldingLeftRight();
                movement+=getUpMovement(cameraRight)*(cameraRight)*keyboardInputHandler.isHoldingUpDownAxis();
                movement+=getRightMovement(cameraRight)*(cameraRight)*keyboardInputHandler.isHoldingLeftRight();
                movement+=getUpMovement(cameraForward)*(cameraForward)*keyboardInputHandler.isHoldingUpDownAxis();
                movement+=getRightMovement(cameraForward)*(cameraForward)*keyboardInputHandler.isHoldingLeftRight();
            break;
        }

        if(movement.magnitude>0)
        {
            if(isMovingPressed==false)
            {
                isMovingPressed=true;
                // Taken once per gesture and before the first displacement, so the recorded start
                // is the pose before any move.
                moveMultipleBeginPositions=teethTransfoms.Select(toothTransform=>toothTransform.localPosition).ToList();
            }

            teethTransfoms.ForEach(toothTransform =>
            {
                        // Every tooth gets the same offset, scaled by translationSpeed and
                        // Time.deltaTime so the speed does not depend on frame rate.
                        toothTransform.localPosition+=translationSpeed*Time.deltaTime*movement;
           });


           // Called on every frame that has movement, separately from the single record written on
           // release.
           callbackDelegate?.onToothChanged();
        }

    }


    private void handleRotationMovement()
    {
        Vector3 movement=Vector3.zero;

        Vector3 cameraRight=transform.right;
        Vector3 cameraForward=transform.forward;
        Vector3 cameraUp=transform.up;

        GizmoVisibility gizmoVisibility=toothGizmoController.getGizmoVisibility();


        switch(gizmoVisibility)
        {
            // In each gizmo mode, left/right drives one fixed axis without any check, while
            // up/down drives the other two axes only where they line up with the camera's right
            // vector.
            case GizmoVisibility.BLUE_GREEN:
                movement+=cameraRight*keyboardInputHandler.isHoldingLeftRight();
                movement+=getRightMovement(cameraForward)*cameraForward*keyboardInputHandler.isHoldingUpDownAxis();
                movement+=getRightMovement(cameraUp)*cameraUp*keyboardInputHandler.isHoldingUpDownAxis();
                break;
            case GizmoVisibility.BLUE_RED:
                movement+=cameraUp*keyboardInputHandler.isHoldingLeftRight();
                movement+=getRightMovement(cameraRight)*cameraRight*keyboardInputHandler.isHoldingUpDownAxis();
                movement+=getRightMovement(cameraForward)*cameraForward*keyboardInputHandler.isHoldingUpDownAxis();
                break;
            case GizmoVisibility.RED_GREEN:
                movement+=cameraForward*(keyboardInputHandler.isHoldingLeftRight());
                movement+=getRightMovement(cameraRight)*cameraRight*keyboardInputHandler.isHoldingUpDownAxis();
                movement+=getRightMovement(cameraUp)*cameraUp*keyboardInputHandler.isHoldingUpDownAxis();
                break;
        }

        if(movement.magnitude>0)
        {
            if(isRotationPressed==false)
            {
                isRotationPressed=true;
                // One tooth stores its pose in the scalar fields and several teeth fill the lists;
                // handleActionSaving branches on the same count.
                if(teethTransfoms.Count==1)
                {
                    beginSinglePosition=teethTransfoms.Select(toothTransform=>toothTransform.localPosition).First();
                    beginSingleRotation=teethTransfoms.Select(toothTransform=>toothTransform.localRotation).First();
                }else
                {
                    moveMultipleBeginPositions=teethTransfoms.Select(toothTransform=>toothTransform.localPosition).ToList();
                    rotateMultipleBeginRotations=teethTransfoms.Select(toothTransform=>toothTransform.localRotation).ToList();
                }

            }
            teethTransfoms.ForEach((toothTransfom)=>
            {
                // toothRotateHelper applies the rotation from the combined movement vector with a
                // per-frame step of rotationSpeed times Time.deltaTime.
                toothRotateHelper.rotateTooth(toothTransfom,movement,rotationSpeed*Time.deltaTime);
            });


            callbackDelegate?.onToothChanged();
        }
    }


    private void handleActionSaving()
    {
        // Nothing is recorded while any axis is still held, so a whole key hold becomes one
        // action.
        bool hasReleasedButton=keyboardInputHandler.isAnyAxisActive()==false;

        if(hasReleasedButton==false)
        {
            return;
        }

        if(isMovingPressed==true)
        {
            isMovingPressed=false;
            // The Select is lazy, and copying it into a new List below reads the end positions at
            // this point; the begin list is copied as well.
            var endMoveMultipleBeginPositions=teethTransfoms.Select(toothTransform=>toothTransform.localPosition);
            callbackDelegate?.recordMoveMultipleTeeth(teethIndexes,new List<Vector3>(moveMultipleBeginPositions),new List<Vector3>(endMoveMultipleBeginPositions));
        }

        if(isRotationPressed==true)
        {
        isRotationPressed=false;
        // Branches on count as the begin snapshot did; with one tooth, the first index pair is
        // passed as two separate values.
        if(teethTransfoms.Count==1)
        {
          Vector3 moveSingleEndPosition=teethTransfoms.Select(toothTransform=>toothTransform.localPosition).First();
          Quaternion rotateSingleEndRotation=teethTransfoms.Select(toothTransform=>toothTransform.localRotation).First();
          callbackDelegate?.recordMoveAndRotateTooth(teethIndexes[0].Item1,teethIndexes[0].Item2,beginSinglePosition,moveSingleEndPosition,beginSingleRotation,rotateSingleEndRotation);
        }else
        {
          var moveMultipleEndPositions=teethTransfoms.Select(toothTransform=>toothTransform.localPosition);
          var rotateMultipleEndRotations=teethTransfoms.Select(toothTransform=>toothTransform.localRotation);
          callbackDelegate?.recordMoveAndRotationMultipleTeeth(teethIndexes,new List<Vector3>(moveMultipleBeginPositions),new List<Vector3>(moveMultipleEndPositions),new List<Quaternion>(rotateMultipleBeginRotations),new List<Quaternion>(rotateMultipleEndRotations));

        }
      }
    }

    int getUpMovement(Vector3 direction)
    {
      Vector3 cameraUpVector = Camera.main.transform.up;
      return getMovememtFromAngle(direction,cameraUpVector);
    }

    int getRightMovement(Vector3 direction)
    {
      Vector3 cameraRightVector = Camera.main.transform.right;
      return getMovememtFromAngle(direction,cameraRightVector);
    }

    /// <summary>
    /// Returns +1 when direction is within translationMaxAngle of cameraDirerction, -1 when within
    /// that margin of the opposite direction, else 0. Vector3.Angle ranges from 0 to 180, so with
    /// 40 the bands are below 40 and above 140, with 0 in between.
    /// </summary>
    int getMovememtFromAngle(Vector3 direction,Vector3 cameraDirerction)
    {
      float angle=Vector3.Angle(direction,cameraDirerction);
      if(angle<translationMaxAngle)
      {
        return 1;
      }
      if(angle>(180f-translationMaxAngle))
      {
        return -1;
      }
      return 0;
    }

}
