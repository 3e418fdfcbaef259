/*
 * Drives the stage where a flat base is cut and built under each jaw model. Each frame while the
 * stage is active, Update reads each shown jaw's plane (base normal plus height-setter position)
 * into fields, feeds it to that jaw's plane-cut material and toggles the name letters.
 * cutAndBuildBase and regenerateBases run the heavy mesh work on a background thread that only
 * raises a flag. Update then finishes on the main thread by resetting milling base positions,
 * hiding the loader and firing the stored callback. All jaw access goes through the upper/lower
 * accessors, which yield only separated handlers when onlySeparatedJaws is set.
 */
using System.Collections.Generic;
using System.Threading;
using g3;
using ExtensionMethods;
using Lean.Gui;
using UnityEngine;
using UnityEngine.Events;

public abstract class AddBaseGeneralStageController : _StageController {
    static public readonly Vector3 PLANE_DEFAULT_POSITION = new Vector3(0, 100000, 0);
    public LeanToggle nameVisibilityToggle;
    static public readonly Vector3 PLANE_DEFAULT_NORMAL = Vector3.up;

    /// <summary>
    /// Last plane seen for each jaw, written by Update and setHeightPointsManually and read by the
    /// cutAndBuildBase worker thread.
    /// </summary>
    Vector3 upperPlanePos;
    Vector3 upperPlaneNor;
    Vector3 lowerPlanePos;
    Vector3 lowerPlaneNor;
    StateManager sm;

    Thread baseRebuildingThread;
    /// <summary>
    /// Set by the worker thread when a rebuild ends, then handled and cleared by Update, but only
    /// while the stage is active. A rebuild that ends during an inactive stage is finished on the
    /// next active frame.
    /// </summary>
    bool isBackgroundThreadDone = false;
    public UnityAction onBackgroundThreadDoneCallback;

    public abstract bool onlySeparatedJaws { get; }

    protected override bool isJawSwitchingOnlyVisual { 
            get {
                return true;
            }
        }

    private JawModelInitializer jawModelInitializer {
        get {
            return sm.jawModelInitializer;
        }
    }
    private GameObject loaderGO {
        get {
            return sm.loaderGO;
        }
    }

