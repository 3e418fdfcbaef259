/*
 * Input validator that accepts digits and at most one decimal separator, either dot or comma.
 */
using TMPro;
using UnityEngine;

[CreateAssetMenu(fileName = "Input Field Validator", menuName = "Input Field Validator")]
public class SettingsNumberInputValidator : TMP_InputValidator
{
    /// <summary>
    /// Accepted characters are inserted into text here and pos advances, with the character
    /// returned; anything rejected returns '\0' and leaves text and pos unchanged. Example: with
    /// "3,5" a typed '.' is rejected.
    /// </summary>
    public override char Validate(ref string text, ref int pos, char ch)
    {
        Debug.Log(string.Format("Text: {0}| Pos: {1}| ch:{2}", text, pos, ch));
        bool insert = false;
        if (char.IsNumber(ch))
        {
            // only insert number as is
            text = text.Insert(pos, ch.ToString());
            insert = true;
        } else if (ch == '.' || ch == ',') // only a single comma or dot can be present
        {
            insert = !text.Contains(".") && !text.Contains(",");
            if(insert)
            {
                text = text.Insert(pos, ch.ToString());
            }
        }
        if(insert)
        {
            pos += 1;
            return ch;
        }
        return '\0';
    }
}
