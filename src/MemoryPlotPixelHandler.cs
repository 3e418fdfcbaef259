using UnityEngine;

/// <summary>
/// Height is currentMemory scaled so that maxMemory maps to canvasSize. Values above maxMemory are
/// not clamped.
/// </summary>
public class MemoryPlotPixelHandler : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    public long maxMemory = 4000000;
    public DebugMemoryCounter memoryCounter;
    public float canvasSize = 256;

    // Update is called once per frame
    void Update()
    {
        float curMemPosition = (memoryCounter.currentMemory / (float)maxMemory) * canvasSize;
        this.GetComponent<RectTransform>().anchoredPosition = new Vector2(-1, curMemPosition);

    }
}
