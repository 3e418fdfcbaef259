// Stand-in for Unity's UnityEngine.UI selectables (Selectable, Button, Toggle, Slider) and ScrollRect (engine not available here).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    [Serializable]
    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        [SerializeField] bool m_Interactable = true;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        public Navigation navigation = Navigation.defaultNavigation;
        public Transition transition = Transition.ColorTint;
        public Graphic targetGraphic;
        protected bool hasSelection;

        public ColorBlock colors { get => m_Colors; set { m_Colors = value; UpdateTint(); } }
        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                UpdateTint();
            }
        }

        public virtual bool IsInteractable() => m_Interactable && CanvasGroup.AllowsInteraction(gameObject);

        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; UpdateTint(); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; UpdateTint(); }

        protected override void OnEnable() { base.OnEnable(); UpdateTint(); }

        protected override void OnDisable()
        {
            if (hasSelection && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
            base.OnDisable();
        }

        /// <summary>
        /// Only the disabled, selected and normal colors are chosen here, and only for ColorTint;
        /// unlike Unity, this stub never shows the highlighted or pressed colors, and the
        /// SpriteSwap and Animation transitions change nothing.
        /// </summary>
        void UpdateTint()
        {
            if (transition != Transition.ColorTint || targetGraphic == null) return;
            Color c = !IsInteractable() ? m_Colors.disabledColor : hasSelection ? m_Colors.selectedColor : m_Colors.normalColor;
            targetGraphic.CrossFadeColor(c * m_Colors.colorMultiplier, m_Colors.fadeDuration, true, true);
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        /// <summary>
        /// Unity's Button also shows the pressed state briefly after a submit and then fades back;
        /// this stub only invokes onClick.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] bool m_IsOn;

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            // The graphic always switches instantly in this stub, unlike Unity, whose default Fade
            // transition fades it over a short time; there is also no toggle group, so turning one
            // toggle on never turns others off.
            if (graphic != null) graphic.CrossFadeAlpha(m_IsOn ? 1f : 0f, 0f, true);
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }

        void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) InternalToggle();
        }

        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction = Direction.LeftToRight;
        public RectTransform fillRect, handleRect;
        public SliderEvent onValueChanged = new SliderEvent();
        [SerializeField] float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] bool m_WholeNumbers;

        public float minValue { get => m_MinValue; set { if (m_MinValue != value) { m_MinValue = value; Set(m_Value, true); } } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue != value) { m_MaxValue = value; Set(m_Value, true); } } }
        public bool wholeNumbers { get => m_WholeNumbers; set { if (m_WholeNumbers != value) { m_WholeNumbers = value; Set(m_Value, true); } } }
        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        float Clamp(float input)
        {
            float v = Mathf.Clamp(input, Math.Min(m_MinValue, m_MaxValue), Math.Max(m_MinValue, m_MaxValue));
            return m_WholeNumbers ? Mathf.Round(v) : v;
        }

        /// <summary>
        /// Unlike Unity, no fill or handle rect is moved when the value changes: fillRect,
        /// handleRect and direction are never read in this stub, and there is no pointer dragging
        /// of the handle.
        /// </summary>
        protected virtual void Set(float input, bool sendCallback)
        {
            float v = Clamp(input);
            if (m_Value == v) return;
            m_Value = v;
            if (sendCallback) onValueChanged.Invoke(v);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true, vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float elasticity = 0.1f;
        public bool inertia = true;
        public float decelerationRate = 0.135f;
        /// <summary>
        /// Scroll-wheel input is not handled in this stub (no IScrollHandler), so scrollSensitivity
        /// is never read, unlike Unity, where it scales wheel scrolling.
        /// </summary>
        public float scrollSensitivity = 1f;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();
        public Vector2 velocity;

        RectTransform viewRect => viewport != null ? viewport : transform as RectTransform;

        // Content and view bounds in the view's local space, as (min, size).
        void Bounds(out Vector2 viewMin, out Vector2 viewSize, out Vector2 contentMin, out Vector2 contentSize)
        {
            RectTransform view = viewRect;
            Rect vr = view.rect;
            viewMin = vr.min; viewSize = vr.size;
            contentMin = viewMin; contentSize = viewSize;
            if (content == null) return;
            Vector3[] c = new Vector3[4];
            content.GetWorldCorners(c);
            Vector2 a = view.InverseTransformPoint(c[0]), b = view.InverseTransformPoint(c[2]);
            contentMin = Vector2.Min(a, b);
            contentSize = Vector2.Max(a, b) - contentMin;
        }

        float GetNormalized(int axis)
        {
            Bounds(out Vector2 vMin, out Vector2 vSize, out Vector2 cMin, out Vector2 cSize);
            float extra = cSize[axis] - vSize[axis];
            if (extra <= 0f) return vMin[axis] > cMin[axis] ? 1f : 0f;
            return (vMin[axis] - cMin[axis]) / extra;
        }

        void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            Bounds(out Vector2 vMin, out Vector2 vSize, out Vector2 cMin, out Vector2 cSize);
            float extra = cSize[axis] - vSize[axis];
            float newMin = vMin[axis] - value * extra;
            float delta = newMin - cMin[axis];
            if (Mathf.Abs(delta) <= 0.01f) return;
            Vector2 p = content.anchoredPosition;
            p[axis] += delta;
            content.anchoredPosition = p;
            velocity[axis] = 0f;
            onValueChanged.Invoke(normalizedPosition);
        }

        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }

        public void StopMovement() => velocity = Vector2.zero;

        bool m_Dragging;
        Vector2 m_PointerStart, m_ContentStart;

        bool Drag(PointerEventData data, out Vector2 local) =>
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, data.position, data.pressEventCamera, out local);

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            velocity = Vector2.zero;
            if (!Drag(eventData, out m_PointerStart)) return;
            m_ContentStart = content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || !Drag(eventData, out Vector2 local)) return;
            Vector2 target = m_ContentStart + (local - m_PointerStart);
            Vector2 before = content.anchoredPosition;
            Vector2 step = target - before;
            if (!horizontal) step.x = 0f;
            if (!vertical) step.y = 0f;
            Move(step);
            float dt = Time.unscaledDeltaTime;
            if (dt > 0f) velocity = (content.anchoredPosition - before) / dt;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) m_Dragging = false;
        }

        void Move(Vector2 delta)
        {
            Vector2 before = normalizedPosition;
            content.anchoredPosition += delta;
            // Elastic is treated like Clamped here: the content is snapped back inside the bounds
            // at once, unlike Unity, which lets it overshoot while dragging and springs it back
            // using elasticity; elasticity is never read.
            if (movementType != MovementType.Unrestricted)
            {
                Bounds(out Vector2 vMin, out Vector2 vSize, out Vector2 cMin, out Vector2 cSize);
                Vector2 fix = Vector2.zero;
                for (int i = 0; i < 2; i++)
                {
                    float lo = vMin[i] - Math.Max(0f, cSize[i] - vSize[i]), hi = vMin[i];
                    if (cSize[i] < vSize[i]) lo = hi = vMin[i] + (vSize[i] - cSize[i]) * content.pivot[i];
                    if (cMin[i] < lo) fix[i] = lo - cMin[i]; else if (cMin[i] > hi) fix[i] = hi - cMin[i];
                }
                content.anchoredPosition += fix;
            }
            if (normalizedPosition != before) onValueChanged.Invoke(normalizedPosition);
        }

        protected virtual void LateUpdate()
        {
            if (content == null || m_Dragging || velocity == Vector2.zero) return;
            if (!inertia) { velocity = Vector2.zero; return; }
            float dt = Time.unscaledDeltaTime;
            Vector2 v = velocity;
            if (!horizontal) v.x = 0f;
            if (!vertical) v.y = 0f;
            Move(v * dt);
            velocity *= Mathf.Pow(decelerationRate, dt);
            if (velocity.sqrMagnitude < 1f) velocity = Vector2.zero;
        }
    }
}
