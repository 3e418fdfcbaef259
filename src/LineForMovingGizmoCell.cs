/*
 * A single tick cell of a scrolling ruler. setup stores its index and delegate and sets its line
 * width, setStarting shows a marker and makes the cell's Toggle interactable only while it is the
 * start cell, and turning that Toggle on reports the cell to its delegate.
 */
using UnityEngine;
using UnityEngine.UI;

public class LineForMovingGizmoCell : MonoBehaviour
{
    int lineLenghtNormal = 10;
    int lineLenghtAccented = 16;

    int index;
    public LineForMovingGizmoCellDelegate celldelegate;

    public Toggle toggle;
    public GameObject isStartCircle;
    public RectTransform lineTransform;

    public bool isStartCell;


    public void setup(int index, LineForMovingGizmoCellDelegate celldelegate, bool isAccented)
    {
        this.name = index.ToString();
        this.index = index;
        this.celldelegate = celldelegate;
        
        setAccented(isAccented);
        // Every cell starts unmarked and not interactable until the controller marks a zero cell.
        setStarting(false);


    }

    public void setStarting(bool enabled)
    {
        isStartCell = enabled;
        this.isStartCircle.SetActive(enabled);
        this.gameObject.GetComponent<Toggle>().interactable = enabled;
    }

    
    public void setAccented(bool isAccented)
    {
        // Accented lines are 16 units wide and normal ones 10; only the x of sizeDelta changes, so
        // the height stays as laid out.
        int size = isAccented ? lineLenghtAccented : lineLenghtNormal;

        lineTransform.sizeDelta = new Vector2(size, lineTransform.sizeDelta.y);
    }

    public int getIndex()
    {
        return index;
    }

    // Start is called before the first frame update
    void Start()
    {
        // The listener is attached in Start, so Toggle changes before Start are not reported.
        toggle.onValueChanged.AddListener((bool a) => {
            toggleValueChanged();
        });
    }

    void toggleValueChanged()
    {

        // Only switching on is reported; switching off is ignored.
        if (toggle.isOn)
        {
            celldelegate.cellSelected(this.gameObject, index);
        }
    }

    public void buttonTapped()
    {
        Debug.LogWarning("button tapped");
    }

}
