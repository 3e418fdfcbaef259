/*
 * Holds one tooth's separation settings for a jaw: a center point, a long axis vector, and the
 * size and threshold of an expansion sphere. Setting the center creates red point and sphere
 * preview objects on first use from the parent stage controller's templates under the control
 * points group, and the long axis arrow is created the same way when its visual is updated.
 * selectFlow hands these values to the model graph's flow selection. Saving writes the four values
 * under keys built from the jaw and point indices, and loading reads them back and rebuilds the
 * visuals.
 */
using System.Collections.Generic;
using g3;
using UnityEngine;

public class ToothSeparationPoint : IWorkspaceLoadable {
    private SeparationToothPointsSelectionStageController reference;
    private GameObject controlPointsGroupGO;
    public ModelHandler modelHandler;
    public GameObject longAxisGO;
    public GameObject middlePointGO;
    public GameObject expansionCoreGO;
    /// <summary>
    /// Used as the preview sphere's uniform scale and, halved, as the radius passed to flow
    /// selection; 5 gives a radius of 2.5.
    /// </summary>
    public float expansionCoreSize = 5.0f;
    public float expansionThreshold = 0.0015f;
    public Vector3 longAxisVector;
    public Vector3 centerPointPos;
    /// <summary>
    /// These optional directions and posteriorBoost are passed unchanged to flowSelect and are
    /// neither saved nor loaded here.
    /// </summary>
    public Vector3d? posteriorDir;
    public Vector3d? toothAxisUp;
    public int jawIndex = -1;
    public int separationPointIndex = -1;

    public float posteriorBoost = 1f;

    public ToothSeparationPoint(SeparationToothPointsSelectionStageController parent, ModelHandler modelHandler,
        GameObject controlPointsGroupGO, int jawIndex, int separationPointIndex) {
        reference = parent;
        this.modelHandler = modelHandler;
        this.controlPointsGroupGO = controlPointsGroupGO;
        this.jawIndex = jawIndex;
        this.separationPointIndex = separationPointIndex;
    }

    /// <summary>Smaže ToothSeparationPoint, včetně vizuální reprezentace</summary>
    public void deletePoints() {
        // The fields are cleared after Destroy so the next setCenterPoint or updateLongAxisVisual
        // call creates fresh objects instead of reusing destroyed ones.
        GameObject.Destroy(middlePointGO);
        GameObject.Destroy(expansionCoreGO);
        GameObject.Destroy(longAxisGO);
        longAxisGO = null;
        middlePointGO = null;
        expansionCoreGO = null;
    }
    /**
     * Nastaví polohu spheru pro zadání do expanzní koule, vytvoří expanzní kouli a nastaví na ní velikost
     */
    public void setCenterPoint(Vector3 pos, Vector3 longAxisV) {
        // You can set the same position multiple times
        if (middlePointGO == null) {
            // Each instance is created once and afterwards only repositioned, so repeated calls
            // add no duplicates.
            middlePointGO = GameObject.Instantiate(reference.pointTemplateGO, new Vector3(),
                Quaternion.identity, controlPointsGroupGO.transform);
            middlePointGO.GetComponent<MeshRenderer>().material.color = Color.red;
        }

        if (expansionCoreGO == null) {
            expansionCoreGO = GameObject.Instantiate(reference.expansionSpherePreviewTemplateGO,
                new Vector3(), Quaternion.identity, controlPointsGroupGO.transform);
            // The size is applied only at creation; changing expansionCoreSize later does not
            // rescale a sphere that already exists.
            expansionCoreGO.transform.localScale = new Vector3(expansionCoreSize, expansionCoreSize,
                expansionCoreSize);
        }

        middlePointGO.transform.localPosition = pos;
        expansionCoreGO.transform.localPosition = pos;
        // Positions are local to the control points group, and centerPointPos is stored in that
        // same local form.
        centerPointPos = pos;
        longAxisVector = longAxisV;
    }

    public void updateLongAxisVisual() {
        // Uses the stored center and axis, so setCenterPoint should have run first; the arrow is
        // turned to face along longAxisVector.
        setLongAxis(centerPointPos, Quaternion.LookRotation(longAxisVector));
    }

    private void setLongAxis(Vector3 pos, Quaternion rot) {
        if (longAxisGO == null) {
            longAxisGO = GameObject.Instantiate(reference.arrowTemplateGO, new Vector3(),
                Quaternion.identity, controlPointsGroupGO.transform);
            longAxisGO.GetComponent<MeshRenderer>().material.color = Color.red;
        }

        // You can set the same position multiple times
        longAxisGO.transform.localPosition = pos;
        // The rotation is set in world space while the position is local to the group.
        longAxisGO.transform.rotation = rot;
    }

    public List<Vrtx> selectFlow(List<List<Vrtx>> otherFlows,
        HashSet<int> excludedVertexIds = null,
        List<Vector3d> neighborBallCenters = null, List<float> neighborBallRadii = null,
        bool stopAtMeshBoundary = false) {
        // The center is converted to double precision for the model graph; excluded vertices and
        // neighbour balls are passed straight through.
        return modelHandler.modelGraph.flowSelect(
            (Vector3d)centerPointPos,
            expansionCoreSize / 2,
            expansionThreshold,
            excludedVertexIds,
            neighborBallCenters,
            neighborBallRadii,
            stopAtMeshBoundary,
            posteriorDir,
            toothAxisUp,
            posteriorBoost);
    }

    /**
     * Name of data stored for this point with the given name appended, see @param append
     */
    private string getVisDataName(string append) {
        // Example: jaw 0, point 3 and "centerPointPos" give
        // "ToothSeparationPoint:0,3/centerPointPos", so values stay apart as long as each index
        // pair is unique.
        return "ToothSeparationPoint:" + jawIndex + "," + separationPointIndex + "/" + append;
    }

    public void saveDataToStream(VisFileWriter vfw) {
    }

    /// <summary>
    /// Writes the same four keys that loadStructureFromStream reads back.
    /// </summary>
    public void saveStructureToStream(VisFileWriter vfw) {
        vfw.write(expansionCoreSize, getVisDataName("ExpansionCoreSize"));
        vfw.write(expansionThreshold, getVisDataName("ExpansionThreshold"));
        vfw.write(centerPointPos, getVisDataName("centerPointPos"));
        vfw.write(longAxisVector, getVisDataName("longAxisVector"));
    }

    public void loadDataFromStream(VisFileReader vfr) {
    }

    public void loadStructureFromStream(VisFileReader vfr) {
        expansionCoreSize = vfr.readFloat(getVisDataName("ExpansionCoreSize"));
        expansionThreshold = vfr.readFloat(getVisDataName("ExpansionThreshold"));
        centerPointPos = vfr.readVector3(getVisDataName("centerPointPos"));
        longAxisVector = vfr.readVector3(getVisDataName("longAxisVector"));
        // Rebuilds the point, sphere and arrow visuals from the loaded values; the sphere takes
        // the loaded size only if it did not exist yet.
        setCenterPoint(centerPointPos, longAxisVector);
        updateLongAxisVisual();
    }

    public void prepareSync() {
    }

    public void finishLoadingAsync() {
    }
}
