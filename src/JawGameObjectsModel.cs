/*
 * Bundles the upper and lower jaw and base GameObjects and, when the name text objects are active,
 * captures world-space g3 copies of the name letter mesh and name base mesh at construction. The
 * query methods then report which jaws have both a model and a base, whether name meshes exist for
 * both jaws, and return the GameObjects as lists. Nothing is refreshed after construction, so
 * later scene changes are not reflected in the stored meshes.
 */
using g3;
using UnityEngine;

public class JawGameObjectsModel {
    private GameObject upperJaw;
    private GameObject lowerJaw;
    private GameObject upperBase;
    private GameObject lowerBase;

    /// <summary>
    /// Filled only by the constructor, and only when the matching text object is non-null and
    /// active in the hierarchy; otherwise they stay null.
    /// </summary>
    public DMesh3 textBaseUpper;
    public DMesh3 textBaseLower;
    public DMesh3 textLetterMeshUpper;
    public DMesh3 textLetterMeshLower;

    public JawGameObjectsModel(GameObject upperJaw, GameObject upperBase,
        GameObject lowerJaw, GameObject lowerBase, GameObject textUpper, GameObject textLower) {
        this.upperJaw = upperJaw;
        this.upperBase = upperBase;
        this.lowerBase = lowerBase;
        this.lowerJaw = lowerJaw;

        // Requires a NamePositionGizmoController on the text object, and a name object with its
        // own MeshFilter plus at least one child holding a MeshFilter somewhere below it.
        if (textUpper != null && textUpper.activeInHierarchy) {
            var tmpName = textUpper.GetComponent<NamePositionGizmoController>().getNameGo();
            var nameLetter = tmpName.transform.GetChild(0).GetComponentInChildren<MeshFilter>();
            // The letter and base meshes are converted separately, each with its own GameObject,
            // because they sit on different objects with their own transforms.
            textLetterMeshUpper = g3UnityUtils.UnityMeshToDMesh(nameLetter.mesh);
            g3UnityUtils.convertMeshToWorldSpace(textLetterMeshUpper, nameLetter.gameObject);
            var nameBase = tmpName.GetComponent<MeshFilter>();
            textBaseUpper = g3UnityUtils.UnityMeshToDMesh(tmpName.GetComponent<MeshFilter>().mesh);
            g3UnityUtils.convertMeshToWorldSpace(textBaseUpper, nameBase.gameObject);
        }

        if (textLower != null && textLower.activeInHierarchy) {
            var tmpName = textLower.GetComponent<NamePositionGizmoController>().getNameGo();
            var nameLetter = tmpName.transform.GetChild(0).GetComponentInChildren<MeshFilter>();
            textLetterMeshLower = g3UnityUtils.UnityMeshToDMesh(nameLetter.mesh);
            g3UnityUtils.convertMeshToWorldSpace(textLetterMeshLower, nameLetter.gameObject);
            var nameBase = tmpName.GetComponent<MeshFilter>();
            textBaseLower = g3UnityUtils.UnityMeshToDMesh(nameBase.mesh);
            g3UnityUtils.convertMeshToWorldSpace(textBaseLower, nameBase.gameObject);
        }
    }

    public bool isUpperJawComplete() {
        return upperJaw != null && upperBase != null;
    }

    public bool isLowerJawcomplete() {
        return lowerJaw != null && lowerBase != null;
    }

    /// <summary>
    /// True only when both jaws had active name text at construction; names on one side alone are
    /// not enough.
    /// </summary>
    public bool isNameExportable() {
        return textBaseUpper != null && textBaseLower != null && textLetterMeshUpper != null &&
               textLetterMeshLower != null;
    }

    /// <summary>
    /// The order is upper base, lower base, upper jaw, lower jaw; null entries are kept, so callers
    /// should check the completeness methods first.
    /// </summary>
    public System.Collections.Generic.List<GameObject> getAll() {
        var tmp = new System.Collections.Generic.List<GameObject>();
        tmp.Add(upperBase);
        tmp.Add(lowerBase);
        tmp.Add(upperJaw);
        tmp.Add(lowerJaw);

        return tmp;
    }
    
    
    /// <summary>
    /// Base comes before jaw here as well; getAllLower uses the same order.
    /// </summary>
    public System.Collections.Generic.List<GameObject> getAllUpper() {
        var tmp = new System.Collections.Generic.List<GameObject>();
        tmp.Add(upperBase);
        tmp.Add(upperJaw);

        return tmp;
    }
    public System.Collections.Generic.List<GameObject> getAllLower() {
        var tmp = new System.Collections.Generic.List<GameObject>();
        tmp.Add(lowerBase);
        tmp.Add(lowerJaw);

        return tmp;
    }
}
