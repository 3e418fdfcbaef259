/*
 * Runs a trim stage on the upper and lower jaw meshes with three tools: camera movement, a
 * straight plane cut drawn as a line on screen, and a free-hand loop drawn with a finger. The
 * touch handlers fill point1/point2 or the free-hand path lists. When the finger lifts, they pass
 * the result to the subclass through CallSetCuttingPlane or CallSetFreeHandPath. The slow mesh
 * work (finding faces inside the loop, cutting, restoring and rebuilding meshes) runs on worker
 * threads, which write their results into fields and raise isBackgroundThreadDone. Update on the
 * main thread then hides the loader, applies recolored triangles and runs
 * onBackgroundThreadDoneCallback. Loading stores the saved plane, path and modes and sets
 * fromLoad, so they are applied only when onBeginStage runs after loadStructureFromStream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Lean.Touch;
using g3;
using UnityEngine.Events;
using System.Threading;
using UnityEngine.UI;




/// <summary>
/// Subclasses implement CallSetFreeHandPath and CallSetCuttingPlane, which onFingerUp calls when a
/// gesture ends. They can override endStageModelCleaningEnabled to skip fixReturningVertexes and
/// fillSmallHoles in rebuildMethod.
/// </summary>
public abstract class TrimGeneralStageController : _StageController
{
    //Plane - free hand trim bundle
    public class PlaneSettingBundle
    {
        /// <summary>
        /// Each pair holds a previous and a current value of the plane position, the plane normal
        /// and the two line end points. The constructor copies its eight arguments into them in the
        /// same order.
        /// </summary>
        public Vector3 previousPlanePos, planePos;
        public Vector3 previousPlaneNormal, planeNormal;
        public Vector3 pLinePos1, linePos1;
        public Vector3 pLinePos2, linePos2;

        public PlaneSettingBundle(Vector3 previousPlanePos, Vector3 planePos, Vector3 previousPlaneNormal, Vector3 planeNormal, Vector3 pLinePos1, Vector3 linePos1, Vector3 pLinePos2, Vector3 linePos2)
        {
            this.previousPlanePos = previousPlanePos;
            this.planePos = planePos;
            this.previousPlaneNormal = previousPlaneNormal;
            this.planeNormal = planeNormal;
            this.pLinePos1 = pLinePos1;
            this.linePos1 = linePos1;
            this.pLinePos2 = pLinePos2;
            this.linePos2 = linePos2;
        }
    }

    /// <summary>
    /// planePosition and planeNormal start at this position and PLANE_DEFAULT_NORMAL, and
    /// switchToDrawCut resets them to the same pair.
    /// </summary>
    public static readonly Vector3 PLANE_DEFAULT_POSITION = new Vector3(0, 100000, 0);
    public static readonly Vector3 PLANE_DEFAULT_NORMAL = Vector3.up;
    public enum TrimMode
    {
        CAMERA, PLANE_CUT, DRAW_CUT
    };


    /// <summary>
    /// The tool that currently receives touch input. switchToCameraMove changes only this field, so
    /// visibleTool keeps the last cutting tool while the camera moves.
    /// </summary>
    [HideInInspector]
    public TrimMode mode;
    /// <summary>
    /// The last cutting tool selected. applyLoadedData reruns the free-hand recolor whenever this
    /// is DRAW_CUT, even if mode is CAMERA.
    /// </summary>
    [HideInInspector]
    public TrimMode visibleTool;

    //Panels and Images
    public GameObject pointTemplateGO;
    public Image lineImage;

    /// <summary>
    /// Screen positions taken from finger.ScreenPosition in plane-cut mode: point1 on finger down,
    /// point2 on slide and finger up. setLineImageAttributes draws the line between them, and
    /// calculateCutMaterialPlane derives the plane from them.
    /// </summary>
    [HideInInspector]
    public Vector3 point1;
    [HideInInspector]
    public Vector3 point2;

    /// <summary>
    /// Snapshot of the plane and line taken in onFingerDown before each new plane gesture
    /// overwrites them.
    /// </summary>
    protected Vector3 pPoint1, pPoint2, pPlaneN, pPlaneP;

    /// <summary>
    /// Points relative to freeHandUILine in canvas units, used only to draw the loop on screen.
    /// </summary>
    public List<Vector2> freeHandPathVisual = new List<Vector2>();
    /// <summary>
    /// Finger positions in pixels relative to the camera viewport origin. They are tested against
    /// mesh vertices projected with freeHandWorldToScreenMatrix, and they are saved and loaded.
    /// </summary>
    public List<Vector2d> freeHandPathCompute = new List<Vector2d>();
    /// <summary>
    /// onFingerDown stores the old path list here before clearFreeDrawPaths replaces the lists, so
    /// that list stays as it was.
    /// </summary>
    public List<Vector2d> previousFreeHandPathCompute = new List<Vector2d>();
    /// <summary>
    /// World-to-clip matrix used to project every vertex when the loop is tested.
    /// setFreeHandLoopAndColorize sets it, and it is saved and loaded with the path.
    /// </summary>
    public Matrix4x4 freeHandWorldToScreenMatrix = Matrix4x4.identity;

    protected Vector3 planeNormal = PLANE_DEFAULT_NORMAL;
    protected Vector3 planePosition = PLANE_DEFAULT_POSITION;

    //Free hand drawing support
    private float cameraW = 2388, cameraH = 1668;
    /// <summary>
    /// cameraW and cameraH start at 2388x1668. onFingerDown in DRAW_CUT and applyLoadedData replace
    /// them with Camera.main pixel size, and the viewport fields here with the camera rect.
    /// </summary>
    private float viewportW = 1, viewportH = 1;

    /// <summary>
    /// Fractions of the screen at which the camera rect starts. addFreeDrawPoint uses them to shift
    /// finger positions to the viewport origin.
    /// </summary>
    private float viewportX = 0.0f, viewportY = 0.0f;

    //Handlers of upper and lower jaws
    private ModelHandler upperJawHandler;
    /// <summary>
    /// Either handler may be null when that jaw has no model. The code here checks for null before
    /// touching either one.
    /// </summary>
    private ModelHandler lowerJawHandler;

    //Game object holding JawModelInitializer
    public JawModelInitializer jawModelInitializer;

    //Stage UI elements
    public ButtonRecolorer doneButton;
    public GameObject panelMoveCamera;
    public GameObject panelPlaneCut;
    public GameObject panelDrawCut;
    /// <summary>
    /// Shown from finger down in DRAW_CUT. It is hidden on every finger up while the stage is
    /// active.
    /// </summary>
    public GameObject freeHandUILine;
    public Canvas parentCanvas;

    //Support thread instances and flags for manipulating with model
    private bool isFreeHandDrawing = false;
    /// <summary>
    /// Holds the worker started by rebuildAsyncWithCallback.
    /// </summary>
    private Thread baseRebuildingThread;
    /// <summary>
    /// Worker threads set this as their last step. Update polls it on the main thread, clears it
    /// and runs the callback.
    /// </summary>
    private bool isBackgroundThreadDone = false;
    /// <summary>
    /// Each async method replaces this before starting its thread, so only the callback set last
    /// runs when the flag is seen.
    /// </summary>
    public UnityAction onBackgroundThreadDoneCallback;

    /// <summary>
    /// Activated when a background job starts and deactivated by Update when the job reports
    /// completion.
    /// </summary>
    public GameObject loaderGO;


    /// <summary>
    /// Whether each jaw had its base enabled on stage entry. onBeginStage turns the base off, and
    /// onEndStage and rebuildAsyncWithCallback restore these values.
    /// </summary>
    private bool upperHasActiveBase, lowerHasActiveBase;

    //Free hand drawing color support
    int[] upperInactiveFaces;
    /// <summary>
    /// Flat triangle lists, three vertex indices per triangle, filled on a worker thread by
    /// findFreeDrawRecolorFaces. Update assigns the inactive list to submesh 0 and the active list
    /// to submesh 1.
    /// </summary>
    int[] upperActiveFaces;
    int[] lowerInactiveFaces;
    int[] lowerActiveFaces;

    //The user has just picked his free hand trim, so the trimming model must be updated
    private bool readyToRecolor = false;

    //Proper save loads. Load method gets executed before jawModel initialization.
    //So we return this once we finish loading...
    private bool fromLoad = false;


    //Reactions to user input: (onFingerDown, onFingerSlide, onFingerUp)

    protected virtual bool endStageModelCleaningEnabled { get { return true; } }

    /// <summary>
    /// Receives cam.projectionMatrix * cam.worldToCameraMatrix taken at finger up.
    /// </summary>
    protected abstract void CallSetFreeHandPath(Matrix4x4 cameraMatrix);
    protected abstract void CallSetCuttingPlane();





    /// <summary>
    /// Main-thread loop. It pushes the plane to the materials, finishes background jobs, redraws
    /// the free-hand line, and applies triangle lists computed off-thread, because the mesh is only
    /// changed here.
    /// </summary>
    private void Update()
    {
        if (isStageActive)
        {
            //Always calculate plane normal so its render callback is up to date.
            setCutMaterialPlane();
            

            if (isBackgroundThreadDone)
            {
                loaderGO.SetActive(false);
                // Cleared before the callback runs, so a job the callback starts can raise the
                // flag again without it being reset afterwards.
                isBackgroundThreadDone = false;

                
                onBackgroundThreadDoneCallback();
            }

            //Show the new free drawing line
            if (isFreeHandDrawing)
                freeHandUILine.GetComponent<UILineRenderer>().setPoints(freeHandPathVisual.ToArray());



            // Set by the preview thread together with the face arrays. Mesh SetTriangles runs here
            // on the main thread, not on that thread.
            if (readyToRecolor)
            {
                if (upperJawHandler != null)
                {
                    upperJawHandler.GetComponent<MeshFilter>().mesh.SetTriangles(upperInactiveFaces, 0);
                    upperJawHandler.GetComponent<MeshFilter>().mesh.SetTriangles(upperActiveFaces, 1);
                }

                if (lowerJawHandler != null)
                {
                    lowerJawHandler.GetComponent<MeshFilter>().mesh.SetTriangles(lowerInactiveFaces, 0);
                    lowerJawHandler.GetComponent<MeshFilter>().mesh.SetTriangles(lowerActiveFaces, 1);
                }
                

                readyToRecolor = false;
            }
        }
    }


    /// <summary>
    /// Records whether each jaw had a base, turns the base off and shows both jaws. It then either
    /// starts in camera mode or applies data stored by loadStructureFromStream.
    /// </summary>
    protected override void onBeginStage()
    {
        Debug.Log("Begin stage trim: " + cameraW + "x" + cameraH + " , Res: ");

        //Find both model handlers
        upperJawHandler = jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER);
        lowerJawHandler = jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER);

        if (upperJawHandler != null)
        {
            upperHasActiveBase = upperJawHandler.modelBaseEnabled;
            upperJawHandler.modelBaseEnabled = false;
            jawModelInitializer.setJawVisible(ModelHandler.ModelJawType.UPPER);
        }

        if (lowerJawHandler != null)
        {
            lowerHasActiveBase = lowerJawHandler.modelBaseEnabled;
            lowerJawHandler.modelBaseEnabled = false;
            jawModelInitializer.setJawVisible(ModelHandler.ModelJawType.LOWER);
        }

        // fromLoad is cleared before applying, so a later stage entry without a new load takes the
        // standard flow.
        if (!fromLoad)
        {
            //Standard flow
            visibleTool = TrimMode.CAMERA;
            switchToCameraMove();
        }
        else
        {
            //We are loading. Load routine waits until the stage is fully initialized, so everything is where it should be.
            fromLoad = false;
            applyLoadedData();
        }
    }

    /// <summary>
    /// Re-reads the camera size and viewport because the saved path pixels are compared against
    /// them. It restores the saved mode's panels and materials. Entering DRAW_CUT this way also
    /// resets the plane to its default.
    /// </summary>
    private void applyLoadedData()
    {
        //Give camera size. Also give it viewport information
        cameraW = Camera.main.pixelWidth;
        cameraH = Camera.main.pixelHeight;
        viewportX = Camera.main.rect.x;
        viewportY = Camera.main.rect.y;
        viewportW = Camera.main.rect.width;
        viewportH = Camera.main.rect.height;

        switch (mode)
        {
            case TrimMode.CAMERA:
                switchToCameraMove();
                break;
            case TrimMode.DRAW_CUT:
                switchToDrawCut();
                break;
            case TrimMode.PLANE_CUT:
                switchToPlaneCut();
                break;
        }

        if (visibleTool == TrimMode.DRAW_CUT)
        {
            // Re-highlights the loaded loop with the loaded matrix. The empty callback is all
            // Update runs when this job finishes.
            setFreeHandLoopAndColorize(freeHandPathCompute, freeHandWorldToScreenMatrix, () => { });
        }
    }

    /// <summary>
    /// Puts each jaw back to the plain color scheme and the base state it had on entry, then hides
    /// all jaws.
    /// </summary>
    protected override void onEndStage()
    {
        Debug.Log("end stage distance");

        //Turn back the jawmodules. Remember active base from previous stage.
        if (upperJawHandler != null)
        {
            //This is from color trim
            singleColor(upperJawHandler);

            upperJawHandler.modelBaseEnabled = upperHasActiveBase;
        }

        if (lowerJawHandler != null)
        {
            singleColor(lowerJawHandler);

            lowerJawHandler.modelBaseEnabled = lowerHasActiveBase;
        }

        jawModelInitializer.hideAll();
    }

    /// <summary>
    /// Reads each value by name, sets the plane and line through setPlaneManually, and marks the
    /// stage so that the next onBeginStage applies the loaded mode and path.
    /// </summary>
    public override void loadStructureFromStream(VisFileReader vfr)
    {
        Vector3 p1 = vfr.readVector3(getVisDataName("Point1"));
        Vector3 p2 = vfr.readVector3(getVisDataName("Point2"));
        Vector3 pPos = vfr.readVector3(getVisDataName("PlanePosition"));
        Vector3 pNorm = vfr.readVector3(getVisDataName("PlaneNormal"));
        
        freeHandPathCompute = vfr.readListVector2d(getVisDataName("FreeHandPathCompute"));
        freeHandWorldToScreenMatrix = vfr.readMatrix4x4(getVisDataName("FreeHandWorldToScreenMatrix"));

        //Modes
        mode = (TrimMode)vfr.readInt(getVisDataName("Mode"));
        visibleTool = (TrimMode)vfr.readInt(getVisDataName("VisibleTool"));

        setPlaneManually(pPos, pNorm, p1, p2);

        fromLoad = true;
    }
    /// <summary>
    /// Writes the same names that loadStructureFromStream reads: line points, plane, free-hand
    /// matrix and path, and both modes as ints.
    /// </summary>
    public override void saveStructureToStream(VisFileWriter vfw)
    {
        vfw.write(point1, getVisDataName("Point1"));
        vfw.write(point2, getVisDataName("Point2"));
        vfw.write(planePosition, getVisDataName("PlanePosition"));
        vfw.write(planeNormal, getVisDataName("PlaneNormal"));

        vfw.write(freeHandWorldToScreenMatrix, getVisDataName("FreeHandWorldToScreenMatrix"));
        vfw.write(freeHandPathCompute, getVisDataName("FreeHandPathCompute"));

        //Modes
        vfw.write((int)mode, getVisDataName("Mode"));
        vfw.write((int)visibleTool, getVisDataName("VisibleTool"));
    }

    //Setting the loop in free hand drawing mode
    public void setFreeHandLoopAndColorize(List<Vector2d> vectors, Matrix4x4 transformMatrix, UnityAction callback)
    {
        //Set the callback
        onBackgroundThreadDoneCallback = callback;

        // Null checks are taken on the main thread before the worker starts. Unlike the crop
        // methods, this includes a jaw that is present but hidden.
        bool upperIsActive = upperJawHandler != null;
        bool lowerIsActive = lowerJawHandler != null;



        // The caller's list is kept, not copied, and the worker reads this field and the matrix
        // field.
        freeHandPathCompute = vectors;
        //Set transformation matrix
        freeHandWorldToScreenMatrix = transformMatrix;


        //Find the faces - this takes for a while, so put it on background thread
        Thread freeHandPreviewThread = new Thread(() =>
        {

            // Lower jaw first, then upper. Each call also replaces that handler's dMesh with a
            // compacted copy.
            if (lowerIsActive)
                findFreeDrawRecolorFaces(lowerJawHandler, out lowerInactiveFaces, out lowerActiveFaces);

            if (upperIsActive)
                findFreeDrawRecolorFaces(upperJawHandler, out upperInactiveFaces, out upperActiveFaces);


            //The conclusion... (Main thread will assign it to mesh)
            readyToRecolor = true;
            // readyToRecolor is raised before the done flag, so the arrays are applied no later
            // than the frame in which the callback runs.
            isBackgroundThreadDone = true;
        });

        loaderGO.SetActive(true);
        freeHandPreviewThread.Start();
    }

    /// <summary>
    /// Runs every frame from Update. It copies the current plane into each handler's plane-cut
    /// highlight material through the _PlaneNormal and _PlanePosition properties.
    /// </summary>
    private void setCutMaterialPlane()
    {
        jawModelInitializer.modelHandlers.ForEach((mh) =>
        {
            Material planeMaterialInstance = mh.GetComponent<ModelColorizer>().planeCutHighlightMaterial;
            planeMaterialInstance.SetVector("_PlaneNormal", planeNormal);
            planeMaterialInstance.SetVector("_PlanePosition", planePosition);
        });
    }

    /// <summary>
    /// The normal is the cross product of the camera's forward direction and the world line, so the
    /// plane contains the view direction and shows on screen as the drawn line. The normal is not
    /// normalized, and it is zero when both points map to the same world point.
    /// </summary>
    private void calculateCutMaterialPlane()
    {
        Vector3 worldPoint1 = Camera.main.ScreenToWorldPoint(point1);
        Vector3 worldPoint2 = Camera.main.ScreenToWorldPoint(point2);

        planeNormal = Vector3.Cross(Camera.main.transform.forward, worldPoint2 - worldPoint1);
        planePosition = worldPoint1;

        g3.Plane3d pl = new g3.Plane3d(planeNormal, planePosition);
        // WhichSide is the sign of n·0 − n·p. With n=(0,1,0) and p=(0,−5,0) this gives +5, so the
        // normal flips to (0,−1,0). The origin then never lies on the positive side.
        if (pl.WhichSide(g3.Vector3d.Zero) > 0)
        {
            planeNormal *= -1;
        }
    }

    /// <summary>
    /// Sets the line points and plane directly, as used by loading and by switchToDrawCut. The line
    /// image is hidden but resized anyway, so it is correct when onFingerDown in PLANE_CUT shows it
    /// again.
    /// </summary>
    public void setPlaneManually(Vector3 planePos, Vector3 planeNormal, Vector3 linePos1, Vector3 linePos2)
    {
        point1 = linePos1;
        point2 = linePos2;

        this.planePosition = planePos;
        this.planeNormal = planeNormal;

        //Disable lineImage
        lineImage.gameObject.SetActive(false);

        //Set lime IMage attributes
        setLineImageAttributes();
    }

    /// <summary>
    /// The width is the screen distance divided by the canvas scale, which gives canvas units. The
    /// angle runs from +x to the line around z. For point1 (100,100), point2 (100,300) and scale 2,
    /// the width is 100 and the angle is 90.
    /// </summary>
    private void setLineImageAttributes()
    {
        //Calculate image width directly from lineImage points
        float width = Vector3.Distance(point1, point2) / parentCanvas.transform.localScale.x;


        //Calculate the visible line rotation with positive Y axis
        float angle = Vector3.SignedAngle(Vector3.right, point2 - point1, Vector3.forward);

        //Assign (rectTransform changes width by pivot. Put it in center)

        lineImage.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        lineImage.transform.SetPositionAndRotation(point1, Quaternion.AngleAxis(angle, Vector3.forward));
    }

    /*
     *  Methods to calculate, setup and update free hand drawing handling.
     * */

    //Adding (onFingerDown, onFingerSlide, onFingerUp)

    public void switchToCameraMove()
    {
        // Only mode and the panels change. visibleTool and the jaw materials stay as the last
        // cutting tool left them.
        panelMoveCamera.SetActive(true);
        panelDrawCut.SetActive(false);
        panelPlaneCut.SetActive(false);

        mode = TrimMode.CAMERA;
    }

    /// <summary>
    /// Switches the panels, makes plane cut both the input tool and the visible tool, and gives
    /// each present jaw the plane-highlight color scheme.
    /// </summary>
    public void switchToPlaneCut()
    {
        panelMoveCamera.SetActive(false);
        panelPlaneCut.SetActive(true);
        panelDrawCut.SetActive(false);

        mode = TrimMode.PLANE_CUT;
        visibleTool = TrimMode.PLANE_CUT;

        setMaterialsToPlaneCut();
    }

    /// <summary>
    /// Switches to the free-hand panel and duo color scheme. It then parks the plane at its default
    /// with zero line points, so the plane highlight from a previous plane cut is reset.
    /// </summary>
    public void switchToDrawCut()
    {
        panelMoveCamera.SetActive(false);
        panelPlaneCut.SetActive(false);
        panelDrawCut.SetActive(true);

        mode = TrimMode.DRAW_CUT;
        visibleTool = TrimMode.DRAW_CUT;

        setMaterialsToFreeHandCut();

        setPlaneManually(PLANE_DEFAULT_POSITION, PLANE_DEFAULT_NORMAL, Vector3.zero, Vector3.zero);
    }

    /// <summary>
    /// Applies the plane-cut color scheme to each jaw that has a handler.
    /// </summary>
    private void setMaterialsToPlaneCut()
    {
        if (upperJawHandler != null)
        {
            planeCutMaterials(upperJawHandler);
        }

        if (lowerJawHandler != null)
        {
            planeCutMaterials(lowerJawHandler);
        }
    }

    private void setMaterialsToFreeHandCut()
    {
        if (upperJawHandler != null)
        {
            freeHandCutMaterials(upperJawHandler);
        }

        if (lowerJawHandler != null)
        {
            freeHandCutMaterials(lowerJawHandler);
        }
    }




    /*
     * The proxy methods
     * */
    //Plane cut section
    public void performPlaneCutCrop(UnityAction callback)
    {
        // Only jaws reported visible by their visibility controller are cut. Missing handlers
        // count as not visible through the null-conditional fallback.
        onBackgroundThreadDoneCallback = callback;

        bool upperIsActive = upperJawHandler?.isJawVisibleByVisibilityController() ?? false;
        bool lowerIsActive = lowerJawHandler?.isJawVisibleByVisibilityController() ?? false;

        Thread cropThread = new Thread(() =>
        {
            if (lowerIsActive)
            {
                // The cut is followed by removal of small parts and hole filling. The mesh is then
                // replaced by a compacted copy before the rendering objects are rebuilt and the
                // handler is flagged to update its mesh.
                MeshPlaneCut pl = new MeshPlaneCut(lowerJawHandler.dMesh, planePosition, planeNormal);
                pl.Cut();
                lowerJawHandler.cleanModelFromLittleParts(false, true);
                lowerJawHandler.fillSmallHoles();

                lowerJawHandler.dMesh = new DMesh3(lowerJawHandler.dMesh, true, true, true, true);
                lowerJawHandler.rebuildFoundationObjectsFromDmesh(false);
                lowerJawHandler.readyToUpdateMesh = true;
            }

            if (upperIsActive)
            {
                MeshPlaneCut pl = new MeshPlaneCut(upperJawHandler.dMesh, planePosition, planeNormal);
                pl.Cut();
                upperJawHandler.cleanModelFromLittleParts(false, true);
                upperJawHandler.fillSmallHoles();

                upperJawHandler.dMesh = new DMesh3(upperJawHandler.dMesh, true, true, true, true);
                upperJawHandler.rebuildFoundationObjectsFromDmesh(false);
                upperJawHandler.readyToUpdateMesh = true;
            }



            isBackgroundThreadDone = true;
        });

        loaderGO.SetActive(true);
        cropThread.Start();
    }

    //Colorizing
    private void singleColor(ModelHandler handler)
    {
        handler.GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.PLAIN);
    }

    /// <summary>
    /// Plane-cut highlight scheme, whose material setCutMaterialPlane updates every frame.
    /// </summary>
    private void planeCutMaterials(ModelHandler handler)
    {
        handler.GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.PLANE_CUT_HIGHLIGHT);
    }

    /// <summary>
    /// Two-color scheme. Update's recolor step fills its submesh 0 and submesh 1 with the outside
    /// and inside triangles.
    /// </summary>
    private void freeHandCutMaterials(ModelHandler handler)
    {
        handler.GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.DUO_PLAIN_HIGHLIGHT);
    }

    //Expensive free hand methods
    public void findFreeDrawRecolorFaces(ModelHandler handler, out int[] outsideTrisIds, out int[] insideTrisIds)
    {
        // The mesh is first replaced by a compacted copy, so triangle IDs run from 0 to count−1.
        // getInsideOutsideTris relies on this when it indexes its triangle array by ID.
        handler.dMesh = new DMesh3(handler.dMesh, true, true, true, true);

        HashSet<int> activeVerts = new HashSet<int>();

        Polygon2d poly;
        // A path of fewer than 3 points becomes a polygon of four zero points. Otherwise the last
        // point is dropped: for [s1,s2,s3,start] the polygon is s1,s2,s3.
        if (freeHandPathCompute == null || freeHandPathCompute.Count < 3)
            poly = new Polygon2d(new double[] { 0, 0, 0, 0, 0, 0, 0, 0 });
        else
            poly = new Polygon2d(freeHandPathCompute.GetRange(0, freeHandPathCompute.Count - 1).ToArray());

        foreach (var v in handler.dMesh.VertexIndices())
        {
            Vector3d vert = handler.dMesh.GetVertex(v);
            Vector4 screenPoint = freeHandWorldToScreenMatrix * new Vector4((float)vert.x, (float)vert.y, (float)vert.z, 1);
            Vector2d screenPoint2d = new Vector2d(0, 0);
            if (screenPoint.w != 0)
            {
                // Clip coordinates are divided by w to get −1..1, then mapped to viewport pixels.
                // With cameraW 2388, an x of 0 gives 1194. A vertex with w 0 is tested at (0,0).
                screenPoint.x = (screenPoint.x / screenPoint.w + 1) * 0.5f * cameraW;
                screenPoint.y = (screenPoint.y / screenPoint.w + 1) * 0.5f * cameraH;
                screenPoint2d = new Vector2d(screenPoint.x, screenPoint.y);
            }

            if (poly.Contains(screenPoint2d))
                activeVerts.Add(v);
        }

        // The inside triangles go to the active list and the outside ones to the inactive list
        // through the caller's out arguments.
        getInsideOutsideTris(handler.dMesh, activeVerts, out insideTrisIds, out outsideTrisIds);
    }

    /// <summary>
    /// A triangle counts as inside if any one of its three vertices is inside the loop. Each output
    /// array lists the vertex indices of its triangles in groups of three, ready for
    /// Mesh.SetTriangles.
    /// </summary>
    private void getInsideOutsideTris(DMesh3 dMesh, HashSet<int> _verts, out int[] insideTris, out int[] outsideTris)
    {
        SortedSet<int> verts = new SortedSet<int>(_verts);
        HashSet<int> insideTrisIndeces = new HashSet<int>();
        HashSet<int> outsideTrisIndeces = new HashSet<int>();
        Index3i[] tris = dMesh.Triangles().ToArray();
        int i, j;

        foreach (var t in dMesh.TriangleIndices())
        {
            Index3i tri = dMesh.GetTriangle(t);
            if (verts.Contains(tri.a) || verts.Contains(tri.b) || verts.Contains(tri.c))
                insideTrisIndeces.Add(t);
            else
                outsideTrisIndeces.Add(t);
        }

        insideTris = new int[insideTrisIndeces.Count * 3];
        outsideTris = new int[outsideTrisIndeces.Count * 3];

        i = 0;
        foreach (var tIdx in insideTrisIndeces)
        {
            // tris holds triangles in enumeration order, so tris[tIdx] matches triangle tIdx only
            // for a compacted mesh.
            var index3i = tris[tIdx];
            insideTris[i++] = index3i.a;
            insideTris[i++] = index3i.b;
            insideTris[i++] = index3i.c;
        }

        j = 0;
        foreach (var tIdx in outsideTrisIndeces)
        {
            var index3i = tris[tIdx];
            outsideTris[j++] = index3i.a;
            outsideTris[j++] = index3i.b;
            outsideTris[j++] = index3i.c;
        }
    }

    /// <summary>
    /// Unlike findFreeDrawRecolorFaces, this uses every path point, and a path under 3 points
    /// leaves the mesh unchanged. Triangles touching any inside vertex are removed, then the mesh
    /// is compacted.
    /// </summary>
    private void freeHandCropOnHandler(ModelHandler handler)
    {
        if (freeHandPathCompute.Count < 3)
            return;

        HashSet<int> activeVerts = new HashSet<int>();

        Polygon2d poly = new Polygon2d(freeHandPathCompute.ToArray());

        foreach (var v in handler.dMesh.VertexIndices())
        {
            Vector3d vert = handler.dMesh.GetVertex(v);
            Vector4 screenPoint = freeHandWorldToScreenMatrix * new Vector4((float)vert.x, (float)vert.y, (float)vert.z, 1);
            Vector2d screenPoint2d = new Vector2d(0, 0);
            if (screenPoint.w != 0)
            {
                screenPoint.x = (screenPoint.x / screenPoint.w + 1) * 0.5f * cameraW;
                screenPoint.y = (screenPoint.y / screenPoint.w + 1) * 0.5f * cameraH;
                screenPoint2d = new Vector2d(screenPoint.x, screenPoint.y);
            }

            if (poly.Contains(screenPoint2d))
                activeVerts.Add(v);
        }

        Debug.Log("With polygon of " + poly.VertexCount + " verticles; found " + activeVerts.Count + " verticles inside it.");

        //get triangle indeces in given verticle range
        HashSet<int> trisToBeRemoved = new HashSet<int>();
        foreach (var t in handler.dMesh.TriangleIndices())
        {
            Index3i tri = handler.dMesh.GetTriangle(t);
            if (activeVerts.Contains(tri.a) || activeVerts.Contains(tri.b) || activeVerts.Contains(tri.c))
                trisToBeRemoved.Add(t);
        }
        Debug.Log("Trimming... Start");
        // The true argument also removes vertices left without triangles.
        MeshEditor.RemoveTriangles(handler.dMesh, trisToBeRemoved, true);
        handler.dMesh = new DMesh3(handler.dMesh, true, true, true, true);
        Debug.Log("Trimming... End");
    }

    /// <summary>
    /// Crops only jaws visible through their visibility controller, lower then upper. Each cropped
    /// jaw then rebuilds its objects and is flagged for a main-thread mesh update.
    /// </summary>
    public void performFreeDrawCrop(UnityAction callback)
    {
        onBackgroundThreadDoneCallback = callback;

        Debug.Log("Trimming...");

        bool upperIsActive = upperJawHandler?.isJawVisibleByVisibilityController() ?? false;
        bool lowerIsActive = lowerJawHandler?.isJawVisibleByVisibilityController() ?? false;

        Thread cropThread = new Thread(() =>
        {

            if (lowerIsActive)
            {
                freeHandCropOnHandler(lowerJawHandler);
                lowerJawHandler.rebuildFoundationObjectsFromDmesh(false);
                lowerJawHandler.readyToUpdateMesh = true;
            }

            if (upperIsActive)
            {
                freeHandCropOnHandler(upperJawHandler);
                upperJawHandler.rebuildFoundationObjectsFromDmesh(false);
                upperJawHandler.readyToUpdateMesh = true;
            }

            isBackgroundThreadDone = true;
        });

        loaderGO.SetActive(true);
        cropThread.Start();
    }

    /// <summary>
    /// Replaces each jaw's mesh with the given snapshot, skipping a jaw whose handler or snapshot
    /// is null. The arguments come in the same (lower, upper) order that getCopiedSMeshes returns.
    /// </summary>
    public void setOldDmesh(SMesh lowerSMesh, SMesh upperSMesh, UnityAction callback)
    {
        onBackgroundThreadDoneCallback = callback;

        Thread setDmeshThread = new Thread(() =>
        {
            if (lowerJawHandler != null && lowerSMesh != null)
            {
                lowerJawHandler.dMesh = lowerSMesh.toDMesh3();
                lowerJawHandler.rebuildFoundationObjectsFromDmesh(false);
                lowerJawHandler.readyToUpdateMesh = true;
            }

            if (upperJawHandler != null && upperSMesh != null)
            {
                upperJawHandler.dMesh = upperSMesh.toDMesh3();
                upperJawHandler.rebuildFoundationObjectsFromDmesh(false);
                upperJawHandler.readyToUpdateMesh = true;
            }

            isBackgroundThreadDone = true;
        });

        loaderGO.SetActive(true);
        setDmeshThread.Start();
    }

    //HELPERS & FINGER DOWN/UP/SLIDE
    private void clearFreeDrawPaths()
    {
        //Empty paths...
        freeHandPathVisual = new List<Vector2>();
        // New lists are created rather than cleared, so a list stored elsewhere
        // (previousFreeHandPathCompute) keeps its points.
        freeHandPathCompute = new List<Vector2d>();
    }

    /// <summary>
    /// inMiddle inserts before the last element, which needs at least one element already there, as
    /// onFingerDown provides. ignoreComputeList adds the point to the visual path only.
    /// </summary>
    private void addFreeDrawPoint(LeanFinger finger, bool inMiddle = false, bool ignoreComputeList = false)
    {
        Vector2f calculatedPos = (new Vector2f(finger.ScreenPosition.x, finger.ScreenPosition.y) - ((Vector3f)freeHandUILine.GetComponent<RectTransform>().position).xy) / parentCanvas.transform.localScale.x;

        // The offset is the viewport's left and bottom edge in pixels. With pixelWidth 1000, rect
        // x 0.5 and width 0.5, the screen is 2000 wide and 1000 is subtracted from x.
        Vector2d computedPos = (Vector2d)finger.ScreenPosition - (Vector2d)((new Vector2f(cameraW * viewportX, cameraH * viewportY)) / (new Vector2f(viewportW, viewportH)));

        //It is appended just momentarily to represent the loop. 
        //One last verticle exists somewhere before the user starts drawing again.
        if (inMiddle)
        {
            // The visual path starts as [start, start] and slide points go before the last one, so
            // the drawn line always closes back at the start.
            freeHandPathVisual.Insert(freeHandPathVisual.Count - 1, (Vector2)calculatedPos);
            freeHandPathCompute.Insert(freeHandPathCompute.Count - 1, computedPos);
        }
        else
        {
            freeHandPathVisual.Add((Vector2)calculatedPos);

            if (!ignoreComputeList)
                freeHandPathCompute.Add(computedPos);
        }
    }

    public void onFingerDown(LeanFinger finger)
    {
        if (!isStageActive)
            return;

        if (mode == TrimMode.CAMERA)
        {
            lineImage.gameObject.SetActive(false);
            return;
        }

        if (mode == TrimMode.PLANE_CUT)
        {
            lineImage.gameObject.SetActive(true);

            //Save previous plane settings. Called on stage exit, if X was pressed.
            pPlaneP = planePosition;
            pPlaneN = planeNormal;
            pPoint1 = point1;
            pPoint2 = point2;

            // The counter is raised for plane and draw gestures but not for camera mode.
            LeanRotate.LeanRotateHoldCounter++; // Hold down one finger at a time

            point1 = finger.ScreenPosition;
        }
        else if (mode == TrimMode.DRAW_CUT)
        {
            //Give camera size. Also give it viewport information
            cameraW = Camera.main.pixelWidth;
            // Camera size and viewport are re-read at each stroke start, so computed points and
            // the later projection use the same viewport.
            cameraH = Camera.main.pixelHeight;
            viewportX = Camera.main.rect.x;
            viewportY = Camera.main.rect.y;
            viewportW = Camera.main.rect.width;
            viewportH = Camera.main.rect.height;

            freeHandUILine.SetActive(true);
            isFreeHandDrawing = true;

            // Keeps the old list before the paths are replaced.
            previousFreeHandPathCompute = freeHandPathCompute;

            clearFreeDrawPaths();
            //Point duplication because of touchscreen lag while applying loop
            addFreeDrawPoint(finger);
            // The second copy goes only to the visual list. The compute list gets one start point,
            // which slide inserts keep at its end.
            addFreeDrawPoint(finger, false, true);


            LeanRotate.LeanRotateHoldCounter++; // Hold down one finger at a time


        }
    }

    public void onFingerUp(LeanFinger finger)
    {
        if (isStageActive)
        {
            // Hidden on finger up in every mode, including camera mode.
            freeHandUILine.SetActive(false);

            if (mode == TrimMode.CAMERA)
            {
                return;
            }
            else if (mode == TrimMode.PLANE_CUT)
            {
                // Final end point. The plane is then recomputed before CallSetCuttingPlane, so the
                // subclass sees the finished plane.
                point2 = finger.ScreenPosition;

                setLineImageAttributes();
                calculateCutMaterialPlane(); //Generate plane position and normal vector
                CallSetCuttingPlane();
            }
            else if (mode == TrimMode.DRAW_CUT)
            {
                isFreeHandDrawing = false;
                Camera cam = Camera.main;
                // projection * worldToCamera maps world points to clip space, the same form that
                // findFreeDrawRecolorFaces expects in freeHandWorldToScreenMatrix.
                Matrix4x4 cameraMatrix = cam.projectionMatrix * cam.worldToCameraMatrix;
                CallSetFreeHandPath(cameraMatrix);
            }
        }
    }

    public void onFingerSlide(LeanFinger finger)
    {
        if (!isStageActive || mode == TrimMode.CAMERA)
            return;

        if (mode == TrimMode.PLANE_CUT)
        {
            point2 = finger.ScreenPosition;

            setLineImageAttributes();
            calculateCutMaterialPlane();
        }
        else if (mode == TrimMode.DRAW_CUT && isFreeHandDrawing)
        {
            // Slide points are added only while a stroke started in DRAW_CUT is running.
            addFreeDrawPoint(finger, true);
        }
    }

    //The unclear ones...
    public (SMesh, SMesh) getCopiedSMeshes()
    {
        // Returns (lower, upper), with null for a jaw that has no handler.
        SMesh lower = null, upper = null;
        
        if (lowerJawHandler != null)
        {
            lower = new SMesh(this.lowerJawHandler.dMesh);
        }
        
        if(upperJawHandler != null)
        {
            upper = new SMesh(this.upperJawHandler.dMesh);
        }
        
        return (lower, upper);
    }

    /// <summary>
    /// Restores each jaw's base flag on the main thread. It then runs rebuildMethod on a worker and
    /// leaves the callback to Update.
    /// </summary>
    public void rebuildAsyncWithCallback(UnityAction callback)
    {
        if (upperJawHandler != null)
        {
            upperJawHandler.modelBaseEnabled = upperHasActiveBase;
        }

        if (lowerJawHandler != null)
        {
            lowerJawHandler.modelBaseEnabled = lowerHasActiveBase;
        }

        //Wait until user has finished the job
        onBackgroundThreadDoneCallback = callback;
        loaderGO.SetActive(true);

        baseRebuildingThread = new Thread(() =>
        {
            rebuildMethod();
            isBackgroundThreadDone = true;
        });
        baseRebuildingThread.Start();

    }

    /// <summary>
    /// For each present jaw, upper first: remove small parts, optionally fix and fill, rebuild the
    /// base if the jaw had one on entry, compact, save the unbased mesh, rebuild objects, and flag
    /// a mesh update.
    /// </summary>
    private void rebuildMethod()
    {
        if (upperJawHandler != null)
        {
            upperJawHandler.cleanModelFromLittleParts(false, true);
            
            if (endStageModelCleaningEnabled)
            {
                upperJawHandler.fixReturningVertexes();
                upperJawHandler.fillSmallHoles();
            }

            if (upperHasActiveBase)
            {
                upperJawHandler.rebuildBase();
            }

            upperJawHandler.dMesh = new DMesh3(upperJawHandler.dMesh, true, true, true, true);
            // Saved after rebuildBase and compaction, so it stores the mesh as it stands at this
            // point.
            upperJawHandler.saveMeshToUnbasedSMesh();
            upperJawHandler.rebuildFoundationObjectsFromDmesh(false);

            upperJawHandler.readyToUpdateMesh = true;
        }

        if (lowerJawHandler != null)
        {
            lowerJawHandler.cleanModelFromLittleParts(false, true);
            
            if (endStageModelCleaningEnabled)
            {
                lowerJawHandler.fixReturningVertexes();
                lowerJawHandler.fillSmallHoles();
            }

            if (lowerHasActiveBase)
            {
                lowerJawHandler.rebuildBase();
            }

            lowerJawHandler.dMesh = new DMesh3(lowerJawHandler.dMesh, true, true, true, true);
            lowerJawHandler.saveMeshToUnbasedSMesh();
            lowerJawHandler.rebuildFoundationObjectsFromDmesh(false);

            lowerJawHandler.readyToUpdateMesh = true;
        }
    }

    ////// GETTERS AND SETTERS/////

    public Vector3 getPlaneNormal()
    {
        // Returns the plane last set by calculateCutMaterialPlane, setPlaneManually or loading.
        return planeNormal;
    }

    public Vector3 getPlanePosition()
    {
        return planePosition;
    }
}
