using UnityEngine;
using UniversalDragDrop;

public class DragAndDropInitier : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        // Registers the drop callback once, when this component first starts.
        DragDrop.onDrop(paths =>
        {
        });
    }
}
