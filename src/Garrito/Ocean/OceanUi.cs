/*
 * The HUD's building blocks on Unity UI and TextMeshPro: a canvas component that measures the
 * viewport and safe area, a theme of colours with cached fonts, a rounded-shape graphic, and small
 * button, chip, progress and text-fit components. OceanWidgets holds static builders that create
 * RectTransform children and attach these components and layout groups; for example Button makes a
 * Shape, gives it a horizontal stack and a Label, then binds an OceanButton whose style sets the
 * shape's fill and border. OceanHudSettings builds the gear drawer and sound button from these
 * builders, places them by the scaler's Narrow flag, and refreshes their text on the "audio-mute"
 * event and on stage changes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Garrito.Ocean
{
    // The HUD canvas's measure: the viewport in canvas units, the safe-area insets and the screen's
    // class (narrow, short, coarse pointer); Changed fires when the screen size changes.
    public sealed class OceanUiScaler : MonoBehaviour
    {
        public Canvas Canvas { get; internal set; }
        public RectTransform Root => (RectTransform)transform;
        public bool Coarse { get; internal set; }
        public event Action Changed;
        Vector2 last;
        /// <summary>
        /// Screen pixels divided by the canvas scale: 1280×720 at scale 2 gives 640×360, which is
        /// not Narrow (640 is not below 640) but is Short.
        /// </summary>
        public Vector2 Viewport => new Vector2(Screen.width, Screen.height) / (Canvas ? Canvas.scaleFactor : 1f);
        public Vector4 Insets
        {
            // Left, top, right and bottom insets in screen pixels, not divided by the scale like
            // Viewport. safeArea has its origin at the bottom-left, so the top inset is height −
            // yMax.
            get { var a = Screen.safeArea; return new Vector4(a.x, Screen.height - a.yMax, Screen.width - a.xMax, a.y); }
        }
        public bool Narrow => Viewport.x < 640f;
        public bool Short => Viewport.y < 480f;
        public bool Compact => Narrow || Short;
        /// <summary>
        /// The first measurement only records the size (last starts at zero), so Changed fires only
        /// on later size changes.
        /// </summary>
        void Update() { if (Viewport != last) { bool first = last == Vector2.zero; last = Viewport; if (!first) Changed?.Invoke(); } }
    }

    public static class OceanTheme
    {
        /// <summary>
        /// Parsed once, when the class is first used.
        /// </summary>
        public static readonly Color Gold = Hex("#ffc24a"), Accent = Hex("#4fe9ff"), Ink = Hex("#eaf6ff"), Muted = Hex("#9fb8c8"),
            AirOk = Hex("#5fe3a1"), AirMid = Hex("#ffc24a"), AirLow = Hex("#ff5a5a"), Xp = Hex("#b68cff"), Relic = Hex("#7fe6ff"),
            Line = new Color(1, 1, 1, 0.18f), Veil = new Color(0.01f, 0.04f, 0.07f, 0.72f), Green = Hex("#6fd96f"), Whale = Hex("#6f9fc0"),
            Glass = new Color(0.03f, 0.12f, 0.18f, 0.78f);
        static readonly Dictionary<OceanFont, TMP_FontAsset> fonts = new Dictionary<OceanFont, TMP_FontAsset>();
        /// <summary>
        /// Builds a canvas with a scaler and raycaster at the given sorting order, records whether
        /// input is coarse, and adds an EventSystem with a StandaloneInputModule only when none is
        /// current.
        /// </summary>
        public static OceanUiScaler CreateCanvas(Transform parent, string name, int sortingOrder, bool mobile)
        {
            var go = new GameObject(name, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(parent, false);
            var canvas = go.GetComponent<Canvas>(); canvas.sortingOrder = sortingOrder;
            var s = go.AddComponent<OceanUiScaler>(); s.Canvas = canvas; s.Coarse = mobile;
            if (!EventSystem.current) new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule)).transform.SetParent(parent, false);
            return s;
        }
        /// <summary>
        /// One asset per font value, cached. A missing or destroyed entry (Unity's bool test) is
        /// replaced by a new named TMP_FontAsset.
        /// </summary>
        public static TMP_FontAsset Font(OceanFont f) => fonts.TryGetValue(f, out var a) && a ? a : fonts[f] = new TMP_FontAsset { name = "Thalassa " + f };
        /// <summary>
        /// The colour channels are 0–255 and alpha is 0–1: Rgba(255, 0, 0, 0.5) gives (1, 0, 0,
        /// 0.5).
        /// </summary>
        public static Color Rgba(float r, float g, float b, float a) => new Color(r / 255f, g / 255f, b / 255f, a);
        /// <summary>
        /// The alpha argument always replaces any alpha in the string, so "#ffc24a80" still comes
        /// out opaque by default.
        /// </summary>
        public static Color Hex(string hex, float a = 1f) { ColorUtility.TryParseHtmlString(hex, out var c); c.a = a; return c; }
        public static Color Alpha(Color c, float a) { c.a = a; return c; }
        public static Color Mix(Color a, Color b, float t) => Color.Lerp(a, b, t);
        /// <summary>
        /// Lower-case #rrggbbaa through Color32, so white gives "#ffffffff".
        /// </summary>
        public static string Html(Color c) { Color32 k = c; return $"#{k.r:x2}{k.g:x2}{k.b:x2}{k.a:x2}"; }
        public static Color WebBlend(Color c) => c;
    }

    // A rounded rectangle with border, shadow and an optional vertical gradient (drawn by the renderer).
    public class OceanShape : MaskableGraphic
    {
        public float Radius { get; set; }
        public Color Border { get; private set; }
        public float BorderWidth { get; private set; }
        public Color Shadow { get; private set; }
        public float ShadowBlur { get; private set; }
        public bool Gradient { get; set; }
        public Color FillTop { get; set; }
        /// <summary>
        /// Width defaults to 1.
        /// </summary>
        public void SetBorder(Color c, float width = 1f) { Border = c; BorderWidth = width; }
        public void SetShadow(Color c, float blur, float spread = 0, Vector2 offset = default) { Shadow = c; ShadowBlur = blur; }
    }

    // A button of the HUD's styles over a shape, with an optional icon and label.
    public sealed class OceanButton : Button
    {
        public OceanShape Shape { get; private set; }
        public TextMeshProUGUI Label { get; private set; }
        public Image IconImage { get; set; }
        public HorizontalLayoutGroup Stack => OceanWidgets.Ensure<HorizontalLayoutGroup>(gameObject);
        public OceanButtonStyle Style { get; private set; }
        /// <summary>
        /// The shape becomes the targetGraphic, so the Button's colour transitions tint it. Label
        /// may be null, as with icon buttons, and the style is applied last, once Shape is set.
        /// </summary>
        public void Bind(OceanShape shape, TextMeshProUGUI label, OceanButtonStyle style, Action onClick)
        {
            Shape = shape; Label = label; targetGraphic = shape;
            if (onClick != null) this.onClick.AddListener(() => onClick());
            SetStyle(style);
        }
        public void SetStyle(OceanButtonStyle s)
        {
            Style = s;
            // Before Bind, only the style is recorded.
            if (!Shape) return;
            // Danger uses the low-air red, while Link and Ghost are transparent; Glass, Secondary,
            // Tile and any other style use the glass fill.
            Shape.color = s switch
            {
                OceanButtonStyle.Primary => OceanTheme.Accent, OceanButtonStyle.Gold => OceanTheme.Gold, OceanButtonStyle.Green => OceanTheme.Green,
                OceanButtonStyle.Danger => OceanTheme.AirLow, OceanButtonStyle.Link or OceanButtonStyle.Ghost => Color.clear, _ => OceanTheme.Glass
            };
            // Only Ghost, Secondary and Tile get the hairline border; the rest have a clear one.
            Shape.SetBorder(s == OceanButtonStyle.Ghost || s == OceanButtonStyle.Secondary || s == OceanButtonStyle.Tile ? OceanTheme.Line : Color.clear);
        }
    }

    public sealed class OceanClick : MonoBehaviour, IPointerClickHandler
    {
        public event Action Clicked;
        /// <summary>
        /// Unity delivers the click only when a raycaster on the canvas hits a raycast-target
        /// graphic on this object or a child.
        /// </summary>
        public void OnPointerClick(PointerEventData e) => Clicked?.Invoke();
    }

    // Caps a label's width: past MaxWidth it wraps.
    public sealed class OceanTextFit : MonoBehaviour
    {
        public float MaxWidth { get; set; } = 2000f;
        public float MinWidth { get; set; }
        /// <summary>
        /// Measures the unwrapped width, clamps it into [MinWidth, MaxWidth], then measures the
        /// height at that width, so text 2400 wide becomes 2000 wide with wrapped lines. Nothing
        /// happens without a TextMeshProUGUI, and it must be called again after the text changes.
        /// </summary>
        public void SetDirty()
        {
            var t = GetComponent<TextMeshProUGUI>(); if (!t) return;
            float w = Mathf.Clamp(t.GetPreferredValues(t.text, 0, 0).x, MinWidth, MaxWidth);
            t.rectTransform.sizeDelta = new Vector2(w, t.GetPreferredValues(t.text, w, 0).y);
        }
    }

    public sealed class OceanChip : MonoBehaviour
    {
        public OceanShape Shape { get; internal set; }
        public TextMeshProUGUI Value { get; internal set; }
        public void Set(string value) => Value.text = value;
    }

    public sealed class OceanProgress : MonoBehaviour
    {
        /// <summary>
        /// The fill is anchored from the left edge, and must be set before Value is used.
        /// </summary>
        internal RectTransform fill;
        float v;
        /// <summary>
        /// Clamped to 0–1 and shown as the fill's right anchor: 0.3 fills the left 30%, 1.4 fills
        /// it all.
        /// </summary>
        public float Value { get => v; set { v = Mathf.Clamp01(value); fill.anchorMax = new Vector2(v, 1); } }
    }

    // Builders for the HUD's parts, in one style.
    public static class OceanWidgets
    {
        /// <summary>
        /// Anchor points used by Place as both anchor and pivot.
        /// </summary>
        public static readonly Vector2 Center = new Vector2(.5f, .5f), TopLeft = new Vector2(0, 1), TopRight = new Vector2(1, 1), TopCenter = new Vector2(.5f, 1),
            BottomLeft = new Vector2(0, 0), BottomRight = new Vector2(1, 0), BottomCenter = new Vector2(.5f, 0), MiddleRight = new Vector2(1, .5f);
        public static RectTransform Rect(Transform parent, string name)
        {
            // Parented with worldPositionStays false, so the new rect keeps its local defaults.
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            return rt;
        }
        public static RectTransform Stretch(Transform parent, string name)
        {
            var rt = Rect(parent, name);
            // Anchors at the corners with zero offsets make the rect fill its parent exactly.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }
        public static OceanShape Shape(Transform parent, string name, Color color, float radius = 0)
        {
            var s = Rect(parent, name).gameObject.AddComponent<OceanShape>();
            s.color = color; s.Radius = radius;
            return s;
        }
        // A glass panel: translucent fill, hairline border and a soft shadow unless told otherwise.
        public static OceanShape Panel(Transform parent, string name, float radius, Color? fill = null, bool glass = true)
        {
            // Without glass the fill is used plain, with no border or shadow.
            var s = Shape(parent, name, fill ?? OceanTheme.Glass, radius);
            if (glass) { s.SetBorder(OceanTheme.Line); s.SetShadow(new Color(0, 0, 0, 0.35f), 18f); }
            return s;
        }
        static T Group<T>(GameObject go, float spacing, RectOffset padding, TextAnchor align) where T : HorizontalOrVerticalLayoutGroup
        {
            // Reuses a group already on the object; a null padding becomes zero on all sides.
            var g = Ensure<T>(go); g.spacing = spacing; g.padding = padding ?? new RectOffset(); g.childAlignment = align;
            return g;
        }
        public static HorizontalLayoutGroup HStack(GameObject go, float spacing, RectOffset padding, TextAnchor align) => Group<HorizontalLayoutGroup>(go, spacing, padding, align);
        public static VerticalLayoutGroup VStack(GameObject go, float spacing, RectOffset padding, TextAnchor align, bool expandWidth = false) => Group<VerticalLayoutGroup>(go, spacing, padding, align);
        public static RectOffset Pad(float all) => Pad(all, all, all, all);
        /// <summary>
        /// RectOffset holds ints, so each value is rounded to the nearest whole unit.
        /// </summary>
        public static RectOffset Pad(float left, float right, float top, float bottom) => new RectOffset(Mathf.RoundToInt(left), Mathf.RoundToInt(right), Mathf.RoundToInt(top), Mathf.RoundToInt(bottom));
        public static void Fit(GameObject go, bool width = true, bool height = true)
        {
            var f = Ensure<ContentSizeFitter>(go);
            // Each axis chosen takes its preferred size from the layout, while the others stay as
            // set.
            f.horizontalFit = width ? ContentSizeFitter.FitMode.PreferredSize : ContentSizeFitter.FitMode.Unconstrained;
            f.verticalFit = height ? ContentSizeFitter.FitMode.PreferredSize : ContentSizeFitter.FitMode.Unconstrained;
        }
        public static LayoutElement Size(GameObject go, float minW, float minH, float prefW, float prefH, float flexW = -1)
        {
            var e = Ensure<LayoutElement>(go);
            // In a LayoutElement, -1 leaves a value unset; so Chip's (minWidth, -1, -1, -1) sets
            // only the minimum width.
            e.minWidth = minW; e.minHeight = minH; e.preferredWidth = prefW; e.preferredHeight = prefH; e.flexibleWidth = flexW;
            // sizeDelta is set directly only when both preferred sizes are given.
            if (go.transform is RectTransform rt && prefW >= 0 && prefH >= 0) rt.sizeDelta = new Vector2(prefW, prefH);
            return e;
        }
        public static void Place(RectTransform rt, Vector2 anchor, Vector2 offset, Vector2? size = null)
        {
            // Anchors and pivot share one point, so the offset counts from that point of the
            // parent: TopRight with (-16, -16) sits 16 units in from the top-right corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor; rt.anchoredPosition = offset;
            if (size != null) rt.sizeDelta = size.Value;
        }
        public static TextMeshProUGUI Label(Transform parent, string text, float size, OceanFont font, Color? color = null, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, bool wrap = false)
        {
            var t = Rect(parent, "Label").gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text; t.fontSize = size; t.font = OceanTheme.Font(font); t.color = color ?? OceanTheme.Ink; t.alignment = align;
            // Single-line unless wrap is asked for; raycasts are off so labels never block clicks
            // under them.
            t.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            t.raycastTarget = false;
            return t;
        }
        public static TextMeshProUGUI Caption(Transform parent, string text, float size, float letterSpacingEm)
        {
            var t = Label(parent, text, size, OceanFont.SansSemibold, OceanTheme.Muted);
            t.fontStyle = FontStyles.UpperCase; LetterSpacing(t, letterSpacingEm);
            return t;
        }
        /// <summary>
        /// Converts a CSS-style line-height factor to TMP spacing relative to 1.2: 1.5 gives 30,
        /// 1.2 gives 0.
        /// </summary>
        public static void LineHeight(TextMeshProUGUI t, float factor) => t.lineSpacing = (factor - 1.2f) * 100f;
        /// <summary>
        /// Em to TMP units: 0.08 em gives 8.
        /// </summary>
        public static void LetterSpacing(TextMeshProUGUI t, float em) => t.characterSpacing = em * 100f;
        /// <summary>
        /// Any effect other than None adds one Unity UI Shadow component; repeated calls reuse it.
        /// </summary>
        public static void Fx(TextMeshProUGUI t, OceanTextFx fx, OceanFont face) { if (fx != OceanTextFx.None) Ensure<Shadow>(t.gameObject); }
        public static OceanTextFit MaxWidth(TextMeshProUGUI t, float maxWidth, float minWidth)
        {
            var f = Ensure<OceanTextFit>(t.gameObject); f.MaxWidth = maxWidth; f.MinWidth = minWidth; f.SetDirty();
            return f;
        }
        public static Image Icon(Transform parent, string iconName, float size, Color? color = null)
        {
            var img = Rect(parent, "Icon " + iconName).gameObject.AddComponent<Image>();
            img.sprite = OceanIcons.Get(iconName); img.color = color ?? OceanTheme.Ink; img.raycastTarget = false;
            img.rectTransform.sizeDelta = new Vector2(size, size);
            return img;
        }
        public static OceanButton Button(Transform parent, string text, OceanButtonStyle style, Action onClick, float fontSize = 15)
        {
            // Transparent until Bind applies the style; radius 10 with padding 14 across and 8
            // down, and Fit sizes it to the label.
            var shape = Shape(parent, "Button " + text, Color.clear, 10);
            HStack(shape.gameObject, 6, Pad(14, 14, 8, 8), TextAnchor.MiddleCenter);
            var label = Label(shape.transform, text, fontSize, OceanFont.SansSemibold, style == OceanButtonStyle.Link ? OceanTheme.Accent : OceanTheme.Ink, TextAlignmentOptions.Center);
            var b = shape.gameObject.AddComponent<OceanButton>();
            b.Bind(shape, label, style, onClick);
            Fit(shape.gameObject);
            return b;
        }
        public static OceanButton IconButton(Transform parent, string icon, float size, Action onClick, OceanButtonStyle style, float iconSize)
        {
            // A circle of fixed size with the icon centred; no label is bound, so Label stays
            // null.
            var shape = Shape(parent, "Button " + icon, Color.clear, size / 2);
            Size(shape.gameObject, size, size, size, size);
            var b = shape.gameObject.AddComponent<OceanButton>();
            b.Bind(shape, null, style, onClick);
            b.IconImage = Icon(shape.transform, icon, iconSize);
            Place(b.IconImage.rectTransform, Center, Vector2.zero);
            return b;
        }
        public static OceanChip Chip(Transform parent, string label, string value, Color valueColor, float minWidth = 0)
        {
            var shape = Panel(parent, "Chip " + label, 10);
            // The caption sits above the value; a positive minWidth sets only the minimum width.
            VStack(shape.gameObject, 1, Pad(7, 7, 4, 4), TextAnchor.UpperCenter);
            if (minWidth > 0) Size(shape.gameObject, minWidth, -1, -1, -1);
            Caption(shape.transform, label, 9, 0.08f);
            var chip = shape.gameObject.AddComponent<OceanChip>();
            chip.Shape = shape;
            chip.Value = Label(shape.transform, value, 14, OceanFont.SansBold, valueColor, TextAlignmentOptions.Center);
            return chip;
        }
        public static OceanProgress Progress(Transform parent, float height, Color? color)
        {
            // A faint white track with the fill as a child; the fill starts at zero width until
            // Value is set.
            var track = Shape(parent, "Progress", new Color(1, 1, 1, 0.15f), height / 2);
            var fill = Shape(track.transform, "Fill", color ?? OceanTheme.Xp, height / 2).rectTransform;
            fill.anchorMin = Vector2.zero; fill.anchorMax = new Vector2(0, 1); fill.offsetMin = fill.offsetMax = Vector2.zero;
            var p = track.gameObject.AddComponent<OceanProgress>(); p.fill = fill;
            return p;
        }
        public static OceanShape Kbd(Transform parent, string key)
        {
            var s = Shape(parent, "Key " + key, new Color(1, 1, 1, 0.12f), 4);
            s.SetBorder(OceanTheme.Line);
            HStack(s.gameObject, 0, Pad(5, 5, 1, 1), TextAnchor.MiddleCenter);
            Label(s.transform, key, 11, OceanFont.SansBold, OceanTheme.Muted, TextAlignmentOptions.Center);
            Fit(s.gameObject);
            return s;
        }
        public static OceanShape Dot(Transform parent, Color color)
        {
            // A fixed 8×8 shape with a very large radius.
            var s = Shape(parent, "Dot", color, 999);
            Size(s.gameObject, 8, 8, 8, 8);
            return s;
        }
        /// <summary>
        /// Uses Unity's bool test, so a destroyed component is replaced too.
        /// </summary>
        public static T Ensure<T>(GameObject go) where T : Component { var c = go.GetComponent<T>(); return c ? c : go.AddComponent<T>(); }
    }

    // The ⚙ drawer: the graphics quality, three levels; beside it the sound switch (bus "mute-toggle").
    public sealed class OceanHudSettings
    {
        readonly OceanContext ctx; readonly OceanHud hud;
        OceanButton gear, sound;
        OceanShape panel;
        TextMeshProUGUI level;
        public OceanHudSettings(OceanContext ctx, OceanHud hud) { this.ctx = ctx; this.hud = hud; }
        public void Build()
        {
            var layer = hud.Layer(OceanHudLayer.Controls);
            // The click reads panel only when pressed, so the panel can be created further down in
            // Build.
            gear = OceanWidgets.IconButton(layer, "gear", 40, () => panel.gameObject.SetActive(!panel.gameObject.activeSelf), OceanButtonStyle.Glass, 20);
            sound = OceanWidgets.Button(layer, "", OceanButtonStyle.Glass, () => OceanBus.Emit("mute-toggle", null), 13);
            // Sync runs whenever the audio side reports a mute change, so the button shows the
            // real state rather than guessing.
            OceanBus.On("audio-mute", _ => Sync());
            panel = OceanWidgets.Panel(layer, "Settings", 14);
            OceanWidgets.VStack(panel.gameObject, 8, OceanWidgets.Pad(14), TextAnchor.UpperLeft);
            level = OceanWidgets.Label(panel.transform, "", 14, OceanFont.SansSemibold);
            // k copies the loop variable, so each button sets its own level (0, 1 or 2) rather
            // than the final value of i.
            for (int i = 0; i < 3; i++) { int k = i; OceanWidgets.Button(panel.transform, OceanText.Get("quality." + i), OceanButtonStyle.Glass, () => ctx.Quality.Set(k, true), 13); }
            OceanWidgets.Fit(panel.gameObject);
            // The drawer starts hidden; Sync then fills the texts once.
            panel.gameObject.SetActive(false);
            Sync();
        }
        public void Relayout()
        {
            // On narrow screens the controls move 48 units lower. Sound sits 48 to the left of the
            // 40-wide gear, and the drawer sits under them.
            OceanWidgets.Place(gear.GetComponent<RectTransform>(), OceanWidgets.TopRight, new Vector2(-16, hud.Scaler.Narrow ? -64 : -16));
            OceanWidgets.Place(panel.rectTransform, OceanWidgets.TopRight, new Vector2(-16, hud.Scaler.Narrow ? -112 : -64));
            OceanWidgets.Place(sound.GetComponent<RectTransform>(), OceanWidgets.TopRight, new Vector2(-64, hud.Scaler.Narrow ? -64 : -16));
        }
        public void ApplyStage(string stage)
        {
            // Shown only in play and orbit; hiding them also closes the drawer.
            bool on = stage == "play" || stage == "orbit";
            gear.gameObject.SetActive(on); sound.gameObject.SetActive(on); Sync();
            if (!on) panel.gameObject.SetActive(false);
        }
        public void Sync()
        {
            // The checks let Sync run before Build without error. sound.Label exists because the
            // sound control is made by Button, not IconButton.
            if (level) level.text = OceanText.Get("quality.label", OceanText.Get("quality." + ctx.QualityLevel));
            if (sound) sound.Label.text = OceanText.Get(ctx.AudioMuted ? "sound.off" : "sound.on");
        }
        public void Tick(float realDt) { }
    }
}