    /// <summary>
    /// Re-queried on every access. With onlySeparatedJaws, an upper jaw that exists but is not
    /// separated is treated as absent (null), so every caller skips it.
    /// </summary>
    private ModelHandler upperJawHandler {
        get {
            if (onlySeparatedJaws) {
                // try to get separate model
                var mh = jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER);

                // is it null?
                if (mh == null) {
                    return null;
                }

                // if not null return its handler.
                if (mh.isSeparated) {
                    return mh;
                } else {
                    return null;
                }
            } else {
                return jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER);
            }
        }
    }
    /// <summary>
    /// Same rule as upperJawHandler, applied to the lower jaw.
    /// </summary>
    private ModelHandler lowerJawHandler {
        get {
            if (onlySeparatedJaws) {
                // fetch mesh
                var mh = jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER);
                // is it null?
                if (mh == null) {
                    return null;
                }
                if (mh.isSeparated) {
                    return mh;
                } else {
                    return null;
                }
            } else {
                return jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER);
            }
        }
    }



    private void Start() {
        // Every jaw accessor reads through sm, so nothing that uses them can run before Start.
        sm = GetComponentInParent<StateManager>();
    }

    private void Update() {
        if (isStageActive) {
            if (upperJawHandler != null) {
                // Separated jaws get the gum variant of the plane-cut material, mirroring the
                // isSeparated split in setJawMaterial.
                Material planeCutHiddenMat = upperJawHandler.GetComponent<ModelColorizer>().planeCutHiddenMaterial;
                if (upperJawHandler.isSeparated) {
                    planeCutHiddenMat = upperJawHandler.GetComponent<ModelColorizer>().gumPlaneCutHiddenMaterial;
                }

                // The cut plane comes from the base normal and the height setter's world position.
                // cutAndBuildBase later cuts with the values cached here.
                upperPlaneNor = upperJawHandler.jawBase.planeNormal;
                upperPlanePos = upperJawHandler.jawBase.jawHeightSetterGO.transform.position;

                planeCutHiddenMat.SetVector("_PlaneNormal", (Vector4)(upperPlaneNor));
                planeCutHiddenMat.SetVector("_PlanePosition", (Vector4)(upperPlanePos));

                upperJawHandler.jawBase.lettersWithBase.SetActive(nameVisibilityToggle.On);
            }

            if (lowerJawHandler != null) {
                Material planeCutHiddenMat = lowerJawHandler.GetComponent<ModelColorizer>().planeCutHiddenMaterial;
                if (lowerJawHandler.isSeparated) {
                    planeCutHiddenMat = lowerJawHandler.GetComponent<ModelColorizer>().gumPlaneCutHiddenMaterial;

                }

                lowerPlaneNor = lowerJawHandler.jawBase.planeNormal;
                lowerPlanePos = lowerJawHandler.jawBase.jawHeightSetterGO.transform.position;

                planeCutHiddenMat.SetVector("_PlaneNormal", (Vector4)(lowerPlaneNor));
                planeCutHiddenMat.SetVector("_PlanePosition", (Vector4)(lowerPlanePos));

                lowerJawHandler.jawBase.lettersWithBase.SetActive(nameVisibilityToggle.On);
            }

            // Completion of regenerateBases or cutAndBuildBase on the main thread. Milling base
            // positions are reset on every jaw composite before the loader is hidden and the
            // callback runs.
            if (isBackgroundThreadDone) {
                foreach (var complex in jawModelInitializer.jawComposites) {
                    complex.resetMillingBasePosition(false);
                }
                loaderGO.SetActive(false);
                isBackgroundThreadDone = false;
                onBackgroundThreadDoneCallback?.Invoke();
            }
        }
    }

    // External control interface
    protected override void onBeginStage() {
        // Shows either only the separated models or all of them, in line with what the accessors
        // return.
        if (onlySeparatedJaws) {
            jawModelInitializer.showAllSeparated();
        } else { 
            jawModelInitializer.showAll();
        }

        // Each step is skipped for a missing jaw. Meshes are reloaded from the unbased mesh first,
        // and materials, gizmos, tooth end points and the floor are set up after that.
        upperJawHandler?.reloadMeshFromUnbasedSMesh();
        lowerJawHandler?.reloadMeshFromUnbasedSMesh();
        
        setJawMaterial(upperJawHandler);
        setJawMaterial(lowerJawHandler);

        upperJawHandler?.showGizmos();
        lowerJawHandler?.showGizmos();

        upperJawHandler?.refreshEndingPointsOfTeethForJawBase();
        lowerJawHandler?.refreshEndingPointsOfTeethForJawBase();

        upperJawHandler?.resetBaseFloorYPosition();
        lowerJawHandler?.resetBaseFloorYPosition();

        // For closed deformable gums the height setter is placed by the base itself.
        // buildBaseForHandler also only sets the floor Y for them instead of cutting.
        if(upperJawHandler != null && upperJawHandler.usesClosedDeformableGum) {
            upperJawHandler.jawBase.positionHeightSetterForClosedGum();
        }
        if (lowerJawHandler != null && lowerJawHandler.usesClosedDeformableGum) {
            lowerJawHandler.jawBase.positionHeightSetterForClosedGum();
        }
    }

    protected override void onEndStage() {
        jawModelInitializer.hideAll();


        upperJawHandler?.hideGizmos();
        lowerJawHandler?.hideGizmos();
    }

    /// <summary>
    /// Accepts null so onBeginStage can pass a missing jaw.
    /// </summary>
    private void setJawMaterial(ModelHandler mh) {
        if (mh == null) {
            return;
        }
        if (mh.isSeparated) {
            mh.GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.SEPARATED_PLANE_CUT_HIDDEN);

        } else {

            mh.GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.PLANE_CUT_HIDDEN);
        }
    }

    // External control interface
    public void setJawBasesEnabled(List<bool> isEnabled) {
        // NEW PATTERN SENSITIVE
        int i = 0;
        // Reads isEnabled by each handler's position in modelHandlers, and skipped handlers still
        // advance i, so the list needs one entry per handler. Entries for unseparated handlers are
        // ignored when onlySeparatedJaws is set. getJawBasesStateList builds its list in the same
        // order, so the two round-trip.
        jawModelInitializer.modelHandlers.ForEach(mh => {
            if (onlySeparatedJaws && mh.isSeparated || !onlySeparatedJaws) {
                mh.modelBaseEnabled = isEnabled[i];
            }
            i += 1;
        });
    }

    public List<bool> getJawBasesStateList() {
        List<bool> states = new List<bool>();
        // NEW PATTERN SENSITIVE
        jawModelInitializer.modelHandlers.ForEach(mh => {
            states.Add(mh.modelBaseEnabled);
        });
        return states;
    }

    public void regenerateBases(UnityEngine.Events.UnityAction callback) {
        onBackgroundThreadDoneCallback = callback;

        // Activity is sampled before the thread starts, because Unity object state such as
        // activeInHierarchy must be read on the main thread.
        bool upperIsActive = upperJawHandler != null && upperJawHandler.gameObject.activeInHierarchy;
        bool lowerIsActive = lowerJawHandler != null && lowerJawHandler.gameObject.activeInHierarchy;

        // Rebuilds only the base, with no cut. Lower is processed before upper, and each handler
        // is flagged for a mesh update once its base is built.
        Thread baseRebuildingThread = new Thread(() => {
            if (lowerIsActive) { 
                lowerJawHandler.rebuildBase();
                lowerJawHandler.readyToUpdateMesh = true;
            }
            if (upperIsActive) {
                upperJawHandler.rebuildBase();
                upperJawHandler.readyToUpdateMesh = true;
            }
            isBackgroundThreadDone = true;
        });
        // The loader stays visible until Update sees the done flag.
        loaderGO.SetActive(true);
        baseRebuildingThread.Start();
    }

    public void cutAndBuildBase(UnityEngine.Events.UnityAction callback) {
        onBackgroundThreadDoneCallback = callback;

        // Unlike regenerateBases, a jaw whose base is disabled is skipped entirely.
        bool upperIsActive = upperJawHandler != null &&
            upperJawHandler.gameObject.activeInHierarchy &&
            upperJawHandler.modelBaseEnabled;

        bool lowerIsActive = lowerJawHandler != null &&
            lowerJawHandler.gameObject.activeInHierarchy &&
            lowerJawHandler.modelBaseEnabled;

        Thread baseRebuildingThread = new Thread(() => {
            if (lowerIsActive) {
                // The plane fields are read on the worker thread, so they hold whatever Update or
                // setHeightPointsManually last stored.
                buildBaseForHandler(lowerJawHandler, lowerPlanePos, lowerPlaneNor);
            }
            if (upperIsActive) {
                buildBaseForHandler(upperJawHandler, upperPlanePos, upperPlaneNor);
            }
            isBackgroundThreadDone = true;
        });
        loaderGO.SetActive(true);
        baseRebuildingThread.Start();
    }

    /// <summary>
    /// Cuts the mesh at the plane and sets the floor to the plane's height. It then drops small
    /// loose parts, fills small holes and rebuilds the base. Finally it compacts the mesh and
    /// rebuilds foundation objects without collision. Closed deformable gums skip everything except
    /// the floor height.
    /// </summary>
    private void buildBaseForHandler(ModelHandler handler, Vector3 planePos, Vector3 planeNormal) {
        if (handler.usesClosedDeformableGum) {
            handler.setBaseFloorYPosition(planePos.y);
            handler.readyToUpdateMesh = true;
            return;
        }
        var cutter = new MeshPlaneCut(handler.dMesh, planePos, planeNormal);
        cutter.Cut();

        // Model cutting
        handler.setBaseFloorYPosition(planePos.y);
        var info = cleanModelInHandler(handler);

        // Base rebuild
        handler.rebuildBase();

        // Dmesh bakes for collision recomputes. 
        var compactionInfo = handler.compactDmesh(info.BaseToSubV, handler.isSeparated);
        // Collisionless bake
        handler.rebuildFoundationObjectsFromDmesh(false);

        // Guarded because current jaws use the Guma mesh to manage their vertices instead of the mesh im model handler.
        if (handler.isSeparated) {
            // Chains the cleanup's base-to-submesh vertex map with the compaction map, in that
            // order, so the gum deform map follows vertex indices through both renumberings.
            handler.recalculateJawCompositeGumDeformMap(new ChainedIndexMap(info.BaseToSubV, compactionInfo.MapV));
        }

        handler.readyToUpdateMesh = true;
    }

    private DSubmesh3 cleanModelInHandler(ModelHandler handler) {
        // The returned submesh carries the vertex map that buildBaseForHandler chains into the gum
        // deform map.
        var retv = handler.cleanModelFromLittleParts(true, true);
        handler.fillSmallHoles();

        return retv;
    }

    /// <summary>
    /// The tuple order is (lower, upper), the reverse of getHeightPoints. A missing jaw gives null.
    /// </summary>
    public (SMesh, SMesh) getCopiedSMeshes() {
        SMesh lowerSMesh = null;
        SMesh upperSMesh = null;
        if (lowerJawHandler != null) {
            lowerSMesh = new SMesh(lowerJawHandler.dMesh);
        }
        if (upperJawHandler != null) {
            upperSMesh = new SMesh(upperJawHandler.dMesh);
        }
        return (lowerSMesh, upperSMesh);
    }

    /// <summary>
    /// Keeps only the floor height, with x and z set to zero: a floorY of 12 gives (0, 12, 0).
    /// </summary>
    internal (Vector3? upper, Vector3? lower) getHeightPoints() {
        Vector3? upperPos = null;
        Vector3? lowerPos = null;
        if (upperJawHandler != null) {
            upperPos = new Vector3(0, upperJawHandler.jawBase.floorY, 0);
        }
        if (lowerJawHandler != null) {
            lowerPos = new Vector3(0, lowerJawHandler.jawBase.floorY, 0);
        }
        return (upperPos, lowerPos);
    }

    internal void setHeightPointsManually(Vector3? upperHeightPoint, Vector3? lowerHeightPoint) {
        // UnityEngine.Object's bool conversion treats a missing or destroyed handler as false. The
        // setter and the cached plane position change together, so a cut started before the next
        // Update already uses the new height.
        if (upperHeightPoint != null && upperJawHandler) {
            upperJawHandler.jawBase.jawHeightSetterGO.transform.position = upperHeightPoint.Value;
            upperPlanePos = upperHeightPoint.Value;
        }
        if (lowerHeightPoint != null && lowerJawHandler) {
            lowerJawHandler.jawBase.jawHeightSetterGO.transform.position = lowerHeightPoint.Value;
            lowerPlanePos = lowerHeightPoint.Value;

        }
    }
}
