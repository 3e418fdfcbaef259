/*
 * Collects what the export of one jaw needs from its ModelHandler and packs it into a
 * JawFiltersModel. This covers the gum, base and milling-base mesh filters, the tooth models and
 * their rootless meshes, attachments split into regular and torsion, projected text letters,
 * vertical-print cones cut at the base plane, optional wing filters and print settings.
 * getJawMeshFilter gathers all of these first and only afterwards checks the gum and base filters,
 * returning null if either is missing. Settings fall back to defaults when no
 * PrintSettingsRepository is found in the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using g3;

internal class JawFiltersModelObtainer
{
    public static JawFiltersModel getJawMeshFilter(ModelHandler modelHandler)
    {
        var gatheredMeshFilter = modelHandler.gameObject.GetComponent<MeshFilter>();
        var baseMeshFilter = modelHandler.jawBase.baseModelHolderGO.GetComponent<MeshFilter>();
        var millingBaseMeshFilter = modelHandler.GetComponent<JawComposite>().millingBaseGO.GetComponent<MeshFilter>();
        
        var jw = modelHandler.GetComponent<JawComposite>();
        // Tooth models come from the JawComposite on jawBase, while the milling base and the
        // closest gum points come from the one on modelHandler.
        var teethMeshFilters = getTeeths(modelHandler);
        var attachmentsTuple = getAttachemtns(modelHandler);
        
         var textLetters = getTextLetters(modelHandler);
        JawComposite mj = modelHandler.GetComponent<JawComposite>();
        // Only teeth not marked as removed give a center object. The rootless mesh list passed
        // below is not filtered this way, so the two lists can differ in length.
        var teethCenters = mj.teethModels
            .Where((tooth) => tooth.isRemovedNow == false)
            .Select((tooth) => tooth.boundModelGO)
            .ToList();
        // Cones are rebuilt, cut and repaired on every call. Pontic meshes are added only when
        // both feature flags allow whole-export pontics and the jaw has some.
        List<DMesh3> verticalCones = getVericalCones(modelHandler);
        //pushni pontiky pri exportu 1:1(pozice je nastavena v addToothPontics()).
        if (TeldezoFeatureFlags.Pontics && !TeldezoFeatureFlags.PonticExportPerStep && mj.hasPontics)
            verticalCones.AddRange(mj.ponticSet.getExportDMeshes());
        // With vertical printing on, the composite's print normal is used; otherwise the base
        // plane normal is used.
        var verticalDirection = jw.verticalPrintEnabled ? jw.verticalPrintNormalVector : modelHandler.jawBase.planeNormal;
        PrintSettingsRepository printSettingsRepository = UnityEngine.Object.FindObjectOfType<PrintSettingsRepository>();
        // Hollowing is treated as off when no settings repository exists.
        bool hollowEnabled = printSettingsRepository != null && printSettingsRepository.printSettings.hollowBaseEnabled;

        // Wing filters stay null, not empty, when the manager is absent or wings are disabled.
        // Otherwise the set is chosen by jaw type.
        List<MeshFilter> wingsMeshFilters = null;
        if (WingsManager.instance != null && WingsManager.instance.wingsEnabled)
        {
            bool isUpper = modelHandler.jawType == ModelHandler.ModelJawType.UPPER;
            wingsMeshFilters = isUpper
                ? WingsManager.instance.getUpperWingMeshFilters()
                : WingsManager.instance.getLowerWingMeshFilters();
        }

// Za předpokladu, že gatheredMeshFilter a baseMeshFilter nejsou null, vrátíme výsledek
        if (gatheredMeshFilter != null && baseMeshFilter != null)
        {
            bool usesClosedDeformableGum = modelHandler.usesClosedDeformableGum;
            // For a closed deformable gum the flag comes from the print settings (false without
            // them); otherwise it comes from the base.
            bool verticalPrintEnabled = usesClosedDeformableGum
                ? printSettingsRepository != null && printSettingsRepository.printSettings.verticalPrintEnabled
                : modelHandler.jawBase.usesVerticalBase;
            // 15 degrees is used when no settings repository is found.
            float verticalPrintAngle = printSettingsRepository != null
                ? printSettingsRepository.printSettings.verticalPrintAngle
                : 15f;
            Vector3 baseNormal = modelHandler.jawBase.getBaseCutNormal();

            // The tooth models are passed twice: once as their rootless meshes and once as the
            // models themselves.
            return new JawFiltersModel(
                textLetters,
                gatheredMeshFilter,
                baseMeshFilter,
                millingBaseMeshFilter,
                teethMeshFilters.Select(tooth => tooth.toothDMeshWithoutRoot).ToList(),
                attachmentsTuple.regular,
                verticalDirection,
                teethCenters,
                verticalCones,
                teethMeshFilters,
                jw.gumProcessor.closestTeethPoints,
                attachmentsTuple.torsion,
                verticalPrintEnabled,
                jw.millingBaseID,
                modelHandler.jawBase.verticalBaseZ,
                hollowEnabled,
                wingsMeshFilters,
                usesClosedDeformableGum,
                verticalPrintAngle,
                modelHandler.jawBase.planePosition,
                baseNormal,
                jw);
        }

        // Pokud alespoň jeden MeshFilter chybí, vracíme null
        return null;
    }
    /// <summary>
    /// GetComponentsInChildren with no arguments skips inactive children and also returns a
    /// MeshFilter on the group object itself.
    /// </summary>
    private static List<DMesh3> getVericalCones(ModelHandler mh)
    {
        List<DMesh3> cones = new List<DMesh3>();
        List<MeshFilter> meshes =
            mh.GetComponent<JawComposite>().verticalPrintConesGroupGO.GetComponentsInChildren<MeshFilter>().ToList();
        foreach (var meshFilter in meshes)
        {
            DMesh3 dMesh3 = g3UnityUtils.UnityMeshToDMesh(meshFilter.mesh);
            // Each cone is cut by the jaw base plane and repaired in place before it is kept.
            MeshPlaneCut planeCut = new MeshPlaneCut(dMesh3, mh.jawBase.planePosition, mh.jawBase.planeNormal);
            planeCut.Cut();
            var r = new gs.MeshAutoRepair(dMesh3);
            r.Apply();
            cones.Add(dMesh3);
        }

        return  cones;
    }
    private static List<ToothModel> getTeeths(ModelHandler modelHandler)
    {
        return modelHandler.jawBase.GetComponent<JawComposite>().teethModels;
    }

    /// <summary>
    /// Goes over every tooth, removed ones included. Teeth with no attachment array or an empty one
    /// are skipped, as are null entries, and each attachment goes to the torsion list or the
    /// regular list by its flag.
    /// </summary>
    private static (List<MeshFilter> regular, List<MeshFilter> torsion) getAttachemtns(ModelHandler modelHandler)
    {
        JawComposite jw = modelHandler.jawBase.GetComponent<JawComposite>();
        var attachmentsMeshFilters = new List<MeshFilter>();
        var torsionMeshFilters = new List<MeshFilter>();

        foreach (ToothModel tooth in jw.teethModels)
        {
            if (tooth.attachements == null || tooth.attachements.Length == 0)
                continue;

            foreach (ToothAttachment att in tooth.attachements)
            {
                if (att == null) continue;

                var mf = att.boundGO.GetComponent<MeshFilter>();
                if (att.isTorsionAttachment)
                    torsionMeshFilters.Add(mf);
                else
                    attachmentsMeshFilters.Add(mf);
            }
        }

        return (attachmentsMeshFilters, torsionMeshFilters);
    }

    /// <summary>
    /// Returns an empty list when lettersWithBase is missing or inactive in the hierarchy.
    /// Otherwise it collects the MeshFilters under the name projected on the jaw.
    /// </summary>
    private static List<MeshFilter> getTextLetters (ModelHandler modelHandler)
    {
        var textLettersMeshFilters = new List<MeshFilter>();
        var textGO = modelHandler.jawBase.lettersWithBase;
        if (textGO != null && textGO.activeInHierarchy)
        {
            var letterTotalGO = textGO.GetComponent<NamePositionGizmoController>().getnameProjectedOnJaw();
            var letters = letterTotalGO.transform.GetComponentsInChildren<MeshFilter>().ToList();
            textLettersMeshFilters.AddRange(letters);
        }

        return textLettersMeshFilters;

    }
    /// <summary>
    /// Returns the projected name object's own MeshFilter as the base and the first MeshFilter
    /// under its first child as the name. Both are null when the object is missing or inactive.
    /// </summary>
    private static (MeshFilter nameBaseFilter, MeshFilter nameFilter) getNameFilter(GameObject nameObject)
    {

        if (nameObject == null || !nameObject.activeInHierarchy)
        {
            return (null, null);
        }

        GameObject projectedGO =  nameObject.GetComponent<NamePositionGizmoController>().getNameGo();
        MeshFilter filter = projectedGO.transform.GetChild(0).GetComponentInChildren<MeshFilter>();
        var nameBaseFilter1 = projectedGO.GetComponent<MeshFilter>();
        return (nameBaseFilter1, filter);
    }
}
