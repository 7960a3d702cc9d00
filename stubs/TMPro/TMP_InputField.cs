// Stand-in for TMPro (TextMeshPro is not on these machines): only what Clans calls.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            IntegerNumber
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string m_text = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public ContentType contentType { get; set; }
        public bool isFocused { get; private set; }

        // 0 means no limit; a longer text is cut.
        public int characterLimit { get; set; }

        // A change from code notifies the listeners, as typing would.
        public string text
        {
            get => m_text;
            set
            {
                string old = m_text;
                SetTextWithoutNotify(value);
                if (m_text != old)
                {
                    onValueChanged.Invoke(m_text);
                }
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            input = input ?? "";
            m_text = characterLimit > 0 && input.Length > characterLimit ? input.Substring(0, characterLimit) : input;
        }

        // Focuses the field and makes it the event system's selection.
        public void ActivateInputField()
        {
            isFocused = true;
            EventSystem.current?.StandInSelect(gameObject);
        }

        // The caret is not shown on a headless host.
        public void MoveTextEnd(bool shift)
        {
        }

        internal override Component StandInCloneFor(GameObject owner)
        {
            TMP_InputField copy = (TMP_InputField)base.StandInCloneFor(owner);
            copy.onValueChanged = new OnChangeEvent();
            return copy;
        }
    }
}
