// Stand-in for TextMesh Pro's TMPro.TMP_Dropdown (library not available here).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class OptionData
        {
            public string text;
            public Sprite image;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(Sprite image) { this.image = image; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
        }

        [Serializable]
        public class OptionDataList
        {
            public List<OptionData> options = new List<OptionData>();
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        public RectTransform template;
        public TMP_Text captionText;
        public TMP_Text itemText;
        public DropdownEvent onValueChanged = new DropdownEvent();
        [SerializeField] OptionDataList m_Options = new OptionDataList();
        [SerializeField] int m_Value;
        GameObject m_List;

        public List<OptionData> options { get => m_Options.options; set { m_Options.options = value ?? new List<OptionData>(); RefreshShownValue(); } }
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int v, bool sendCallback)
        {
            if (v == m_Value || options.Count == 0) return;
            m_Value = Mathf.Clamp(v, 0, Math.Max(0, options.Count - 1));
            RefreshShownValue();
            if (sendCallback) onValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            OptionData data = options.Count > 0 && m_Value >= 0 && m_Value < options.Count ? options[m_Value] : null;
            if (captionText != null) captionText.text = data != null ? data.text ?? string.Empty : string.Empty;
        }

        public void AddOptions(List<OptionData> options) { this.options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (string s in options) this.options.Add(new OptionData(s)); RefreshShownValue(); }
        public void AddOptions(List<Sprite> options) { foreach (Sprite s in options) this.options.Add(new OptionData(s)); RefreshShownValue(); }
        public void ClearOptions() { options.Clear(); m_Value = 0; RefreshShownValue(); }

        // Opens the list as a child "Dropdown List" holding one toggle "Item i: text" per option.
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_List != null) return;
            // The template and itemText are ignored, and no click blocker is made. TMP_Dropdown
            // builds the list by cloning the template and its item for each option.
            m_List = new GameObject("Dropdown List", typeof(RectTransform));
            m_List.transform.SetParent(transform, false);
            for (int i = 0; i < options.Count; i++)
            {
                int index = i;
                var item = new GameObject("Item " + i + ": " + options[i].text, typeof(RectTransform));
                item.transform.SetParent(m_List.transform, false);
                var label = new GameObject("Item Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                label.transform.SetParent(item.transform, false);
                label.text = options[i].text;
                var toggle = item.AddComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(i == m_Value);
                toggle.onValueChanged.AddListener(on => { value = index; Hide(); });
            }
        }

        public void Hide()
        {
            if (m_List == null) return;
            // The list is destroyed at once with no fade. TMP_Dropdown fades the list out and
            // destroys it after a short delay.
            Destroy(m_List);
            m_List = null;
            if (IsActive()) Select();
        }

        /// <summary>
        /// A click on an open dropdown closes it here. TMP_Dropdown only calls Show, so the list is
        /// closed through its blocker or by choosing an item.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (m_List == null) Show(); else Hide(); }
        public virtual void OnSubmit(BaseEventData eventData) => Show();
        protected override void Start() { base.Start(); RefreshShownValue(); }
        protected override void OnDisable() { Hide(); base.OnDisable(); }
    }
}
