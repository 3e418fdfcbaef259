// Stand-in for the SimpleScrollSnap UI component: panels stacked bottom to top in its content, one panel height
// apart, the first one's lower edge on the content's origin; going to a panel moves the content so that panel's centre sits
// at the view's origin, and the content stays snapped to the current panel as panels are added.
using System.Collections.Generic;
using UnityEngine;

public class SimpleScrollSnap : MonoBehaviour
{
    public RectTransform content;
    public GameObject[] Panels { get; private set; } = new GameObject[0];
    int current;

    Transform Content => content != null ? content : transform;

    public GameObject Add(GameObject panel, int index)
    {
        var list = new List<GameObject>(Panels);
        index = Mathf.Clamp(index, 0, list.Count);
        GameObject added = Instantiate(panel, Content, false);
        added.SetActive(true);
        list.Insert(index, added);
        Panels = list.ToArray();
        float y = 0;
        for (int i = 0; i < Panels.Length; i++)
        {
            Panels[i].transform.SetSiblingIndex(i);
            float h = Panels[i].transform is RectTransform rt ? rt.rect.height : 0f;
            Panels[i].transform.localPosition = new Vector3(0, y + h / 2, 0);
            y += h;
        }
        GoToPanel(current);
        return added;
    }

    public void GoToPanel(int panelNumber)
    {
        if (Panels.Length == 0) return;
        current = Mathf.Clamp(panelNumber, 0, Panels.Length - 1);
        Vector3 p = Panels[current].transform.localPosition;
        Content.localPosition = new Vector3(Content.localPosition.x, -p.y, Content.localPosition.z);
    }
}
