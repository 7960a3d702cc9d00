// Stand-in for UnityEngine.UI (Unity's UI library is not on these machines): only what Clans calls.
// No pointer drives these on a headless host; their values and events work as set from code.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
        public float fadeDuration;
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite;
        public Sprite pressedSprite;
        public Sprite selectedSprite;
        public Sprite disabledSprite;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            ColorTint,
            SpriteSwap
        }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// Here colors starts as an all-zero ColorBlock, with clear colours and a multiplier of 0.
        /// Unity's Selectable starts with ColorBlock.defaultColorBlock, so code that reads colors
        /// before setting it sees different values.
        /// </summary>
        public ColorBlock colors { get; set; }
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // Listeners added in code are not copied with the object.
        internal override Component StandInCloneFor(GameObject owner)
        {
            Button copy = (Button)base.StandInCloneFor(owner);
            copy.onClick = new ButtonClickedEvent();
            return copy;
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool m_isOn;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        // A change from code notifies the listeners, as a click would.
        public bool isOn
        {
            get => m_isOn;
            set
            {
                if (m_isOn == value)
                {
                    return;
                }
                m_isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_isOn = value;

        internal override Component StandInCloneFor(GameObject owner)
        {
            Toggle copy = (Toggle)base.StandInCloneFor(owner);
            copy.onValueChanged = new ToggleEvent();
            return copy;
        }
    }

    public class Scrollbar : Selectable
    {
        public float size { get; set; } = 0.2f;
    }

    public class ScrollRect : MonoBehaviour
    {
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        private float m_vertical = 1f;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        // 1 is the top, 0 the bottom; there is no layout here, so only the value is kept.
        public float verticalNormalizedPosition
        {
            get => m_vertical;
            set
            {
                value = Mathf.Clamp01(value);
                if (m_vertical == value)
                {
                    return;
                }
                m_vertical = value;
                // Here the event fires at once from the setter, and x is always 0. Unity's
                // ScrollRect raises it from its own late update after the content has moved, and
                // it carries the position on both axes.
                onValueChanged.Invoke(new Vector2(0f, value));
            }
        }

        internal override Component StandInCloneFor(GameObject owner)
        {
            ScrollRect copy = (ScrollRect)base.StandInCloneFor(owner);
            copy.onValueChanged = new ScrollRectEvent();
            return copy;
        }
    }
}
