/*
 * Holds marker definitions for the upper and lower arch, built from wing objects a WingsManager
 * finds by name, and exposes them through a static instance set in Awake. Lookups use an index
 * where 0 stands for the remove definition and index i maps to element i-1 of the chosen arch
 * array. For ids present in that array, getIndexById and getDefinitionByIndex undo each other.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public struct ModelMarkerDefinition
{
    public string name;
    public string id;
    public Texture2D image;
    public Mesh mesh;

    public ModelMarkerDefinition(string name, string id, Texture2D image = null, Mesh mesh = null)
    {
        this.name = name;
        this.id = id;
        this.image = image;
        this.mesh = mesh;
    }
}

public class ModelMarkersDefinitions : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it stays null until this component has woken; with several instances the
    /// last one to wake wins.
    /// </summary>
    public static ModelMarkersDefinitions instance;

    public ModelMarkerDefinition[] upperArchDefinitions;
    public ModelMarkerDefinition[] lowerArchDefinitions;
    public ModelMarkerDefinition deleteDefinition;

    void Awake()
    {
        instance = this;
    }

    /// <summary>Populate definitions from actual scene wings after they are spawned.</summary>
    public void PopulateFromWingsManager(WingsManager wm)
    {
        // Returns without rebuilding whenever upper definitions already exist, for example ones
        // assigned in the inspector; in that case the lower array and deleteDefinition keep
        // whatever they held.
        if (upperArchDefinitions != null && upperArchDefinitions.Length > 0) return;

        var upper = new List<ModelMarkerDefinition>();
        var lower = new List<ModelMarkerDefinition>();

        // Wings that are not found are skipped rather than added as empty entries, so array
        // positions, and therefore indices, depend on which wings exist in the scene.
        string[] upperWings = { "Wing UR", "Wing UL" };
        string[] lowerWings = { "Wing LR", "Wing LL" };

        foreach (var name in upperWings)
        {
            var go = wm.getWingByName(name);
            if (go != null)
            {
                var mf = go.GetComponent<MeshFilter>();
                // The id is derived from the name, e.g. "Wing UR" becomes "wing_ur"; the mesh is
                // the MeshFilter's shared mesh, or null when the object has no MeshFilter.
                upper.Add(new ModelMarkerDefinition {
                    name = name,
                    id = name.Replace(" ", "_").ToLower(),
                    mesh = mf != null ? mf.sharedMesh : null
                });
            }
        }
        foreach (var name in lowerWings)
        {
            var go = wm.getWingByName(name);
            if (go != null)
            {
                var mf = go.GetComponent<MeshFilter>();
                lower.Add(new ModelMarkerDefinition {
                    name = name,
                    id = name.Replace(" ", "_").ToLower(),
                    mesh = mf != null ? mf.sharedMesh : null
                });
            }
        }

        // Also add TB wings
        string[] upperTB = { "TB UR", "TB UL" };
        string[] lowerTB = { "TB LR", "TB LL" };
        foreach (var name in upperTB)
        {
            var go = wm.getWingByName(name);
            if (go != null)
            {
                var mf = go.GetComponent<MeshFilter>();
                upper.Add(new ModelMarkerDefinition { name = name, id = name.Replace(" ", "_").ToLower(), mesh = mf != null ? mf.sharedMesh : null });
            }
        }
        foreach (var name in lowerTB)
        {
            var go = wm.getWingByName(name);
            if (go != null)
            {
                var mf = go.GetComponent<MeshFilter>();
                lower.Add(new ModelMarkerDefinition { name = name, id = name.Replace(" ", "_").ToLower(), mesh = mf != null ? mf.sharedMesh : null });
            }
        }

        // Upper ends up ordered Wing UR, Wing UL, TB UR, TB UL, minus any missing, and lower
        // follows the same pattern; deleteDefinition is only assigned on this path.
        upperArchDefinitions = upper.ToArray();
        lowerArchDefinitions = lower.ToArray();
        deleteDefinition = new ModelMarkerDefinition { name = "Remove", id = "remove", mesh = null };
    }

    public ModelMarkerDefinition[] getUpperDefinitions()
    {
        return upperArchDefinitions ?? new ModelMarkerDefinition[0];
    }

    public ModelMarkerDefinition[] getLowerDefinitions()
    {
        return lowerArchDefinitions ?? new ModelMarkerDefinition[0];
    }

    public ModelMarkerDefinition getDeleteDefinition()
    {
        return deleteDefinition;
    }

    public ModelMarkerDefinition getDefinitionByIndex(int index, bool isUpper)
    {
        // Example: with upper [wing_ur, tb_ur, tb_ul] because Wing UL was missing, index 3 returns
        // tb_ul, and index 5 falls back to the remove definition.
        if (index == 0) return deleteDefinition;
        var defs = isUpper ? upperArchDefinitions : lowerArchDefinitions;
        if (defs == null || index - 1 >= defs.Length) return deleteDefinition;
        return defs[index - 1];
    }

    public int getIndexById(string id, bool isUpper)
    {
        var defs = isUpper ? upperArchDefinitions : lowerArchDefinitions;
        if (defs == null) return -1;
        for (int i = 0; i < defs.Length; i++)
            if (defs[i].id == id) return i + 1;
        return -1;
    }

    public string getDefinitionNameByIndex(int index, bool isUpper)
    {
        if (index == 0) return null;
        var defs = isUpper ? upperArchDefinitions : lowerArchDefinitions;
        if (defs == null || index - 1 >= defs.Length) return null;
        return defs[index - 1].name;
    }
}
