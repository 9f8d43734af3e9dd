/*
 * Builds the hub's uGUI elements in code. Each element starts from Rect, which puts anchorMin,
 * anchorMax and pivot at one point so that position is measured from that corner, then adds
 * images, texts, buttons, input fields or scroll views. Button attaches a NativeHubButton for the
 * selection tint, and NativeHubPanel fades panels in and out. Both read the shared Accent colour
 * and the Motion flag. Labels and marks do not take raycasts, so clicks reach the elements under
 * them.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Garrito.Universe {
// The hub's glass style: panels, labels, buttons and fields placed from the top-left of their parent unless an anchor is given.
public static class NativeHubGlass {
    public static readonly Color Accent = new Color(.55f, .86f, 1f), Muted = new Color(.6f, .67f, .76f);
    static readonly Color Glass = new Color(.05f, .07f, .13f, .78f), Field = new Color(1f, 1f, 1f, .07f);
    /// <summary>
    /// This flag is global: turning it off makes panels show or hide at once and stops the planet
    /// motion.
    /// </summary>
    public static bool Motion = true;
    static Font font;
    /// <summary>
    /// The font is loaded on first use and cached after that.
    /// </summary>
    internal static Font Font => font ? font : font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

    /// <summary>
    /// Because anchor and pivot coincide, position offsets that corner: with anchor (0,1), (18,
    /// −14) puts the top-left corner 18 right and 14 down from the parent's top-left.
    /// </summary>
    internal static RectTransform Rect(Transform parent, string name, Vector2 position, Vector2 size, Vector2 anchor) {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
        rect.anchoredPosition = position; rect.sizeDelta = size;
        return rect;
    }
    /// <summary>
    /// Fills the parent's full height and its width minus inset on each side.
    /// </summary>
    static void Stretch(RectTransform rect, float inset) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = new Vector2(inset, 0); rect.offsetMax = new Vector2(-inset, 0); }

    public static RectTransform Box(Transform parent, string name, Vector2 position, Vector2 size) => Box(parent, name, position, size, new Vector2(0, 1));
    public static RectTransform Box(Transform parent, string name, Vector2 position, Vector2 size, Vector2 anchor) {
        var rect = Rect(parent, name, position, size, anchor);
        rect.gameObject.AddComponent<Image>().color = Glass;
        return rect;
    }
    public static Image Orb(Transform parent, Vector2 position, float size, Color color) => Line(parent, position, Vector2.one * size, color);
    public static Image Line(Transform parent, Vector2 position, Vector2 size, Color color) {
        var image = Rect(parent, "Glass mark", position, size, new Vector2(0, 1)).gameObject.AddComponent<Image>();
        image.color = color; image.raycastTarget = false;
        return image;
    }
    public static Text Label(Transform parent, string text, Vector2 position, Vector2 size, int fontSize, Color? color = null, bool bold = false) {
        var label = Rect(parent, "Label", position, size, new Vector2(0, 1)).gameObject.AddComponent<Text>();
        label.font = Font; label.text = text; label.fontSize = fontSize; label.color = color ?? Color.white;
        label.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal; label.alignment = TextAnchor.UpperLeft; label.raycastTarget = false;
        return label;
    }
    public static Button Button(Transform parent, string text, Vector2 position, Vector2 size, UnityAction onClick, bool primary = false) {
        // An empty text would leave the object without a name, so "Button" is used instead.
        var rect = Rect(parent, text.Length > 0 ? text : "Button", position, size, new Vector2(0, 1));
        var image = rect.gameObject.AddComponent<Image>(); image.color = primary ? new Color(Accent.r, Accent.g, Accent.b, .3f) : Field;
        var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener(onClick);
        // This is added after the image colour is set, so NativeHubButton caches that colour as
        // its normal tint.
        rect.gameObject.AddComponent<NativeHubButton>();
        var label = Label(rect, text, Vector2.zero, size, 15, null, primary);
        // The label fills the button with a 16-unit inset and is left-aligned and vertically
        // centred. Primary buttons get a bold label and an accent fill.
        Stretch(label.rectTransform, 16); label.alignment = TextAnchor.MiddleLeft;
        return button;
    }
    public static InputField Input(Transform parent, string placeholder, Vector2 position, Vector2 size) {
        var rect = Rect(parent, "Input · " + placeholder, position, size, new Vector2(0, 1));
        var image = rect.gameObject.AddComponent<Image>(); image.color = Field;
        var field = rect.gameObject.AddComponent<InputField>(); field.targetGraphic = image;
        // The placeholder and the typed text share the same inset and size. Only the placeholder
        // is muted.
        var hint = Label(rect, placeholder, Vector2.zero, size, 15, Muted); Stretch(hint.rectTransform, 14); hint.alignment = TextAnchor.MiddleLeft;
        var text = Label(rect, "", Vector2.zero, size, 15); Stretch(text.rectTransform, 14); text.alignment = TextAnchor.MiddleLeft;
        field.placeholder = hint; field.textComponent = text;
        return field;
    }
    // A clipped scroll view; returns its content, stretched across and anchored to the top.
    public static RectTransform Scroll(Transform parent, string name, Vector2 position, Vector2 size, float contentHeight) => Scroll(Rect(parent, name, position, size, new Vector2(0, 1)), contentHeight);
    // Makes a placed rect a clipped vertical scroll view and returns its content.
    internal static RectTransform Scroll(RectTransform viewport, float contentHeight) {
        // RectMask2D clips the content to the viewport's rect.
        viewport.gameObject.AddComponent<RectMask2D>();
        var content = Rect(viewport, "Content", Vector2.zero, new Vector2(0, contentHeight), new Vector2(0, 1));
        // With anchorMin (0,1) and anchorMax (1,1), a width delta of 0 makes the content as wide
        // as the viewport, pinned to its top, and contentHeight tall. Clamped movement stops
        // scrolling at both ends.
        content.anchorMax = Vector2.one; content.sizeDelta = new Vector2(0, contentHeight);
        var scroll = viewport.gameObject.AddComponent<ScrollRect>(); scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
        return content;
    }
}

// Shows and hides a glass panel, fading it when motion is on; a new panel starts hidden.
public sealed class NativeHubPanel : MonoBehaviour {
    CanvasGroup group;
    public bool Visible { get; private set; }
    /// <summary>
    /// The group is created lazily at alpha 0, so a panel that has never been shown is transparent.
    /// </summary>
    CanvasGroup Group { get { if (!group) { group = gameObject.AddComponent<CanvasGroup>(); group.alpha = 0; } return group; } }
    public void Show(bool visible) {
        // Interactivity and raycast blocking switch at once, and only the alpha fades. With motion
        // off, or when hiding a panel that is already transparent, the panel settles immediately.
        Visible = visible; Group.interactable = Group.blocksRaycasts = visible;
        if(visible) gameObject.SetActive(true);
        if(!NativeHubGlass.Motion || (!visible && Group.alpha <= 0)) Settle();
    }
    void Settle() { Group.alpha = Visible ? 1 : 0; if(!Visible) gameObject.SetActive(false); }
    void Update() {
        // Alpha moves by 1/0.18 per unscaled second, so a full fade takes 0.18 s even when time is
        // scaled or paused.
        Group.alpha = Mathf.MoveTowards(Group.alpha, Visible ? 1 : 0, Time.unscaledDeltaTime / .18f);
        // At the target, Settle deactivates a hidden panel, which also stops this Update.
        if(Group.alpha == (Visible ? 1 : 0)) Settle();
    }
}

// The highlight of a glass button: the selected row keeps the accent tint.
public sealed class NativeHubButton : MonoBehaviour {
    Image image;
    Color normal;
    /// <summary>
    /// normal is read once, so Selected = false restores the colour the image had at Awake.
    /// </summary>
    void Awake() { image = GetComponent<Image>(); normal = image.color; }
    public bool Selected { set { image.color = value ? new Color(NativeHubGlass.Accent.r, NativeHubGlass.Accent.g, NativeHubGlass.Accent.b, .24f) : normal; } }
}
}
