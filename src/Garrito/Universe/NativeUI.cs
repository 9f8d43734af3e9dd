using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Garrito.Universe {
// The screen-space UI every native scene builds on.
public static class NativeUI {
    public static Canvas Canvas(Transform parent) {
        var go = new GameObject("Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        go.transform.SetParent(parent, false);
        var canvas = go.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var scaler = go.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .5f;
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
    public static RectTransform Panel(Transform parent, Vector2 position, Vector2 size, Vector2 anchor, Color color) {
        var rect = NativeHubGlass.Rect(parent, "Panel", position, size, anchor);
        rect.gameObject.AddComponent<Image>().color = color;
        return rect;
    }
    // Texts and buttons are placed from the top-left of their parent.
    public static Text Text(Transform parent, string text, Vector2 position, Vector2 size, int fontSize) {
        var label = NativeHubGlass.Rect(parent, "Text", position, size, new Vector2(0, 1)).gameObject.AddComponent<Text>();
        label.font = NativeHubGlass.Font;
        label.text = text; label.fontSize = fontSize; label.color = Color.white; label.alignment = TextAnchor.UpperLeft; label.raycastTarget = false;
        return label;
    }
    public static Button Button(Transform parent, string label, Vector2 position, Vector2 size, UnityAction onClick) {
        var rect = NativeHubGlass.Rect(parent, label, position, size, new Vector2(0, 1));
        var image = rect.gameObject.AddComponent<Image>(); image.color = ButtonColor;
        var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener(onClick);
        var text = Text(rect, label, Vector2.zero, size, 16); text.alignment = TextAnchor.MiddleCenter;
        return button;
    }
    // A clipped scroll panel; returns its content, whose parent is the panel itself.
    public static RectTransform ScrollPanel(Transform parent, Vector2 position, Vector2 size, float contentHeight, Vector2 anchor) {
        var panel = Panel(parent, position, size, anchor);
        panel.gameObject.AddComponent<RectMask2D>();
        var content = NativeHubGlass.Rect(panel, "Content", Vector2.zero, new Vector2(0, contentHeight), new Vector2(0, 1));
        content.anchorMax = Vector2.one; content.sizeDelta = new Vector2(0, contentHeight);
        var scroll = panel.gameObject.AddComponent<ScrollRect>(); scroll.viewport = panel; scroll.content = content; scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
        return content;
    }
}
}
