/*
 * Routes a click to one of three UnityEvents. A right-button click goes to onRightClick; otherwise
 * a left hold longer than CLICK_DURATION seconds goes to onLongClick and anything shorter goes to
 * onClick. Update times the hold by polling the global left mouse button, so a press anywhere
 * restarts the timer.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class TextButton : MonoBehaviour, IPointerClickHandler
{

    public UnityEvent onClick;
    public UnityEvent onLongClick;
    public UnityEvent onRightClick;


    public const float CLICK_DURATION = 1f;
    private bool clicking = false;
    private float totalDownTime = 0f;


    public void OnPointerClick(PointerEventData pointerEventData)
    {
        Debug.Log("Long click time " + totalDownTime);

        if (pointerEventData.button == PointerEventData.InputButton.Right)
        {
            this.onRightClick.Invoke();
        }
        else if (totalDownTime > CLICK_DURATION)
        {
            this.onLongClick.Invoke();
        }
        else
        {
            this.onClick.Invoke();
        }
    }

    void Update(){

        if (Input.GetMouseButtonDown(0))
        {
            totalDownTime = 0f;
            clicking = true;
        }

        if (clicking && Input.GetMouseButton(0))
        {
            totalDownTime += Time.deltaTime;
        }

        if (clicking && Input.GetMouseButtonUp(0))
        {
            clicking = false;
        }
    }
}
