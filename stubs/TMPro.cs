/*
 * Plain stand-in for TextMesh Pro's text component: it only keeps what is set on it. No text is
 * laid out or drawn.
 */
namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right, MidlineLeft, Midline, MidlineRight }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TextAlignmentOptions alignment { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSize { get; set; } = 24f;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
