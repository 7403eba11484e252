// Stand-in for TextMesh Pro (TMPro): text components that keep the text and style set on them.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514, Left = 513, Right = 516, Bottom = 1026 }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public RectTransform rectTransform => GetComponent<RectTransform>();
        public bool raycastTarget { get; set; } = true;
    }

    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
        public void DeactivateInputField(bool clearSelection = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
