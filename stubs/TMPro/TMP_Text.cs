// Stand-in for TMPro (TextMeshPro is not on these machines): only what Clans calls.
// No font is loaded on a headless host: text is held, not laid out.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum FontStyles
    {
        Bold = 1
    }

    public class TMP_Text : Graphic
    {
        private const float FontSize = 36f;
        private static readonly Regex s_link = new Regex("<link=\"?([^\">]*)\"?>");
        private static readonly Regex s_tag = new Regex("<[^>]*>");

        private string m_text = "";

        public string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public FontStyles fontStyle { get; set; }
        public TMP_FontAsset font { get; set; }
        public float outlineWidth { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;

        // The <link="id"> tags of the current text, in order.
        public TMP_TextInfo textInfo
        {
            get
            {
                var links = new List<TMP_LinkInfo>();
                foreach (Match m in s_link.Matches(m_text))
                {
                    links.Add(new TMP_LinkInfo(m.Groups[1].Value));
                }
                return new TMP_TextInfo { linkInfo = links.ToArray() };
            }
        }

        // No font metrics here: every visible character counts half the font size wide.
        public Vector2 GetPreferredValues(string text)
        {
            string visible = s_tag.Replace(text ?? "", "");
            return new Vector2(visible.Length * FontSize * 0.5f, FontSize);
        }
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TMP_TextInfo
    {
        public TMP_LinkInfo[] linkInfo;
    }

    public struct TMP_LinkInfo
    {
        private readonly string m_id;

        internal TMP_LinkInfo(string id)
        {
            m_id = id;
        }

        public string GetLinkID() => m_id;
    }

    public static class TMP_TextUtilities
    {
        // Finding the link under a point needs the glyphs' places, and nothing is laid out on a
        // headless host, so no link is ever under the point.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera) => -1;
    }
}
