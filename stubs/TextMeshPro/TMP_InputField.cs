// Stand-in for TextMesh Pro's TMPro.TMP_InputField and TMP_InputValidator (library not available here).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_InputValidator : ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }

        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();

        public TMP_Text textComponent;
        public Graphic placeholder;
        public TMP_InputValidator inputValidator;
        public CharacterValidation characterValidation = CharacterValidation.None;
        public InputType inputType = InputType.Standard;
        public LineType lineType = LineType.SingleLine;
        public bool readOnly;
        public bool richText = true;
        [SerializeField] ContentType m_ContentType = ContentType.Standard;
        [SerializeField] int m_CharacterLimit;
        [SerializeField] string m_Text = string.Empty;
        int m_Anchor, m_Focus;

        public bool isFocused { get; private set; }

        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                switch (value)
                {
                    case ContentType.IntegerNumber: characterValidation = CharacterValidation.Integer; break;
                    case ContentType.DecimalNumber: characterValidation = CharacterValidation.Decimal; break;
                    case ContentType.Alphanumeric: characterValidation = CharacterValidation.Alphanumeric; break;
                    case ContentType.Name: characterValidation = CharacterValidation.Name; break;
                    case ContentType.EmailAddress: characterValidation = CharacterValidation.EmailAddress; break;
                    case ContentType.Pin: characterValidation = CharacterValidation.Digit; inputType = InputType.Password; break;
                    case ContentType.Password: characterValidation = CharacterValidation.None; inputType = InputType.Password; break;
                    case ContentType.Custom: return;
                    default: characterValidation = CharacterValidation.None; inputType = InputType.Standard; break;
                }
                if (value != ContentType.Pin && value != ContentType.Password && value != ContentType.Custom) inputType = InputType.Standard;
                if (value != ContentType.Standard && value != ContentType.Autocorrected && value != ContentType.Custom) lineType = LineType.SingleLine;
                UpdateLabel();
            }
        }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set { m_CharacterLimit = Math.Max(0, value); if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) SetText(m_Text.Substring(0, m_CharacterLimit), true); }
        }

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        public int caretPosition { get => m_Focus; set { selectionAnchorPosition = value; selectionFocusPosition = value; } }
        public int selectionAnchorPosition { get => m_Anchor; set => m_Anchor = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionFocusPosition { get => m_Focus; set => m_Focus = Mathf.Clamp(value, 0, m_Text.Length); }

        void SetText(string value, bool sendCallback)
        {
            // Assigned text is only cut to the character limit. TMP_InputField also passes
            // assigned text through the active character validation and, on a single-line field,
            // removes line breaks.
            value = value ?? string.Empty;
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (value == m_Text) return;
            m_Text = value;
            m_Anchor = Math.Min(m_Anchor, value.Length);
            m_Focus = Math.Min(m_Focus, value.Length);
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        void UpdateLabel()
        {
            if (textComponent != null)
                textComponent.text = inputType == InputType.Password ? new string('*', m_Text.Length) : m_Text;
            if (placeholder != null) placeholder.enabled = m_Text.Length == 0;
        }

        protected override void OnEnable() { base.OnEnable(); UpdateLabel(); }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || isFocused) return;
            isFocused = true;
            m_Anchor = 0;
            m_Focus = m_Text.Length;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            m_Anchor = m_Focus;
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Select();
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) { ActivateInputField(); return; }
            onSubmit.Invoke(m_Text);
            DeactivateInputField();
        }

        // Keyboard input of this stand-in: types the characters at the caret as a user would
        // ('\b' deletes backwards, '\n' submits a single-line field or ends the line of a multi-line one).
        public void TypeText(string input)
        {
            if (!isFocused) ActivateInputField();
            if (!isFocused || readOnly) return;
            foreach (char ch in input)
            {
                if (ch == '\b') { Backspace(); continue; }
                if (ch == '\n' || ch == '\r')
                {
                    if (lineType != LineType.MultiLineNewline) { OnSubmit(null); return; }
                }
                Append(ch);
            }
        }

        void Backspace()
        {
            int start = Math.Min(m_Anchor, m_Focus), end = Math.Max(m_Anchor, m_Focus);
            if (start == end) { if (start == 0) return; start--; }
            string t = m_Text.Remove(start, end - start);
            m_Anchor = m_Focus = start;
            SetText(t, true);
            caretPosition = start;
        }

        void Append(char ch)
        {
            if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit && m_Anchor == m_Focus) return;
            int start = Math.Min(m_Anchor, m_Focus), end = Math.Max(m_Anchor, m_Focus);
            string t = m_Text.Remove(start, end - start);
            int pos = start;
            if (characterValidation == CharacterValidation.CustomValidator || inputValidator != null)
            {
                if (inputValidator == null) return;
                if (inputValidator.Validate(ref t, ref pos, ch) == '\0') return;
            }
            else
            {
                char c = Validate(t, pos, ch);
                if (c == '\0') return;
                t = t.Insert(pos, c.ToString());
                pos++;
            }
            SetText(t, true);
            caretPosition = pos;
        }

        char Validate(string t, int pos, char ch)
        {
            switch (characterValidation)
            {
                // char.IsDigit also accepts non-ASCII digits, so the Digit, Integer and Decimal
                // checks accept more than TMP_InputField, which allows only '0' to '9'.
                case CharacterValidation.Digit: return char.IsDigit(ch) ? ch : '\0';
                case CharacterValidation.Integer:
                    if (char.IsDigit(ch)) return pos == 0 && t.StartsWith("-") ? '\0' : ch;
                    return ch == '-' && pos == 0 && !t.Contains("-") ? ch : '\0';
                case CharacterValidation.Decimal:
                    if (char.IsDigit(ch)) return pos == 0 && t.StartsWith("-") ? '\0' : ch;
                    if (ch == '-') return pos == 0 && !t.Contains("-") ? ch : '\0';
                    return (ch == '.' || ch == ',') && !t.Contains(".") && !t.Contains(",") ? ch : '\0';
                // Any Unicode letter or digit passes here. TMP_InputField's Alphanumeric check
                // allows only ASCII letters and digits.
                case CharacterValidation.Alphanumeric: return char.IsLetterOrDigit(ch) ? ch : '\0';
                // Letters are taken as typed, with no rule on repeated spaces or apostrophes.
                // TMP_InputField's Name check also capitalises the start of each word.
                case CharacterValidation.Name: return char.IsLetter(ch) || ch == ' ' || ch == '\'' || ch == '-' ? ch : '\0';
                case CharacterValidation.EmailAddress:
                    if (char.IsLetterOrDigit(ch) || "!#$%&'*+-/=?^_`{|}~.".IndexOf(ch) >= 0) return ch;
                    return ch == '@' && !t.Contains("@") ? ch : '\0';
                // Regex falls through to here, so the stub accepts any character. TMP_InputField
                // tests the text against its regex value instead.
                default: return ch;
            }
        }
    }
}
