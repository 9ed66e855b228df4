// Stand-in for Unity UI (UnityEngine.UI) and TextMeshPro (TMPro), which no registry serves: the
// properties the plugin sets are stored; text is kept, not laid out, and nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public RectTransform rectTransform => (RectTransform)transform;
    }

    /// <summary>
    /// Image is empty in this stub, unlike Unity's Image, which has members such as sprite, type
    /// and fillAmount. Only Graphic's colour, raycast flag and transforms exist here.
    /// </summary>
    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { Bottom = 1026 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    /// <summary>
    /// This font asset derives straight from Object and has no members, while TextMeshPro's font
    /// asset is a ScriptableObject carrying glyph and atlas data.
    /// </summary>
    public sealed class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public bool richText { get; set; } = true;
        /// <summary>
        /// faceColor and outlineWidth are only stored in this stub. In TextMeshPro, setting them
        /// also updates the text's material.
        /// </summary>
        public Color32 faceColor { get; set; }
        public float outlineWidth { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
