// Stand-in for UnityEngine.UI.InputField: no keyboard. Setting `text` does what typing the whole text
// would do in Unity: line breaks dropped on single-line fields, each character passed through
// onValidateInput (or the character validation), the character limit applied, then onValueChanged.
// onEndEdit fires when editing ends (the player's `type` fires it after setting text).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] ContentType m_ContentType = ContentType.Standard;
        [SerializeField] InputType m_InputType = InputType.Standard;
        [SerializeField] LineType m_LineType = LineType.SingleLine;
        [SerializeField] CharacterValidation m_CharacterValidation = CharacterValidation.None;
        [SerializeField] int m_CharacterLimit = 0;
        [SerializeField] bool m_ReadOnly = false;
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] protected string m_Text = string.Empty;

        OnValidateInput m_OnValidateInput;
        bool m_HasFocus;

        public Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; } }
        /// <summary>
        /// The value is only stored here; Unity's setter also sets lineType, inputType and
        /// characterValidation to match a non-Custom type, so IntegerNumber gives Integer
        /// validation on a single line.
        /// </summary>
        public ContentType contentType { get { return m_ContentType; } set { m_ContentType = value; } }
        public InputType inputType { get { return m_InputType; } set { m_InputType = value; } }
        public LineType lineType { get { return m_LineType; } set { m_LineType = value; } }
        public CharacterValidation characterValidation { get { return m_CharacterValidation; } set { m_CharacterValidation = value; } }
        public bool readOnly { get { return m_ReadOnly; } set { m_ReadOnly = value; } }
        public bool multiLine { get { return m_LineType != LineType.SingleLine; } }
        public bool isFocused { get { return m_HasFocus; } }

        public int characterLimit
        {
            get { return m_CharacterLimit; }
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit)
                {
                    text = m_Text.Substring(0, m_CharacterLimit);
                }
            }
        }

        public SubmitEvent onEndEdit { get { return m_OnEndEdit; } set { m_OnEndEdit = value; } }
        public OnChangeEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
        public OnValidateInput onValidateInput { get { return m_OnValidateInput; } set { m_OnValidateInput = value; } }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        void SetText(string value, bool sendCallback)
        {
            if (text == value)
            {
                return;
            }
            if (value == null)
            {
                value = string.Empty;
            }
            if (m_LineType == LineType.SingleLine)
            {
                value = value.Replace("\n", "").Replace("\t", "");
            }

            if (onValidateInput != null || characterValidation != CharacterValidation.None)
            {
                m_Text = string.Empty;
                OnValidateInput validatorMethod = onValidateInput ?? Validate;
                int charactersToCheck = characterLimit > 0 ? Math.Min(characterLimit, value.Length) : value.Length;
                for (int i = 0; i < charactersToCheck; ++i)
                {
                    char c = validatorMethod(m_Text, m_Text.Length, value[i]);
                    if (c != 0)
                    {
                        m_Text += c;
                    }
                }
            }
            else
            {
                m_Text = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
            }

            if (m_TextComponent != null)
            {
                // The label gets the raw text for every content type; Unity's label shows
                // asterisks for Password, and the placeholder is enabled only while the text is
                // empty.
                m_TextComponent.text = m_Text;
            }
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(m_Text);
            }
        }

        /// <summary>Unity's rules for the built-in character validations.</summary>
        protected char Validate(string text, int pos, char ch)
        {
            if (characterValidation == CharacterValidation.None || !enabled)
            {
                return ch;
            }
            if (characterValidation == CharacterValidation.Integer || characterValidation == CharacterValidation.Decimal)
            {
                bool cursorBeforeDash = pos == 0 && text.Length > 0 && text[0] == '-';
                bool dashInSelection = text.Length > 0 && text[0] == '-' && pos == 0;
                if (!cursorBeforeDash || dashInSelection)
                {
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && (pos == 0 || dashInSelection)) return ch;
                    if (ch == '.' && characterValidation == CharacterValidation.Decimal && !text.Contains(".")) return ch;
                }
            }
            else if (characterValidation == CharacterValidation.Alphanumeric)
            {
                if (ch >= 'A' && ch <= 'Z') return ch;
                if (ch >= 'a' && ch <= 'z') return ch;
                if (ch >= '0' && ch <= '9') return ch;
            }
            else if (characterValidation == CharacterValidation.Name)
            {
                if (char.IsLetter(ch))
                {
                    if (char.IsLower(ch) && (pos == 0 || text[pos - 1] == ' '))
                    {
                        return char.ToUpper(ch);
                    }
                    if (char.IsUpper(ch) && pos > 0 && text[pos - 1] != ' ' && text[pos - 1] != '\'')
                    {
                        return char.ToLower(ch);
                    }
                    return ch;
                }
                if (ch == '\'' && !text.Contains("'") && !(pos > 0 && (text[pos - 1] == ' ' || text[pos - 1] == '\'')))
                {
                    return ch;
                }
                if (ch == ' ' && pos > 0 && text[pos - 1] != ' ' && text[pos - 1] != '\'')
                {
                    return ch;
                }
            }
            else if (characterValidation == CharacterValidation.EmailAddress)
            {
                if (ch >= 'A' && ch <= 'Z') return ch;
                if (ch >= 'a' && ch <= 'z') return ch;
                if (ch >= '0' && ch <= '9') return ch;
                if (ch == '@' && text.IndexOf('@') == -1) return ch;
                if ("!#$%&'*+-/=?^_`{|}~".IndexOf(ch) != -1) return ch;
                if (ch == '.')
                {
                    char lastChar = text.Length > 0 ? text[Mathf.Clamp(pos, 0, text.Length - 1)] : ' ';
                    char nextChar = text.Length > 0 ? text[Mathf.Clamp(pos + 1, 0, text.Length - 1)] : '\n';
                    if (lastChar != '.' && nextChar != '.') return ch;
                }
            }
            return (char)0;
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            // Focus is taken at once here; Unity defers it to the next update and also requires a
            // text component with a font.
            m_HasFocus = true;
        }

        public void DeactivateInputField()
        {
            if (!m_HasFocus)
            {
                return;
            }
            m_HasFocus = false;
            SendOnSubmit();
        }

        void SendOnSubmit()
        {
            m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            if (!m_HasFocus)
            {
                ActivateInputField();
            }
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }
}
