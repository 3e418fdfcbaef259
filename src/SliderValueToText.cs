/*
 * Shows a slider's value in the Text on the same object.
 */
using UnityEngine;
using UnityEngine.UI;


public class SliderValueToText : MonoBehaviour
{

    Text text;

    void Awake()
    {

        text = GetComponent<Text>();
    }


    public void SetText(Slider slider)
    {

        // The value is rounded to two decimals, so 3.14159 shows as 3.14.
        text.text = System.Math.Round(slider.value, 2).ToString();
    }
}
