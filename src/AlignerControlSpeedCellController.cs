using System.Globalization;
using TMPro;
using UnityEngine;

/// <summary>
/// One row of the speed settings panel: the speed of one tool, typed as a number (dot or comma as decimal separator).
/// </summary>
public class AlignerControlSpeedCellController : MonoBehaviour
{
    public TeethTool toolType;
    public TMP_InputField speedInputField;

    public void saveDefaultSpeed(float speed)
    {
        speedInputField.text = speed.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null when the field is empty or holds no number.
    /// </summary>
    public float? getSpeed()
    {
        float speed;
        if (float.TryParse(speedInputField.text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out speed))
        {
            return speed;
        }
        return null;
    }
}
