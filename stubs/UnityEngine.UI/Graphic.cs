// Stand-in for UnityEngine.UI (Unity's UI library is not on these machines): only what Clans calls.
// Nothing is drawn on a headless host: graphics only hold their values.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Sliced
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }
}
