/*
 * Keeps the list of jaw base definitions as a singleton reached through instance. Awake sets the
 * instance and adds one definition per STL file in StreamingAssets/MillingBases to the
 * inspector-supplied array. The lookups then read that merged array by index or by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BezierSolution;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using g3;


public class JawBasesDefinitions : MonoBehaviour
{
    public static JawBasesDefinitions instance;

    public JawBaseDefinition[] standardJawBaseDefinitions;

    public void Awake()
    {
        // A later Awake replaces the static reference, so only the last instance to wake is
        // reachable.
        instance = this;
        loadCustomBasesFromStreamingAssets();
    }

    //load .STL files from StreamingAssets/MillingBases/ and register as milling bases
    private void loadCustomBasesFromStreamingAssets()
    {
        string folder = Path.Combine(Application.streamingAssetsPath, "MillingBases");
        // A missing folder or an empty one leaves the inspector array unchanged.
        if (!Directory.Exists(folder)) return;

        string[] stlFiles = Directory.GetFiles(folder, "*.stl");
        if (stlFiles.Length == 0) return;

        List<JawBaseDefinition> allDefs = new List<JawBaseDefinition>(standardJawBaseDefinitions);

        foreach (string path in stlFiles)
        {
            string fileName = Path.GetFileNameWithoutExtension(path);
            // A file is skipped when its lowercased name already exists as an id; the check is
            // exact and case-sensitive, so it only matches lowercase ids.
            if (allDefs.Any(d => d.id == fileName.ToLower())) continue;

            try
            {
                // ReadMesh returns a tuple whose first item is the mesh; an empty or null result
                // is logged and the file skipped.
                DMesh3 dMesh = g3.StandardMeshReader.ReadMesh(path).Item1;
                if (dMesh == null || dMesh.TriangleCount == 0)
                {
                    Debug.LogWarning($"[JawBasesDefinitions] Failed to read STL: {path}");
                    continue;
                }

                // Rotate -90deg around X so wing face points up
                MeshTransforms.Rotate(dMesh, Quaternionf.AxisAngleD(Vector3f.AxisX, -90));

                Mesh unityMesh = g3UnityUtils.DMeshToUnityMesh(dMesh);
                unityMesh.name = fileName;

                // The display name keeps the file's case, the id is lowercased, and the base
                // counts as solid, with isSubtract false.
                allDefs.Add(new JawBaseDefinition(fileName, fileName.ToLower(), unityMesh));

                Debug.Log($"[JawBasesDefinitions] Loaded custom milling base: {fileName} ({dMesh.TriangleCount} tris)");
            }
            catch (Exception e)
            {
                // A failing file is logged and skipped, so the other files still load.
                Debug.LogError($"[JawBasesDefinitions] Error loading {path}: {e.Message}");
            }
        }

        // The merged list replaces the array, so built-in entries stay at their indices and file
        // bases follow them.
        standardJawBaseDefinitions = allDefs.ToArray();
    }

    public JawBaseDefinition[] getStandardDefinitions()
    {
        return standardJawBaseDefinitions;
    }

    public string getDefinitionNameByIndex(int index)
    {
        // The index lookups do no bounds checking; an index outside the array throws.
        return standardJawBaseDefinitions[index].name;
    }

    public JawBaseDefinition getDefinitionByIndex(int index)
    {
        return standardJawBaseDefinitions[index];
    }

    public string getDefinitionIdByIndex(int index)
    {
        return standardJawBaseDefinitions[index].id;
    }

    public Mesh getDefinitionMeshByIndex(int index)
    {
        return standardJawBaseDefinitions[index].mesh;
    }

    public int getDefinitionIndexById(string baseId)
    {
        // Linear, case-sensitive search that returns -1 when no id matches.
        for (int i = 0; i < standardJawBaseDefinitions.Length; i++)
        {
            if (getDefinitionByIndex(i).id == baseId) return i;
        }
        return -1;
    }

    public bool getDefinitionIsSubtractById(string baseId)
    {
        int i = getDefinitionIndexById(baseId);
        // An unknown id counts as not subtractive.
        return i >= 0 && standardJawBaseDefinitions[i].isSubtract;
    }
}

[Serializable]
public struct JawBaseDefinition
{
    public string name;
    public string id;
    public Mesh mesh; //optional, for dynamic bases loaded from .stl
    public bool isSubtract; //true for boolean-subtract bases, false for solid bases

    public JawBaseDefinition(string name, string id, Mesh mesh = null, bool isSubtract = false)
    {
        this.name = name;
        this.id = id;
        this.mesh = mesh;
        this.isSubtract = isSubtract;
    }
}
