using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Catalogue of the attachment shapes a tooth can carry: id, display name and mesh of each, the
/// digit meshes of the ID-label attachment and the ids of the special attachments (bite ramp,
/// label, torsion). Ids are what the case file and the undo history store, the index is the
/// position in this list. Meshes not assigned in the scene come from Resources, where missing art
/// gives a blank mesh.
/// </summary>
public class ToothAttachementsDefinitions : MonoBehaviour
{
    public static ToothAttachementsDefinitions instance;

    private const string RESOURCE_DIR = "Attachements/";
    private const string BITE_RAMP_ID = "bite_ramp";
    private const string LABEL_ID = "id_label";
    private const string TORSION_ID = "torsion";

    [Serializable]
    public class AttachementDefinition
    {
        public string id;
        public string name;
        public Mesh mesh;

        public AttachementDefinition(string id, string name)
        {
            this.id = id;
            this.name = name;
        }
    }

    public List<AttachementDefinition> definitions = new List<AttachementDefinition>
    {
        new AttachementDefinition("rect_horizontal", "Rectangular horizontal"),
        new AttachementDefinition("rect_vertical", "Rectangular vertical"),
        new AttachementDefinition("bevelled_gingival", "Bevelled gingival"),
        new AttachementDefinition("bevelled_incisal", "Bevelled incisal"),
        new AttachementDefinition("ellipsoid", "Ellipsoid"),
        new AttachementDefinition("rotation", "Optimized rotation"),
        new AttachementDefinition(TORSION_ID, "Torsion"),
        new AttachementDefinition(BITE_RAMP_ID, "Bite ramp"),
        new AttachementDefinition(LABEL_ID, "ID label"),
    };

    /// <summary>Meshes of the digits 0-9, centred on their origin, for the ID-label attachment.</summary>
    public Mesh[] idLabelNumberMeshes = new Mesh[10];

    void Awake()
    {
        instance = this;
        foreach (var definition in definitions)
        {
            if (definition.mesh == null)
                definition.mesh = Resources.Load<Mesh>(RESOURCE_DIR + definition.id);
        }
        for (int digit = 0; digit < idLabelNumberMeshes.Length; digit++)
        {
            if (idLabelNumberMeshes[digit] == null)
                idLabelNumberMeshes[digit] = Resources.Load<Mesh>(RESOURCE_DIR + "IDLabel/" + digit);
        }
    }

    /// <summary>-1 for an id the catalogue does not know.</summary>
    public int getIndexById(string id)
    {
        return definitions.FindIndex(definition => definition.id == id);
    }

    public Mesh getDefinitionMeshByIndex(int index)
    {
        if (index < 0 || index >= definitions.Count)
            return null;
        return definitions[index].mesh;
    }

    public string getBiteRampsAttachmentId()
    {
        return BITE_RAMP_ID;
    }

    public string getLabelAttachemntId()
    {
        return LABEL_ID;
    }

    public string getTorsionAttachmentId()
    {
        return TORSION_ID;
    }
}
