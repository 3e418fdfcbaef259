/*
 * Holds one jaw's export inputs: meshes, teeth data, base settings and flags. The constructor
 * stores what it is given and replaces a null teeth list, attachment list, wing list or milling
 * base id with an empty value. getAll assembles the meshes to export: the base, then the milling
 * base unless its id marks it as subtractive (it then joins the cutout list), then the wing
 * meshes, with vertical cones and pontics gathered separately. The read-only properties expose the
 * remaining settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DesignManager;
using TMPro;
using UnityEngine;
using g3;

public class JawFiltersModel
{
    List<MeshFilter> textLetters;
    MeshFilter jawModel;
    MeshFilter jawBase;
    MeshFilter jawMillingBase;
    List<DMesh3> teethDMeshes = new List<DMesh3>();
    List<MeshFilter> attachments = new List<MeshFilter>();
    Vector3 baseNormal;
    List<GameObject> teethGameObjects = new List<GameObject>();
    List<DMesh3> teethVerticalCones = new List<DMesh3>();
    List<ToothModel> teeth = new List<ToothModel>();
    List<int>[] closestTeethPoints = new List<int>[0];
    List<MeshFilter> cutoutMeshes = new List<MeshFilter>();
    bool isVertical;
    float verticalZ;
    string millingBaseID;
    /// <summary>
    /// 15° is used whenever no angle is passed to the constructor.
    /// </summary>
    float verticalAngleDeg = 15f;
    bool hollowEnabled;
    List<MeshFilter> wingMeshFilters;
    bool usesClosedGum;
    Vector3 basePlanePos;
    Vector3 basePlaneNrm;
    JawComposite ponticOwner;

    public JawFiltersModel(List<MeshFilter> textLetters, MeshFilter jawModel, MeshFilter jawBase, MeshFilter jawMillingBase, List<DMesh3> tooths, List<MeshFilter> attachments, Vector3 baseNormal, List<GameObject> teethGameObjects, List<DMesh3> teethVerticalCones, List<ToothModel> teeth, List<int>[] closestTeethPoints, List<MeshFilter> cutoutMeshes, bool isVertical, string millingBaseID, float verticalZ, bool hollowEnabled = false, List<MeshFilter> wingMeshFilters = null, bool usesClosedGum = false, float verticalAngle = 15f, Vector3 basePlanePos = default, Vector3 basePlaneNrm = default, JawComposite ponticOwner = null)
    {
        this.ponticOwner = ponticOwner;
        this.usesClosedGum = usesClosedGum;
        this.verticalAngleDeg = verticalAngle;
        this.basePlanePos = basePlanePos;
        this.basePlaneNrm = basePlaneNrm;
        this.textLetters = textLetters;
        this.jawModel = jawModel;
        this.jawBase = jawBase;
        this.jawMillingBase = jawMillingBase;
        this.teethDMeshes = tooths ?? new List<DMesh3>();
        this.attachments = attachments ?? new List<MeshFilter>();
        this.baseNormal = baseNormal;
        // These lists are stored as given, and any of them may be null.
        this.teethGameObjects = teethGameObjects;
        this.teethVerticalCones = teethVerticalCones;
        this.teeth = teeth;
        this.closestTeethPoints = closestTeethPoints;
        this.cutoutMeshes = cutoutMeshes;
        this.isVertical = isVertical;
        this.verticalZ = verticalZ;
        this.millingBaseID = millingBaseID ?? "";
        this.hollowEnabled = hollowEnabled;
        this.wingMeshFilters = wingMeshFilters ?? new List<MeshFilter>();

        // A missing model or base is only logged; construction still finishes.
        if(jawModel == null || jawBase == null)
        {
            Debug.LogWarning("JawModel and JawBase should not be null!");
        }
    }

    /// <summary>
    /// The many results are returned as one flat tuple; the last five are read through its Rest
    /// field (Rest.Item1 to Rest.Item5).
    /// </summary>
    public (List<MeshFilter>, MeshFilter, MeshFilter, List<DMesh3>, Vector3, List<GameObject>, List<DMesh3>, List<ToothModel>, List<int>[], List<MeshFilter>, bool, float) getAll(bool includeAttachments)
    {
        List<MeshFilter> sinteringModelMeshFilters = new List<MeshFilter>();
        List<DMesh3> exportModelExtraMeshes = new List<DMesh3>();

        // The base always comes first in the sintering list, even when it is null.
        sinteringModelMeshFilters.Add(jawBase);

        if (jawMillingBase != null && jawMillingBase.mesh != null)
        {
            // Subtract bases go to the cutout meshes instead of the sintering list
            if (millingBaseID.ToLower().Contains("substract"))
            {
                // This appends to the stored cutout list itself, so each getAll call with such a
                // base adds it again; a null cutout list throws here.
                cutoutMeshes.Add(jawMillingBase);
            }
            else
            {
                sinteringModelMeshFilters.Add(jawMillingBase);
            }
        }

        exportModelExtraMeshes.AddRange(teethVerticalCones);

        // Pontic meshes are added only when both feature flags are on and the owner actually has
        // pontics.
        if (TeldezoFeatureFlags.Pontics && TeldezoFeatureFlags.PonticExportPerStep && ponticOwner != null && ponticOwner.hasPontics)
        {
            exportModelExtraMeshes.AddRange(ponticOwner.ponticSet.getExportDMeshes());
        }

        //wing meshes are part of the sintering surface — include them in the model
        if (wingMeshFilters != null)
        {
            sinteringModelMeshFilters.AddRange(wingMeshFilters);
        }

        // Item order: sintering filters, model, milling base, teeth meshes, normal, teeth objects,
        // extra meshes, then through Rest the tooth models, closest points, cutouts, vertical flag
        // and vertical z.
        return (sinteringModelMeshFilters, jawModel, jawMillingBase, teethDMeshes, baseNormal, teethGameObjects, exportModelExtraMeshes,
            teeth, closestTeethPoints, cutoutMeshes, isVertical, verticalZ);
    }

    /// <summary>
    /// With a null source these return a new empty list each time, so anything added to it is lost.
    /// </summary>
    public List<MeshFilter> textLetterFilters => textLetters ?? new List<MeshFilter>();
    public List<MeshFilter> attachmentFilters => attachments ?? new List<MeshFilter>();

    public bool hollowBaseEnabled => hollowEnabled;

    public string millingBaseId => millingBaseID;

    public bool usesClosedDeformableGum => usesClosedGum;
    public float verticalPrintAngleDeg   => verticalAngleDeg;
    public Vector3 basePlanePosition => basePlanePos;
    public Vector3 baseCutNormal     => basePlaneNrm;
    public List<ToothModel>   teethModels => teeth;
    public List<GameObject>   teethGOs    => teethGameObjects;
}
