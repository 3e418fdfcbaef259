/*
 * Rebuilds a strip of stage-step labels each time rebuild is called. It first destroys every
 * object the previous call created. It then lays out a left padding, then one text panel per name
 * with a divider before each panel after the first, and finally a right padding. All created
 * objects go into one list, which is how the next rebuild finds and removes them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class StageStepLabelBuilder : MonoBehaviour
{
    public GameObject stageStepTextTemplateGO;

    public GameObject stageStepDividerTemplateGO;

    public GameObject stageStepPaddingTemplateGO;

    private List<GameObject> createSteps = new List<GameObject>();

    public void rebuild(string[] names, int selected)
    {
        createSteps.ForEach(go => Destroy(go));
        createSteps.Clear();

        // With no names, the strip's own Image is hidden and nothing is created; the old objects
        // were already removed above.
        if (names.Length == 0)
        {
            GetComponent<Image>().enabled = false;
            return;
        }

        GetComponent<Image>().enabled = true;

        GameObject padding = Instantiate(stageStepPaddingTemplateGO, transform);
        createSteps.Add(padding);

        for(int i = 0; i < names.Length; i++)
        {
            // divider
            if (i > 0)
            {
                GameObject divider = Instantiate(stageStepDividerTemplateGO, transform);
                createSteps.Add(divider);

                // A divider is tinted when the step before it is at or before the selected one.
                // For example, with selected = 2 the dividers before panels 1, 2 and 3 are tinted,
                // which includes the divider that follows the selected step.
                if (i - 1 <= selected) divider.GetComponent<Image>().color = TeldezoColors.backgroundColor;
            }

            GameObject textPanel = Instantiate(stageStepTextTemplateGO, transform);
            // Steps before the selected index are marked completed, the selected one is active,
            // and only index 0 is flagged as first.
            textPanel.GetComponent<StageStepTextHandler>().setup(names[i], i == selected, i < selected, i == 0);
            createSteps.Add(textPanel);
        }

        GameObject paddingRight = Instantiate(stageStepPaddingTemplateGO, transform);
        createSteps.Add(paddingRight);
    }
}
