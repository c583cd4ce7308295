// Stand-in for TextMeshPro's text component: the text and its auto-size font range, not drawn.
namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
    }
}
