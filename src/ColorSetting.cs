using UnityEngine;

namespace BubbleGauge
{
    /// <summary>
    /// A colour from a hex-code setting. This is asked once a frame per gauge - re-parse only when
    /// the setting has actually changed.
    /// </summary>
    internal sealed class ColorSetting
    {
        private readonly Color _fallback;
        private string _text;
        private Color _color;

        public ColorSetting(Color fallback)
        {
            _fallback = fallback;
            _color = fallback;
        }

        public Color Get(string text)
        {
            // The first call with a null setting matches the unset text and returns the fallback.
            if (text == _text)
            {
                return _color;
            }
            _text = text;
            string hex = text != null && !text.StartsWith("#") ? "#" + text.Trim() : text;
            // Text that does not parse is cached too, so it yields the fallback without being
            // parsed again each frame.
            _color = ColorUtility.TryParseHtmlString(hex, out Color parsed) ? parsed : _fallback;
            return _color;
        }
    }
}
