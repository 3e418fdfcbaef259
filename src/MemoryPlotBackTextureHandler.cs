using UnityEngine;

/// <summary>
/// Shifts the plot 1 unit left on one frame in every moveTimeInterval + 1, and returns it to 0 on
/// the other frames.
/// </summary>
public class MemoryPlotBackTextureHandler : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    private int decounter = 0;
    public int moveTimeInterval = 5;



    // Update is called once per frame
    void Update()
    {
        if (decounter <= 0)
        {
            this.GetComponent < RectTransform>().anchoredPosition = new Vector2(-1,0);
            decounter = moveTimeInterval;
        }
        else
        {
            this.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 0);
        }
        decounter--;
    }
}
