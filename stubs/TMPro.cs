// Stand-in for TextMesh Pro (TMPro): text components that keep the text and style set on them.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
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
}
