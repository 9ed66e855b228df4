/*
 * Builds two vertical gauges next to the HUD health bar and updates them: one for barrier HP and
 * one for time left. TryCreate checks that the needed HUD pieces exist, and the constructor builds
 * a hidden root holding two Gauge objects. The caller then passes a BarrierReading and
 * GaugeSettings to Show, which positions, sizes, fills, ticks, labels and animates both gauges,
 * and ApplyPulse afterwards adjusts alpha and flash. Liquid supplies the textures: colour ramps
 * are cached per colour and each noise kind is built once. Each Gauge keeps its Height between
 * calls, so the bubble can ease toward a new target height.
 */
using System;
using System.Collections.Generic;
using BubbleGauge.Logic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BubbleGauge
{
    // The standalone Valheim UI: the barrier bubble and the time tube, placed beside the HUD health bar.
    //
    // Each gauge is a translucent dark wall around a liquid panel whose height shows the value, with
    // its own ticks, number and pulse.
    internal sealed class GaugeView
    {
        /// <summary>
        /// All sizes are in the root's local units, so the root's localScale multiplies them on
        /// screen.
        /// </summary>
        private const float FullHeight = 150f;
        private const float MinHeight = 40f;
        private const float Gap = 4f;
        private const float LiftAboveIcon = 6f;
        private const float MinTickGap = 9f;
        /// <summary>
        /// Show passes ResizeSpeed * deltaTime to Approach as the step for one call, e.g. 300 *
        /// 1/60 = 5 units at 60 fps.
        /// </summary>
        private const float ResizeSpeed = 300f;
        private const float NumberBottom = 2f;
        private const float NumberHeight = 22f;
        private const float TopMargin = 24f;
        private const float DimDepth = 0.65f;
        /// <summary>
        /// Peak alpha of the white flash overlay when a pulse is at full strength.
        /// </summary>
        private const float FlashStrength = 0.7f;

        // Ascending tick sizes for the adaptive ladder.
        private static readonly float[] HpTickSteps = { 50f, 100f, 200f };
        private static readonly float[] TimeTickSteps = { 10f, 30f, 60f };

        private static readonly Color Background = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color TickColor = new Color(0f, 0f, 0f, 0.45f);
        private static readonly Color32 NumberColor = new Color32(28, 18, 4, 255);
        /// <summary>
        /// Scratch buffer shared by Layout and TopOf; each fills it with GetWorldCorners and reads
        /// all four entries before the next fill.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private readonly Hud _hud;
        private readonly RectTransform _root;
        private readonly CanvasGroup _rootGroup;
        private readonly Gauge _bubble;
        private readonly Gauge _mercury;

        // Tick steps (in value units) chosen by the last update.
        public float HpTickStep { get; private set; }
        public float TimeTickStep { get; private set; }

        /// <summary>
        /// The root is parented to the guardian power root's parent, so every position computed
        /// below is in that shared space. With pivot zero, localPosition is the root's bottom-left
        /// corner. The seeds 3 and 11 only offset each gauge's noise so the two liquids look
        /// different.
        /// </summary>
        private GaugeView(Hud hud)
        {
            _hud = hud;
            Transform parent = hud.m_gpRoot.parent;
            _root = NewRect("BubbleGauge", parent);
            _root.pivot = Vector2.zero;
            _rootGroup = _root.gameObject.AddComponent<CanvasGroup>();
            _rootGroup.interactable = false;
            _rootGroup.blocksRaycasts = false;

            // The cast gives null when the health text is not a TextMeshProUGUI; Gauge then
            // creates a fresh text component instead of copying this one.
            TextMeshProUGUI template = hud.m_healthText as TextMeshProUGUI;
            _bubble = new Gauge("BubbleBar", _root, template, 3f);
            _mercury = new Gauge("MercuryTube", _root, template, 11f);
            SetVisible(false);
        }

        /// <summary>
        /// Unity's overloaded == treats a destroyed root or HUD as null, so this turns false after
        /// either is destroyed.
        /// </summary>
        public bool IsAlive => _root != null && _hud != null;

        /// <summary>
        /// Returns null if the HUD, its guardian power root or its health bar root is missing,
        /// because Show and Layout read all three.
        /// </summary>
        public static GaugeView TryCreate()
        {
            Hud hud = Hud.instance;
            if (hud == null || hud.m_gpRoot == null || hud.m_healthBarRoot == null)
            {
                return null;
            }
            return new GaugeView(hud);
        }

        public void SetVisible(bool visible)
        {
            // SetActive runs only when the state actually changes.
            if (_root.gameObject.activeSelf != visible)
            {
                _root.gameObject.SetActive(visible);
            }
        }

        public void Show(BarrierReading r, GaugeSettings s)
        {
            // Read before SetVisible so a freshly shown bubble snaps straight to its target height
            // instead of easing from a stale one.
            bool appearing = !_root.gameObject.activeSelf;
            SetVisible(true);
            // The health bar rect's height is used as the width of each gauge.
            float hpWidth = _hud.m_healthBarRoot.rect.height;
            // The lower bound of 0.1 keeps the division by scale below away from zero and negative
            // values.
            float scale = Mathf.Max(0.1f, s.Scale);
            Layout(s.OffsetX, s.OffsetY, scale);

            // Place writes the current Height, and SetHeight later replaces only the height, so
            // placing before sizing is harmless.
            _bubble.Place(0f, hpWidth);
            _mercury.Place(hpWidth + Gap, hpWidth);
            _bubble.SetLook(Liquid.Gradient(s.BubbleColor), s.ShowHpNumber);
            _mercury.SetLook(Liquid.Gradient(s.MercuryColor), s.ShowTimeNumber);

            // Fit inside the parent column below its top margin; only the bubble shrinks.
            float maxHeight = GaugeMath.BubbleBarHeight(s.BarSize, r.Max, s.HeightPer100Hp, FullHeight, MinHeight);
            RectTransform column = (RectTransform)_root.parent;
            // Space from the root's bottom to the column's top, minus the margin, converted to
            // root units. For example, yMax 400, root y 200 and margin 24 give 176; at scale 2
            // that is 88. This value is floored at MinHeight, so the bubble can shrink but never
            // below 40.
            float availableHeight = (column.rect.yMax - _root.localPosition.y - TopMargin) / scale;
            maxHeight = Mathf.Min(maxHeight, Mathf.Max(MinHeight, availableHeight));
            float bubbleHeight = appearing
                ? maxHeight
                : GaugeMath.Approach(_bubble.Height, maxHeight, ResizeSpeed * Time.deltaTime);
            _bubble.SetHeight(bubbleHeight);
            _bubble.SetFill(GaugeMath.Fill(r.Remaining, r.Max));
            // Height per HP point: a 150-unit bubble with Max 300 gives 0.5, so 50-HP ticks sit 25
            // units apart. A Max of zero or less gives 0, which puts every tick at the bottom.
            float hpPerUnit = r.Max > 0f ? bubbleHeight / r.Max : 0f;
            // Grow uses the user's step as given; Fixed passes the ladder and this height per HP
            // to TickStep together with the minimum tick gap.
            float hpStep = s.BarSize == BarSize.Grow
                ? s.HpPerTick
                : GaugeMath.TickStep(HpTickSteps, hpPerUnit, MinTickGap);
            _bubble.SetTicks(r.Max, hpStep, hpPerUnit);
            HpTickStep = hpStep;
            // Ceil makes any fraction round up, so 0.2 HP left shows as 1 rather than 0.
            _bubble.SetNumber((int)Mathf.Ceil(r.Remaining), null);

            // The tube has a fixed height.
            _mercury.SetHeight(FullHeight);
            _mercury.SetFill(GaugeMath.Fill(r.TimeLeft, r.Duration));
            // Same conversion for the tube: with Duration 60 the tube has 2.5 units per second.
            float timePerUnit = r.Duration > 0f ? FullHeight / r.Duration : 0f;
            TimeTickStep = GaugeMath.TickStep(TimeTickSteps, timePerUnit, MinTickGap);
            _mercury.SetTicks(r.Duration, TimeTickStep, timePerUnit);
            _mercury.SetNumber((int)Mathf.Ceil(r.TimeLeft), TimeText.Format);

            // Liquid scrolls with game time when animation is on.
            float time = s.LiquidAnimation ? Time.time : 0f;
            _bubble.AnimateLiquid(time);
            _mercury.AnimateLiquid(time);
        }

        /// <summary>
        /// Each style resets the other style's effect, so switching leaves no leftover dim or
        /// flash. With full pulse, Dim drops alpha to 0.35 of its value.
        /// </summary>
        public void ApplyPulse(PulseStyle style, float bothPulse, float tubePulse, float alpha)
        {
            // bothPulse affects the whole root, while tubePulse affects only the tube. In Dim, the
            // tube's own group alpha multiplies with the root alpha. In flash mode, the tube uses
            // the larger of the two pulses, so it flashes at least as strongly as the bubble.
            if (style == PulseStyle.Dim)
            {
                _rootGroup.alpha = alpha * (1f - DimDepth * bothPulse);
                _mercury.SetDim(1f - DimDepth * tubePulse);
                _bubble.SetFlash(0f);
                _mercury.SetFlash(0f);
            }
            else
            {
                _rootGroup.alpha = alpha;
                _mercury.SetDim(1f);
                _bubble.SetFlash(FlashStrength * bothPulse);
                _mercury.SetFlash(FlashStrength * Mathf.Max(bothPulse, tubePulse));
            }
        }

        // Right of the HP bar's right edge, above the guardian power icon and its name.
        private void Layout(float offsetX, float offsetY, float scale)
        {
            // All four corners are converted into the root's parent space and the largest x is
            // kept, so the right edge is found even if the health bar is rotated or scaled.
            Transform space = _root.parent;
            _hud.m_healthBarRoot.GetWorldCorners(Corners);
            float right = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                right = Mathf.Max(right, space.InverseTransformPoint(Corners[i]).x);
            }

            // The base is whichever is higher, the icon's top or its name's top, so the gauges
            // clear both.
            float bottom = TopOf(_hud.m_gpRoot, space);
            if (_hud.m_gpName != null)
            {
                bottom = Mathf.Max(bottom, TopOf(_hud.m_gpName.rectTransform, space));
            }
            _root.localPosition = new Vector3(right + Gap + offsetX, bottom + LiftAboveIcon + offsetY, 0f);
            // The scale is written only when it differs, leaving the transform untouched on
            // ordinary updates.
            if (!Mathf.Approximately(_root.localScale.x, scale))
            {
                _root.localScale = new Vector3(scale, scale, 1f);
            }
        }

        /// <summary>
        /// Returns the largest y of the four corners in space's coordinates, whatever the rect's
        /// rotation.
        /// </summary>
        private static float TopOf(RectTransform rt, Transform space)
        {
            rt.GetWorldCorners(Corners);
            float top = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                top = Mathf.Max(top, space.InverseTransformPoint(Corners[i]).y);
            }

            return top;
        }

        /// <summary>
        /// The layer is copied from the parent so the new object is drawn with the same layer.
        /// SetParent with false keeps local values, and the anchors start at the parent's
        /// bottom-left corner.
        /// </summary>
        internal static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = Vector2.zero;

            return rt;
        }

        /// <summary>
        /// Zero anchors and zero offsets on both corners make the rect exactly fill its parent.
        /// </summary>
        internal static RectTransform Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            return rt;
        }

        // One self-contained gauge: a translucent wall with a liquid panel at its base, ticks above the
        // liquid, and a number near the bottom.
        private sealed class Gauge
        {
            /// <summary>
            /// AnimateLiquid divides the liquid rect's size by these values to get the number of
            /// tile repeats, so the noise keeps a fixed size as the fill changes. For example, a
            /// 96-unit-tall liquid shows one light tile vertically.
            /// </summary>
            private const float LightTileW = 48f;   // px of liquid per noise tile
            private const float LightTileH = 96f;
            private const float DarkTileW = 72f;
            private const float DarkTileH = 140f;
            private const float LiquidStrength = 0.5f;

            private readonly RectTransform _container;
            private readonly CanvasGroup _group;
            private readonly Image _flash;
            private readonly RectTransform _fill;
            private readonly RawImage _liquid;
            private readonly RawImage _lightLayer;
            private readonly RawImage _darkLayer;
            private readonly TextMeshProUGUI _number;
            private readonly List<RectTransform> _ticks = new List<RectTransform>();
            private readonly float _seed;

            public float Height { get; private set; }
            /// <summary>
            /// Starts at int.MinValue so the first SetNumber call always writes the text.
            /// </summary>
            private int _shownNumber = int.MinValue;

            /// <summary>
            /// Child order decides what is drawn on top: the wall, then the liquid with its two
            /// noise layers, then the flash, then the number. Ticks are later inserted just before
            /// the number, so they draw above the flash and below the text.
            /// </summary>
            public Gauge(string name, RectTransform root, TextMeshProUGUI template, float seed)
            {
                _seed = seed;
                _container = NewRect(name, root);
                _container.pivot = Vector2.zero;
                AddImage(_container, Background); // translucent dark wall

                _group = _container.gameObject.AddComponent<CanvasGroup>();
                _group.interactable = false;
                _group.blocksRaycasts = false;

                _fill = Stretch(NewRect("Liquid", _container));
                _liquid = AddRaw(_fill, null, Color.white);

                // Two tiled noise layers over the liquid: light marks and dark marks.
                _lightLayer = AddRaw(Stretch(NewRect("Swirl", _fill)), Liquid.Noise(true), new Color(1f, 1f, 1f, LiquidStrength));
                _darkLayer = AddRaw(Stretch(NewRect("Shade", _fill)), Liquid.Noise(false), new Color(1f, 1f, 1f, LiquidStrength));

                RectTransform flash = Stretch(NewRect("Flash", _container));
                AddImage(flash, Color.white);
                _flash = flash.GetComponent<Image>();
                _flash.color = new Color(1f, 1f, 1f, 0f);

                // Copying the HUD text brings over its font and material. The settings below then
                // override its layout, size and style.
                _number = template != null
                    ? UnityEngine.Object.Instantiate(template, _container)
                    : NewRect("Number", _container).gameObject.AddComponent<TextMeshProUGUI>();
                _number.name = "Number";
                RectTransform numberRect = _number.rectTransform;
                numberRect.localRotation = Quaternion.identity;
                numberRect.localScale = Vector3.one;
                numberRect.anchorMin = Vector2.zero;
                numberRect.anchorMax = new Vector2(1f, 0f);
                numberRect.pivot = new Vector2(0.5f, 0f);
                // With stretched horizontal anchors, -2 insets the text 1 unit on each side; it is
                // 22 units tall and sits 2 units above the bottom.
                numberRect.sizeDelta = new Vector2(-2f, NumberHeight);
                numberRect.anchoredPosition = new Vector2(0f, NumberBottom);
                _number.enableAutoSizing = true;
                _number.fontSizeMin = 10f;
                _number.fontSizeMax = 18f;
                _number.fontStyle = FontStyles.Bold;
                _number.alignment = TextAlignmentOptions.Bottom;
                _number.textWrappingMode = TextWrappingModes.NoWrap;
                _number.richText = false;
                _number.faceColor = Color.white;
                _number.outlineWidth = 0f;
                _number.color = NumberColor;
                _number.raycastTarget = false;
                Material mat = _number.fontSharedMaterial;
                // Logs the font, material and shader in use and whether they were copied from the
                // HUD.
                Plugin.DebugLog(
                    name + " number: font='" + (_number.font != null ? _number.font.name : "none")
                    + "' material='" + (mat != null ? mat.name : "none")
                    + "' shader='" + (mat != null && mat.shader != null ? mat.shader.name : "none")
                    + "' " + string.Format("copiedFromHud={0}", template != null));
            }

            public void SetDim(float alpha) { _group.alpha = alpha; }

            /// <summary>
            /// The texture and the number's active state are written only when they change.
            /// </summary>
            public void SetLook(Texture2D gradient, bool showNumber)
            {
                if (_liquid.texture != gradient)
                {
                    _liquid.texture = gradient;
                }

                if (_number.gameObject.activeSelf != showNumber)
                {
                    _number.gameObject.SetActive(showNumber);
                }
            }

            public void SetFlash(float strength)
            {
                if (!Mathf.Approximately(_flash.color.a, strength))
                {
                    _flash.color = new Color(1f, 1f, 1f, strength);
                }
            }

            public void Place(float x, float width)
            {
                _container.anchoredPosition = new Vector2(x, 0f);
                _container.sizeDelta = new Vector2(width, Height);
            }

            public void SetHeight(float height)
            {
                Height = height;
                _container.sizeDelta = new Vector2(_container.sizeDelta.x, height);
            }

            /// <summary>
            /// The fraction becomes the liquid's top anchor, so the liquid spans from the bottom to
            /// that share of the gauge height.
            /// </summary>
            public void SetFill(float fraction)
            {
                _fill.anchorMax = new Vector2(1f, fraction);
            }

            /// <summary>
            /// The tick pool grows when needed but never shrinks, and unused ticks are only
            /// deactivated. Tick i sits at (i + 1) * step * unitsPerValue above the bottom: with
            /// step 50 and 0.5 that gives 25, 50, 75. The centred pivot puts each 1.5-unit line on
            /// its value.
            /// </summary>
            public void SetTicks(float max, float step, float unitsPerValue)
            {
                int count = GaugeMath.TickCount(max, step);
                while (_ticks.Count < count)
                {
                    RectTransform rt = NewRect("Tick", _container);
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = new Vector2(1f, 0f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.sizeDelta = new Vector2(-2f, 1.5f);
                    AddImage(rt, TickColor);
                    rt.SetSiblingIndex(_number.transform.GetSiblingIndex());
                    _ticks.Add(rt);
                }

                for (int i = 0; i < _ticks.Count; i++)
                {
                    bool used = i < count;
                    if (_ticks[i].gameObject.activeSelf != used)
                    {
                        _ticks[i].gameObject.SetActive(used);
                    }
                    if (used)
                    {
                        _ticks[i].anchoredPosition = new Vector2(0f, (i + 1) * step * unitsPerValue);
                    }
                }
            }

            public void SetNumber(int value, Func<float, string> format)
            {
                if (value == _shownNumber)
                {
                    return;
                }

                _shownNumber = value;
                // The format delegate receives the int converted to float.
                _number.text = format != null ? format(value) : value.ToString();
            }

            public void AnimateLiquid(float time)
            {
                // Each layer scrolls at its own rate from its own seed offset.
                Rect r = _fill.rect;
                // The light layer scrolls downward through its texture by 0.10 of a tile per
                // second of time. The dark layer drifts diagonally more slowly, so the two layers
                // never move in step.
                _lightLayer.uvRect = new Rect(_seed * 0.13f, _seed * 0.07f - time * 0.10f,
                    r.width / LightTileW, r.height / LightTileH);
                _darkLayer.uvRect = new Rect(_seed * 0.29f + time * 0.03f, _seed * 0.17f + time * 0.06f,
                    r.width / DarkTileW, r.height / DarkTileH);
            }

            private static void AddImage(RectTransform rt, Color color)
            {
                var image = rt.gameObject.AddComponent<Image>();
                image.color = color;
                image.raycastTarget = false;
            }

            private static RawImage AddRaw(RectTransform rt, Texture2D texture, Color tint)
            {
                var raw = rt.gameObject.AddComponent<RawImage>();
                raw.texture = texture;
                raw.color = tint;
                raw.raycastTarget = false;
                return raw;
            }
        }
    }

    // Procedural, tintable liquid textures: a colour ramp and tileable light and dark noise.
    // Ramps are cached per colour.
    internal static class Liquid
    {
        public static readonly Color32 DefaultBubble = new Color32(0xFF, 0xC2, 0x4A, 0xFF);
        public static readonly Color32 DefaultMercury = new Color32(0xE4, 0xF4, 0xFF, 0xFF);

        /// <summary>
        /// Keyed by the opaque colour. The cached != null check rebuilds a ramp whose texture Unity
        /// has destroyed.
        /// </summary>
        private static readonly Dictionary<Color32, Texture2D> Gradients = new Dictionary<Color32, Texture2D>();
        private static readonly Color32[] GoldStops =
        {
            new Color32(107, 58, 6, 255),
            new Color32(255, 194, 74, 255),
            new Color32(138, 76, 10, 255),
        };
        private static readonly Color32[] FrostStops =
        {
            new Color32(0x5D, 0x7F, 0x9A, 0xFF),
            new Color32(0xE4, 0xF4, 0xFF, 0xFF),
            new Color32(0x6E, 0x90, 0xAB, 0xFF),
        };

        /// <summary>
        /// Alpha is forced to 255 before lookup, so colours that differ only in alpha share one
        /// ramp. The two default colours use fixed stops. Any other colour gets darker ends from
        /// its own hue: saturation raised by 30% and 25% (capped at 1) and value cut to 0.42 and
        /// 0.54.
        /// </summary>
        public static Texture2D Gradient(Color color)
        {
            var key = (Color32)color;
            key.a = 255; // alpha comes from the element
            if (Gradients.TryGetValue(key, out Texture2D cached) && cached != null)
            {
                return cached;
            }

            Color32[] stops;
            if (key.Equals(DefaultBubble))
            {
                stops = GoldStops;
            }
            else if (key.Equals(DefaultMercury))
            {
                stops = FrostStops;
            }
            else
            {
                Color.RGBToHSV(key, out float h, out float s, out float v);
                stops = new[]
                {
                    (Color32)Color.HSVToRGB(h, Mathf.Min(1f, s * 1.30f), v * 0.42f),
                    key,
                    (Color32)Color.HSVToRGB(h, Mathf.Min(1f, s * 1.25f), v * 0.54f),
                };
            }

            // Sixteen pixels, where the first half blends stop 0 into stop 1 and the second half
            // blends stop 1 into stop 2. Pixel 7 (f ≈ 0.467) is 93% of the way to the key colour
            // and pixel 8 (f ≈ 0.533) is 7% past it, so the key colour is never hit exactly. The
            // middle is brightest and both edges are dark.
            const int n = 16;
            Texture2D t = NewTexture(n, 1, TextureWrapMode.Clamp);
            for (int i = 0; i < n; i++)
            {
                float f = i / (float)(n - 1);
                Color pixel = f < 0.5f
                    ? Color.Lerp(stops[0], stops[1], f * 2f)
                    : Color.Lerp(stops[1], stops[2], (f - 0.5f) * 2f);
                t.SetPixel(i, 0, pixel);
            }

            t.Apply();
            Gradients[key] = t;
            return t;
        }

        private static Texture2D _lightNoise;
        private static Texture2D _darkNoise;

        // Seamlessly tileable noise; alpha is the strength of the mark.
        private const int NoiseW = 64;
        private const int NoiseH = 128;

        /// <summary>
        /// Each kind is built once and kept in its static field. The marks are white for light and
        /// black for dark. Alpha is clamp((noise - 0.42) * 2.4), so noise at or below 0.42 is
        /// transparent and noise at about 0.84 or above is fully opaque.
        /// </summary>
        public static Texture2D Noise(bool light)
        {
            Texture2D cached = light ? _lightNoise : _darkNoise;
            if (cached != null)
            {
                return cached;
            }

            var t = NewTexture(NoiseW, NoiseH, TextureWrapMode.Repeat);
            float seed = light ? 17.3f : 41.9f;
            float tint = light ? 1f : 0f; // dark layer: black marks
            for (int y = 0; y < NoiseH; y++)
            {
                for (int x = 0; x < NoiseW; x++)
                {
                    float raw = (TileableNoise(x, y, seed) - 0.42f) * 2.4f;
                    t.SetPixel(x, y, new Color(tint, tint, tint, Mathf.Clamp01(raw)));
                }
            }

            t.Apply();
            if (light)
            {
                _lightNoise = t;
            }
            else
            {
                _darkNoise = t;
            }

            return t;
        }

        // Two octaves of bilinearly blended Perlin over the four wrapped lattice corners.
        private static float TileableNoise(int x, int y, float seed)
        {
            float wrapped(float sx, float sy) =>
                Mathf.PerlinNoise(seed + sx * 4f, seed + sy * 8f) * 0.65f
                + Mathf.PerlinNoise(seed + sx * 9f, seed + sy * 17f) * 0.35f;

            // The four samples are weighted by distance to the opposite edges, so the value at u =
            // 1 equals the one at u = 0 (and likewise for v). Pixel 63 therefore runs smoothly
            // into pixel 0 when the texture repeats.
            float u = x / (float)NoiseW;
            float v = y / (float)NoiseH;
            return wrapped(u, v) * (1f - u) * (1f - v)
                + wrapped(u - 1f, v) * u * (1f - v)
                + wrapped(u, v - 1f) * (1f - u) * v
                + wrapped(u - 1f, v - 1f) * u * v;
        }

        /// <summary>
        /// RGBA32 with no mipmaps and bilinear filtering. DontUnloadUnusedAsset keeps these cached
        /// textures from being freed when unused assets are unloaded.
        /// </summary>
        private static Texture2D NewTexture(int w, int h, TextureWrapMode wrap)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = wrap, filterMode = FilterMode.Bilinear };
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }
    }
}
