// Stand-in for UnityEngine.EventSystems (Unity's UI event system is not on these machines): only what Clans calls.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler
    {
    }

    public interface IPointerExitHandler
    {
    }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IDragHandler
    {
    }

    public interface IEndDragHandler
    {
    }

    public class PointerEventData
    {
        public enum InputButton
        {
            Left,
            Right
        }

        public PointerEventData(EventSystem eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    // The enabled event system is the current one; there is no input module, so nothing selects but code.
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        internal void StandInSelect(GameObject selected) => currentSelectedGameObject = selected;

        // Nothing is drawn on a headless host, so no graphic lies under any point.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
        }

        internal override void StandInOnEnable()
        {
            base.StandInOnEnable();
            if (current == null)
            {
                current = this;
            }
        }

        internal override void StandInOnDisable()
        {
            if (current == this)
            {
                current = null;
            }
            base.StandInOnDisable();
        }
    }
}
