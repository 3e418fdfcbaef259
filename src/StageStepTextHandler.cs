/*
 * Configures one step label. It sets the text, shows the underline only for the active step and
 * the tick only for completed steps. Either of those two states turns on the background and
 * switches the text to the background color. It then adjusts the edges of the background rect.
 */
using UnityEngine;
using UnityEngine.UI;

using TMPro;

public class StageStepTextHandler : MonoBehaviour
{
    public GameObject underline;

    public TextMeshProUGUI uiText;

    public GameObject completedTick;

    public GameObject background;

    public void setup(string text, bool isActive, bool isCompleted, bool isFirst)
    {
        uiText.text = text;

        underline.SetActive(isActive);
        completedTick.SetActive(isCompleted);

        if (isCompleted || isActive)
        {
            uiText.color = TeldezoColors.backgroundColor;
            background.SetActive(true);
        }
        else
        {
            uiText.color = Color.white;
            background.SetActive(false);
        }

        RectTransform rectTransBg = background.GetComponent<RectTransform>();

        // A completed step's background is stretched so its right edge sits 80 units past its
        // right anchor.
        if (isCompleted) rectTransBg.offsetMax = new Vector2(80, rectTransBg.offsetMax.y);

        // Every step but the first has its background's left edge set flush to its anchor; the
        // first keeps the template's left offset.
        if (isFirst == false) rectTransBg.offsetMin = new Vector2(0, rectTransBg.offsetMin.y);
    }
}
