// Stand-in for Lean GUI's Lean.Gui.LeanButton, LeanToggle and LeanSwitch: a click (pointer click or submit) fires
// the button's OnClick, flips the toggle, and moves the switch to its next state.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Lean.Gui
{
    public class LeanButton : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public UnityEvent OnClick = new UnityEvent();

        public void OnPointerClick(PointerEventData eventData) => Click();
        public void OnSubmit(BaseEventData eventData) => Click();

        void Click()
        {
            if (isActiveAndEnabled && IsInteractable()) OnClick.Invoke();
        }
    }

    public class LeanToggle : MonoBehaviour, IPointerClickHandler
    {
        public bool On;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled) On = !On;
        }
    }

    public class LeanSwitch : MonoBehaviour, IPointerClickHandler
    {
        public int State;
        public int StateCount = 2;
        public UnityEvent<int> OnChangedState = new UnityEvent<int>();

        // Shows the given state; with notify the OnChangedState listeners hear it, even when it was already shown.
        public void Switch(int state, bool notify)
        {
            State = state;
            if (notify) OnChangedState.Invoke(state);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled) Switch((State + 1) % Mathf.Max(1, StateCount), true);
        }
    }
}
