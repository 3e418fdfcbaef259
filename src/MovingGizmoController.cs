/*
 * Drives a scroll-snap ruler of tick cells that works as a numeric spinner for a teeth tool panel.
 * Start builds contentSize / cellSize cells. While the spinner is shown, each frame turns the
 * content's vertical offset into a value (one stepSize per cell, shifted by startingOffset and by
 * whole passes) and sends changes to the panel controller. addContent rebases the ruler on a new
 * value; after 0.6 s setZeroCell finds the cell that stands for zero, which Update marks and from
 * which every fifth line is accented. Pointer down and up bracket a move reported to the panel.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class MovingGizmoController : MonoBehaviour, LineForMovingGizmoCellDelegate, IPointerUpHandler, IPointerDownHandler
{

    /// <summary>
    /// The cell count is contentSize / cellSize with integer division: 600 / 10 gives 60 cells, and
    /// one full pass of the content is that many steps.
    /// </summary>
    public int cellSize = 10;
    public int contentSize = 600;
    public GameObject cellPrefab;
    public SimpleScrollSnap simpleScrollSnap;

    public GameObject content;
    public GameObject viewPort;
    public GameObject startingCell;
    public GameObject zeroCell;
    public GameObject selectedCell;
    public TeethTool teethToolType;
    public float stepSize = 1;

    /// <summary>
    /// The value that scroll position zero stands for; it is added to the slide value and set only
    /// in addContent.
    /// </summary>
    float startingOffset = 0;
    /// <summary>
    /// The number of whole contentSize lengths the starting cell sat from the origin at the last
    /// rebase; subtracted from the slide value as spinsOffset * cells * stepSize.
    /// </summary>
    int spinsOffset;
    int anotherSpinOffset = 0;
    bool isShown;

    float currentValue;

    [HideInInspector]
    public TeethToolPanelController toothPanelController;

    // Start is called before the first frame update
    void Start()
    {
        createCells();
    }

    /// <summary>
    /// Offsets within one step of the current value are ignored, and then only a missing zero cell
    /// is looked up again. With stepSize 1 and currentValue 0, 2.4 rebases to 2, while 0.7 changes
    /// nothing. A rebase returns the snap to panel 0, clears the old zero marker and looks for the
    /// new zero cell 0.6 s later.
    /// </summary>
    public void addContent(float startingOffset)
    {
        Debug.Log("Blue Offset " + startingOffset.ToString() + " "+ currentValue.ToString());

        if (Mathf.Abs(startingOffset - currentValue) > stepSize)
        {
            
            Debug.Log("Blue more then step");
            this.startingOffset = Mathf.Round(startingOffset / stepSize) * stepSize;
        }
        else
        {
            if (zeroCell == null)
            {
                StartCoroutine(setZeroCell(0.6f));
            }
            return;
        }

        simpleScrollSnap.GoToPanel(0);
        spinsOffset = getNumberOfSpins(startingCell);
        Debug.Log("Blue sping offset " + spinsOffset.ToString());
        if (zeroCell != null)
        {
            zeroCell.GetComponent<LineForMovingGizmoCell>().setStarting(false);
            zeroCell = null;
        }

        StartCoroutine(setZeroCell(0.6f));


    }

    public bool isValueMoreThenStepAway(float value)
    {
        return Mathf.Abs(value - currentValue) > stepSize;
    }
    

    /// <summary>
    /// Cell 0 becomes both the starting and the selected cell. Every fifth index is accented until
    /// redrawWidthLines rebases the accents on the zero cell.
    /// </summary>
    void createCells()
    {
        
        int size = contentSize / cellSize;
        for(int i = 0; i < size; i++)
        {
            GameObject cell = simpleScrollSnap.Add(cellPrefab, i); ;

            bool isAccented = i % 5 == 0;

            cell.GetComponent<LineForMovingGizmoCell>().setup(i, this, isAccented);
            
            if(i == 0)
            {
                startingCell = cell;
                selectedCell = startingCell;
            }
        }

    }

    /// <summary>
    /// Reads the content position with the same formula as getSlideValue, then folds the value into
    /// one pass. A value beyond ±cells * stepSize loses the nearest whole number of passes: with 60
    /// cells and stepSize 1, 130 becomes 130 - 2 * 60 = 10. The zero cell lies that many steps
    /// back, wrapped into 0..cells-1, so 10 gives -10 + 60 = 50 and -60 gives 60 % 60 = 0.
    /// </summary>
    IEnumerator setZeroCell(float time)
    {

        Debug.Log("Settubg zero cell");
        yield return new WaitForSeconds(time);
            
                float position = -(content.transform.localPosition.y + cellSize /2);
                Debug.Log("-- position " + position.ToString());
                float value = position / cellSize * stepSize;
                Debug.Log("-- value " + value.ToString());
                float spinOffsetValue = spinsOffset * getNumberOfCells() * stepSize;
                Debug.Log("-- spinOffsetValue " + spinOffsetValue.ToString());
                float valueWithoutSpins = value + startingOffset - spinOffsetValue;
                Debug.Log("-- currentValueWithoutSpins "+valueWithoutSpins.ToString());

                float roundValue = stepSize * getNumberOfCells();
                if (Mathf.Abs(valueWithoutSpins) > stepSize * getNumberOfCells())
                {

                    Debug.LogWarning("-- is not without spins!");
                    anotherSpinOffset = Mathf.RoundToInt(valueWithoutSpins / roundValue);
                    valueWithoutSpins = valueWithoutSpins - anotherSpinOffset * roundValue;
                    Debug.Log("-- currentValueWithoutSpins better " + valueWithoutSpins.ToString());

                }



                float valueWithSpins = value + startingOffset;

                Debug.Log("value spins " + valueWithSpins.ToString());

                int zeroCellIndex = Mathf.RoundToInt(-valueWithoutSpins / stepSize);
                if(zeroCellIndex < 0)
                {
                    zeroCellIndex = getNumberOfCells() + zeroCellIndex;
                }
                zeroCellIndex = zeroCellIndex % getNumberOfCells();

                Debug.Log("index" + zeroCellIndex.ToString());

                // Only the old marker is cleared here; Update switches the new zero cell's marker
                // on.
                if (zeroCell != null)
                {
                    zeroCell.GetComponent<LineForMovingGizmoCell>().setStarting(false);
                }

                zeroCell = simpleScrollSnap.Panels[Mathf.FloorToInt(zeroCellIndex)];



        redrawWidthLines(zeroCellIndex);
             }


    /// <summary>
    /// A cell is accented when its index differs from the zero index by a multiple of 5, in either
    /// direction: with zero cell 12, cells 2, 7, 12 and 17 are wide. A negative % result is nonzero
    /// exactly when the difference is not a multiple of 5.
    /// </summary>
    void redrawWidthLines(int zeroCellIndex)
    {
        foreach (var cell in simpleScrollSnap.Panels)
        {
                        
            LineForMovingGizmoCell lineCell = cell.GetComponent<LineForMovingGizmoCell>();

            if ((lineCell.getIndex() - zeroCellIndex) % 5 == 0)
            {
                lineCell.setAccented(true);
            }
            else
            {
                lineCell.setAccented(false);
            }
        }
    }

    /// <summary>
    /// With cellSize 10, stepSize 1 and no offsets, a content y of -105 gives -(-105 + 5) / 10 =
    /// 10. cellSize / 2 uses integer division.
    /// </summary>
    public float getSlideValue()
    {

        float value = -(content.transform.localPosition.y + cellSize/2)/cellSize * stepSize;
        float spinOffsetValue = spinsOffset * getNumberOfCells() * stepSize;
        float valueWithoutSpins = value + startingOffset - spinOffsetValue;
        
        return valueWithoutSpins;
    }

    // Update is called once per frame
    void Update()
    {
        

        // Values go to the panel only while the spinner is shown and only when they differ from
        // the last one sent.
        if (isShown)
        {
            float value = getSlideValue();

            if (value != currentValue)
            {
                currentValue = value;
                toothPanelController.spinnerValueChanged(currentValue);
            }
        }


        // The zero marker and its tap target stay on only while |currentValue| is at most half a
        // pass, which is up to 30 with 60 cells and stepSize 1.
        if(zeroCell != null)
        {
            if (Mathf.Abs(currentValue*2) > getNumberOfCells() * stepSize)
            {
                zeroCell.GetComponent<LineForMovingGizmoCell>().setStarting(false);
            }
            else
            {
                zeroCell.GetComponent<LineForMovingGizmoCell>().setStarting(true);
            }
        }
    }

    float beginMoveValue;

    /// <summary>
    /// Delegate callback from a cell's Toggle. Tapping the start cell reports a move that runs from
    /// beginMoveValue and ends at 0.
    /// </summary>
    public void cellSelected(GameObject selectedCell, int index)
    {
        this.selectedCell = selectedCell;

        if (selectedCell.GetComponent<LineForMovingGizmoCell>().isStartCell)
        {
            toothPanelController.spinnerMoveEnd(beginMoveValue, 0);
        }



    }


    /// <summary>
    /// Must be called before the spinner is shown or touched, because Update and the pointer
    /// handlers call the panel controller without a null check.
    /// </summary>
    public void addToothPanel(TeethToolPanelController toothPanelController)
    {

        this.toothPanelController = toothPanelController;
    }

    /// <summary>
    /// Hiding the spinner also stops Update from sending value changes.
    /// </summary>
    public void setSpinnerHidden(bool hidden)
    {
        isShown = !hidden;
        viewPort.SetActive(!hidden);

    }

    /// <summary>
    /// The (int) cast applies to the difference before the integer division, so the result
    /// truncates toward zero: y 1205 gives 1200 / 600 = 2, y -595 gives -1, and y -5 gives 0.
    /// </summary>
    int getNumberOfSpins(GameObject selectedObject)
    {
        return (int)(selectedObject.gameObject.transform.localPosition.y - cellSize / 2) / contentSize;
    }
    float getOriginalPosition(GameObject selectedObject)
    {
        int spins = getNumberOfSpins(selectedObject);

        return selectedObject.gameObject.transform.localPosition.y - spins * contentSize;
    }

    int getNumberOfCells()
    {
        return contentSize / cellSize;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        toothPanelController.spinnerMoveEnd(beginMoveValue, roundToWholeStep(currentValue));
    }

    /// <summary>
    /// beginMoveValue set here is the start value both for pointer up and for a start-cell tap.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        toothPanelController.spinnerMoveBegin();
        beginMoveValue = currentValue;
    }

    /// <summary>
    /// Snaps to the nearest multiple of stepSize: with stepSize 0.5, 2.6 gives Round(5.2) * 0.5 =
    /// 2.5.
    /// </summary>
    float roundToWholeStep(float value)
    {
        return Mathf.Round(value / stepSize) * stepSize;
    }
}
