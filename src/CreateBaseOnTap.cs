/*
 * On click, builds a text object with a base through LetterCreator, writes this component's text
 * into it and places it at (2, 2, 2).
 */
using UnityEngine;

public class CreateBaseOnTap : MonoBehaviour
{
    public LetterCreator letterCreator;
    public string textToWrite;

    public void OnMouseDown()
    {
        GameObject textObject = letterCreator.createTextWithBase(true);
        letterCreator.textToWrite = textToWrite;
        letterCreator.writeText();
        textObject.transform.position = new Vector3(2, 2, 2);
    }
}
