/*
 * Creates screen-space overlay canvases and puts panels, texts, buttons and scroll panels on them.
 * It reuses NativeHubGlass for rects, labels and scrolling, with this file's own darker panel and
 * button colours.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Garrito.Universe {
// The screen-space UI every native scene builds on.
public static class NativeUI {
    public static Canvas Canvas(Transform parent) {
        // Each call makes a new canvas. Scaling against 1920×1080 with match 0.5 weighs screen
        // width and height equally.
        var go = new GameObject("Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        go.transform.SetParent(parent, false);
        var canvas = go.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var scaler = go.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .5f;
        // An EventSystem is created only if none is current, since UI clicks need one.
        if(!EventSystem.current) new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule)).transform.SetParent(parent, false);
        return canvas;
    }
    // The full-screen root inside the safe area.
    public static RectTransform Content(Canvas canvas) {
        var rect = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(canvas.transform, false);
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        rect.gameObject.AddComponent<NativeSafeArea>();
        return rect;
    }
    static readonly Color PanelColor = new Color(.04f, .07f, .11f, .86f), ButtonColor = new Color(1f, 1f, 1f, .1f);
    // A panel placed from its anchor corner, which is also its pivot.
    public static RectTransform Panel(Transform parent, Vector2 position, Vector2 size, Vector2 anchor) => Panel(parent, position, size, anchor, PanelColor);
    /// <summary>
    /// The shorter overload passes PanelColor.
    /// </summary>
    public static RectTransform Panel(Transform parent, Vector2 position, Vector2 size, Vector2 anchor, Color color) {
        var rect = NativeHubGlass.Rect(parent, "Panel", position, size, anchor);
        rect.gameObject.AddComponent<Image>().color = color;
        return rect;
    }
    // Texts and buttons are placed from the top-left of their parent.
    public static Text Text(Transform parent, string text, Vector2 position, Vector2 size, int fontSize) => NativeHubGlass.Label(parent, text, position, size, fontSize);
    public static Button Button(Transform parent, string label, Vector2 position, Vector2 size, UnityAction onClick) {
        var rect = NativeHubGlass.Rect(parent, label, position, size, new Vector2(0, 1));
        var image = rect.gameObject.AddComponent<Image>(); image.color = ButtonColor;
        var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener(onClick);
        // Unlike the glass button, the label fills the button centred, with no inset, no bold and
        // no selection tint.
        var text = Text(rect, label, Vector2.zero, size, 16); text.alignment = TextAnchor.MiddleCenter;
        return button;
    }
    // A clipped scroll panel; returns its content, whose parent is the panel itself.
    public static RectTransform ScrollPanel(Transform parent, Vector2 position, Vector2 size, float contentHeight, Vector2 anchor) => NativeHubGlass.Scroll(Panel(parent, position, size, anchor), contentHeight);
}
}
