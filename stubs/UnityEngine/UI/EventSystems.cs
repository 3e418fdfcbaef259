// Stand-in for Unity's UnityEngine.EventSystems (event system, pointer data, handler interfaces) (engine not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        protected readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        public bool used { get; private set; }
        public void Use() => used = true;
        public void Reset() => used = false;
        public GameObject selectedObject
        {
            get => m_EventSystem != null ? m_EventSystem.currentSelectedGameObject : null;
            set { if (m_EventSystem != null) m_EventSystem.SetSelectedGameObject(value, this); }
        }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public float distance;
        public int depth;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector2 screenPosition;
        public bool isValid => module != null && gameObject != null;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public int pointerId;
        public Vector2 position;
        public Vector2 delta;
        public Vector2 pressPosition;
        public InputButton button;
        public int clickCount;
        public bool dragging;
        public RaycastResult pointerCurrentRaycast;
        public RaycastResult pointerPressRaycast;
        public GameObject pointerEnter;
        public GameObject pointerPress;
        public GameObject pointerDrag;
        public Camera pressEventCamera => pointerPressRaycast.module != null ? pointerPressRaycast.module.eventCamera : null;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        internal static readonly List<BaseRaycaster> all = new List<BaseRaycaster>();
        protected override void OnEnable() { base.OnEnable(); if (!all.Contains(this)) all.Add(this); }
        protected override void OnDisable() { all.Remove(this); base.OnDisable(); }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        public static EventSystem current
        {
            get { systems.RemoveAll(s => s == null); return systems.Count > 0 ? systems[0] : null; }
            set { int i = systems.IndexOf(value); if (i > 0) { systems.RemoveAt(i); systems.Insert(0, value); } }
        }

        public GameObject firstSelectedGameObject;
        GameObject selected;
        bool selecting;

        // Pointer state of this stand-in: the start sets the UI object under the pointer (null when none).
        public GameObject pointerOverGameObject;

        public GameObject currentSelectedGameObject => selected;
        public bool alreadySelecting => selecting;

        protected override void OnEnable() { base.OnEnable(); systems.Add(this); }
        protected override void OnDisable() { systems.Remove(this); base.OnDisable(); }
        protected override void Start()
        {
            base.Start();
            if (firstSelectedGameObject != null && selected == null) SetSelectedGameObject(firstSelectedGameObject);
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (selecting) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            selecting = true;
            try
            {
                if (selected == this.selected) return;
                GameObject old = this.selected;
                if (old != null) ExecuteEvents.Execute<IDeselectHandler>(old, pointer, (h, d) => h.OnDeselect(d));
                this.selected = selected;
                if (selected != null) ExecuteEvents.Execute<ISelectHandler>(selected, pointer, (h, d) => h.OnSelect(d));
            }
            finally { selecting = false; }
        }

        public bool IsPointerOverGameObject() => pointerOverGameObject != null && pointerOverGameObject.activeInHierarchy;
        /// <summary>
        /// The pointerId is ignored, so every id gets the same answer from the one stored object,
        /// unlike Unity, which asks the input module about that pointer.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) => IsPointerOverGameObject();

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            BaseRaycaster.all.RemoveAll(r => r == null);
            foreach (BaseRaycaster r in BaseRaycaster.all.ToArray())
                if (r != null && r.IsActive()) r.Raycast(eventData, raycastResults);
            // Results are ordered only by sortingOrder, then depth, both highest first, whereas
            // Unity also compares raycaster priority, sorting layer and distance; List.Sort is not
            // stable, so results with equal keys may come out in any order.
            raycastResults.Sort((a, b) => b.sortingOrder != a.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder) : b.depth.CompareTo(a.depth));
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, d) => h.OnPointerDown((PointerEventData)d);
        public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, d) => h.OnPointerUp((PointerEventData)d);
        public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, d) => h.OnBeginDrag((PointerEventData)d);
        public static readonly EventFunction<IDragHandler> dragHandler = (h, d) => h.OnDrag((PointerEventData)d);
        public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, d) => h.OnEndDrag((PointerEventData)d);
        public static readonly EventFunction<ISubmitHandler> submitHandler = (h, d) => h.OnSubmit(d);
        public static readonly EventFunction<ISelectHandler> selectHandler = (h, d) => h.OnSelect(d);
        public static readonly EventFunction<IDeselectHandler> deselectHandler = (h, d) => h.OnDeselect(d);

        // Calls the handler on every active and enabled component of the object that implements T.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            bool any = false;
            foreach (Component c in target.GetComponents<Component>())
            {
                if (!(c is T h)) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                any = true;
                try { functor(h, eventData); } catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
        {
            foreach (Component c in go.GetComponents<Component>())
                if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)) return true;
            return false;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            GameObject go = GetEventHandler<T>(root);
            if (go != null) Execute(go, eventData, callbackFunction);
            return go;
        }
    }
}
