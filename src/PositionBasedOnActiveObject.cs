/*
 * Each frame, moves this RectTransform to onRect's position when sourceGO turns active and to
 * offRect's when it turns inactive; rect sizes are ignored.
 */
using UnityEngine;

public class PositionBasedOnActiveObject : MonoBehaviour
{
    public GameObject sourceGO;

    public Rect onRect;
    public Rect offRect;

    /// <summary>
    /// Starts false, so an initially inactive source causes no move until it first activates.
    /// </summary>
    private bool wasActive;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        if (sourceGO!= null)
        {
            if (sourceGO.activeSelf && !wasActive)
            {
                wasActive = true;
                GetComponent<RectTransform>().anchoredPosition = onRect.position;
            } else if (!sourceGO.activeSelf && wasActive)
            {
                wasActive = false;
                GetComponent<RectTransform>().anchoredPosition = offRect.position;
            }
        }
    }
}
