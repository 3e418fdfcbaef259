/*
 * Builds a 3D text preview from per-character prefab meshes loaded from Resources. Assigning
 * textToWrite filters the string down to unaccented letters, digits and spaces, then writeText
 * rebuilds one hidden child object per character, laid out along the x axis. createTextWithBase
 * copies these hidden letters into a visible holder object, and simpleMerge welds a list of letter
 * objects into one world-space mesh using g3. The letter list writeLettersGo is owned here and is
 * destroyed and refilled on every rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using g3;
using UnityEngine;

public class LetterCreator : MonoBehaviour
{
    private static Vector3 CORRECTION_SHIFT = new Vector3(1.85f, -3.5f);
    private static Vector3 SCALE = new Vector3(0.25f, 0.25f, 0.25f);

    public Material standartMaterial;

    public GameObject missingLetter;

    //correction factor 
    private static Matrix4x4 correctionTransform = Matrix4x4.Scale(SCALE) * Matrix4x4.Rotate(Quaternion.AngleAxis(90, Vector3.right));

    string writtenText = "";

    public Vector3 lettersStartingPosition;

    List<GameObject> writeLettersGo = new List<GameObject>();


    /// <summary>
    /// Returns the centre of the axis-aligned bounding box, not the vertex average. For example, x
    /// values spanning -2 to 4 give a centre x of 1.
    /// </summary>
    Vector3 getCenterOfMesh(Mesh mesh)
    {
        float minX = float.MaxValue;
        float maxX = float.MinValue;

        float minY = float.MaxValue;
        float maxY = float.MinValue;

        float minZ = float.MaxValue;
        float maxZ = float.MinValue;

        foreach (Vector3 vertice in mesh.vertices)
        {
            minX = Mathf.Min(vertice.x, minX);
            maxX = Mathf.Max(vertice.x, maxX);

            minY = Mathf.Min(vertice.y, minY);
            maxY = Mathf.Max(vertice.y, maxY);

            minZ = Mathf.Min(vertice.z, minZ);
            maxZ = Mathf.Max(vertice.z, maxZ);


        }

        return new Vector3(minX + ((maxX - minX) / 2f), minY + ((maxY - minY) / 2f), minZ + ((maxZ - minZ) / 2f));
    }

    public string textToWrite
    {
        get
        {
            return writtenText;
        }
        set
        {
            // The new value is compared with the stored, already filtered text. Setting "Ana!"
            // twice therefore rebuilds both times, because the stored text is "Ana".
            if(value == writtenText)
            {
                return;
            }
            writtenText = value;
            removeUnssuportedChars();
            writeText();
        }
    }


    // Update is called once per frame
    void Update()
    {

    }

    public void writeText()
    {
        //clear old texts
        removeLetters();

        //starting corection
        float additionalOffsetFromCorrecter = -16;

        //string to position text cordects
        float scalor = 1.2f;

        // Characters are placed from last to first, and each one is set at x equal to the negated
        // offset. With "AB", B lands at x 16; if B is 1.0 high, the offset becomes -16 + 1.25, so
        // A lands at x 14.75.
        for (int i = writtenText.Length - 1; i >= 0; i--)
        {

            char c = writtenText[i];

            if (Char.IsWhiteSpace(c))
            {
                // A space only widens the gap by 0.6 and creates no object.
                additionalOffsetFromCorrecter += 0.6f;
                continue;
            }

            var nLetter = loadLetter(c);

            var mesh = nLetter.GetComponentInChildren<MeshFilter>().mesh;


            var combined = new Mesh();

            CombineInstance ci = new CombineInstance
            {
                mesh = mesh,
                transform = correctionTransform * Matrix4x4.Translate(-getCenterOfMesh(mesh))
            };

            // Merging with matrices bakes the centring, rotation and scale into the new mesh, so
            // the letter's transform keeps only the scale and position set below.
            combined.CombineMeshes(new[] { ci }, true, true);

            nLetter.GetComponentInChildren<MeshFilter>().mesh = combined;




            nLetter.transform.localScale = nLetter.transform.localScale * scalor;
            nLetter.transform.position = new Vector3(-additionalOffsetFromCorrecter, 0, 0);

            float extraSpaceTogo = 0.25f;

            // The advance uses the renderer's world-space bounds height on y, measured after the
            // scale change, plus 0.25 of spacing.
            float sizeHeight = nLetter.GetComponentInChildren<Renderer>().bounds.size.y;

            additionalOffsetFromCorrecter += (sizeHeight + extraSpaceTogo);


            //if we write the texts we dont want to see letters 
            nLetter.GetComponentInChildren<MeshRenderer>().enabled = false;

            writeLettersGo.Add(nLetter);


        }
    }

    private void removeLetters()
    {
        foreach (GameObject writeletterGo in writeLettersGo)
        {
            Destroy(writeletterGo);
        }
        writeLettersGo.Clear();
    }
    private void removeUnssuportedChars()
    {
        //StringBuilder string builder with clean symbol on null string supported

        String inputString = writtenText;

        // FormD splits accented letters into a base letter plus combining marks, and the marks are
        // dropped by the test below. For example, "Žofie 2!" becomes "Zofie 2".
        inputString = inputString.Normalize(NormalizationForm.FormD);
        StringBuilder builder = new StringBuilder();

        foreach (char c in inputString.ToCharArray())
        {
            if ((CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c) == true) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator)
            {

                builder.Append(c);
            }
        }

        String output = builder.ToString();

        if (string.IsNullOrEmpty(output))
        {
            // Input with nothing left after filtering is replaced by the word "Invalid", so the
            // stored text is never empty after the setter runs.
            writtenText = "Invalid";
        }
        else
        {
            writtenText = output;
        }
    }

    private GameObject loadLetter(char letter)
    {
        if (!char.IsLetterOrDigit(letter))
        {
            Debug.LogError("Has to be character");
            return null;
        }

        // The prefab path is the character itself appended to "Letters/letterObj", so upper and
        // lower case need separate assets. An absent prefab falls back to the missingLetter
        // object.
        GameObject letterGO = Resources.Load("Letters/letterObj" + letter) as GameObject;
        if (letterGO == null)
        {
            Debug.Log("Cant load letter" + letter);

            var missingLetterObj = Instantiate(missingLetter);

            // Set parent of letter new object
            missingLetterObj.transform.SetParent(this.transform, true);

            return missingLetterObj;
        }

        GameObject result = Instantiate(letterGO);

        // Set parent of letter new object
        result.transform.SetParent(this.transform, true);

        return result;
    }

    public GameObject  createTextWithBase(bool removeOriginal)
    {

        if (writtenText.Length == 0)
        {
            Debug.LogWarning("patient name is empty");
            // An empty name returns a new, empty GameObject rather than null.
            return new GameObject();
        }
        GameObject createdWithText = createLettersWithBase(writeLettersGo);


        // remove text from preview
        if (removeOriginal)
        {
            // Assigning through the property reruns filtering and letter generation rather than
            // just clearing the field.
            textToWrite = "";

        }

        return createdWithText;

    }

    void convertToWorldSpace(DMesh3 mesh, GameObject original)
    {
        MeshTransforms.Scale(mesh, original.transform.lossyScale);
        MeshTransforms.Rotate(mesh, original.transform.rotation);
        // The order scale, then rotate, then translate matches Unity's TRS order, so the mesh
        // lands where the object renders.
        MeshTransforms.Translate(mesh, original.transform.position);

    }

    public GameObject simpleMerge(List<GameObject> objectsToMerge)
    {

        var first = objectsToMerge[0].GetComponentInChildren<MeshFilter>().mesh;

        DMesh3 firstDmesh = g3UnityUtils.UnityMeshToDMesh(first);

        MeshEditor me = new MeshEditor(firstDmesh);

        bool firstObject = true;
        foreach (var objectToMerge in objectsToMerge)
        {



            if (firstObject)
            {
                firstObject = false;
                // The first object's mesh already seeds the editor, so it is only moved into world
                // space and never appended a second time.
                convertToWorldSpace(firstDmesh, objectToMerge);
            }
            else
            {
                var mesh = objectToMerge.GetComponentInChildren<MeshFilter>().mesh;
                var dMesh = g3UnityUtils.UnityMeshToDMesh(mesh);
                convertToWorldSpace(dMesh, objectToMerge);
                me.AppendMesh(dMesh);
            }



        }

        GameObject meshObject = new GameObject("MeshedText:" + this.writtenText);

        meshObject.AddComponent<MeshFilter>();
        g3UnityUtils.SetGOMesh(meshObject, me.Mesh);

        return meshObject;
    }

    private GameObject createLettersWithBase(List<GameObject> lettters)
    {

        var wholeText = new GameObject();
        wholeText.name = "TextHolder";
        foreach (GameObject letter in lettters)
        {
            // Each copy keeps the letter's world position but gets identity rotation, and its
            // renderer is re-enabled because writeText hid the originals.
            var newGO = GameObject.Instantiate(letter, letter.transform.position, Quaternion.identity, wholeText.transform);
            var meshRend = newGO.GetComponentInChildren<MeshRenderer>();
            meshRend.enabled = true;
        }



        return wholeText;
    }


}
