// Stand-in for Unity (uGUI: Canvas and its scaler, CanvasGroup, Text, Image, RawImage, Button, InputField,
// ScrollRect, plain layout components, the EventSystem with pointer raycasts, selection, click handlers and
// EventTrigger, UnityEvents; IMGUI's GUI.Button and GUI.Label; TMPro's TextMeshProUGUI as a Text), written
// from this project's calls. Nothing is drawn; positions, hits and events are real.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => calls.Add(a);
        public void Invoke() { foreach (var c in calls.ToList()) c(); }
    }
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => calls.Add(a);
        public void Invoke(T0 v) { foreach (var c in calls.ToList()) c(v); }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public float scaleFactor
        {
            get
            {
                var s = GetComponent<CanvasScaler>();
                if (s == null || !s.enabled) return 1f;
                // Only ScaleWithScreenSize is computed here; ConstantPhysicalSize returns the
                // scaler's scaleFactor as ConstantPixelSize does, while Unity derives it from the
                // screen's DPI and physical units.
                if (s.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) return s.scaleFactor;
                float lw = Mathf.Log(Screen.width / s.referenceResolution.x) / Mathf.Log(2), lh = Mathf.Log(Screen.height / s.referenceResolution.y) / Mathf.Log(2);
                return Mathf.Pow(2, Mathf.LerpUnclamped(lw, lh, s.matchWidthOrHeight));
            }
        }
        /// <summary>
        /// The body is empty in this stub; Unity's ForceUpdateCanvases runs the pending layout and
        /// canvas updates, so here nothing is recalculated by calling it.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera argument is ignored, so every canvas is hit-tested as a screen-space overlay;
        /// Unity projects through the given camera for camera and world-space canvases.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => Pointing.ScreenRect(rect).Contains(screenPoint);
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screen, Camera cam, out Vector2 local)
        {
            var canvas = rect.GetComponentInParent<Canvas>();
            float scale = canvas ? canvas.scaleFactor : 1f;
            var r = rect.CanvasRect();
            local = screen / scale - (r.position + Vector2.Scale(rect.pivot, r.size));
            // This stub always returns true; Unity returns false when the screen point cannot be
            // projected onto the rectangle's plane.
            return true;
        }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
    }
    public sealed class GUISkin { public GUIStyle label { get; } = new GUIStyle(); public GUIStyle button { get; } = new GUIStyle(); }

    // IMGUI: GUI.Button answers true on the frame the start's click names it; the labels and buttons
    // drawn in the last OnGUI pass are kept for the start's screen listing.
    public static class GUI
    {
        internal static string pendingClick;
        static readonly List<string> drawing = new List<string>();
        internal static List<string> LastFrame { get; private set; } = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static void DrawTexture(Rect r, Texture image) { }
        internal static void BeginFrame() => drawing.Clear();
        internal static void EndFrame() { LastFrame = drawing.ToList(); }
        public static bool Button(Rect r, string text) => Button(r, text, skin.button);
        public static bool Button(Rect r, string text, GUIStyle style)
        {
            drawing.Add("[" + text + "]");
            // The rect is ignored here: a button answers true when its text contains the pending
            // click string, while Unity's GUI.Button answers true only when the mouse is released
            // inside the rect.
            if (!enabled || pendingClick == null || text == null || !text.Contains(pendingClick)) return false;
            pendingClick = null; return true;
        }
        public static void Label(Rect r, string text) => Label(r, text, skin.label);
        public static void Label(Rect r, string text, GUIStyle style) { if (!string.IsNullOrEmpty(text)) drawing.Add(text); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
    public class BaseEventData { }
    public class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }
    }
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData e); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData e); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData e); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData e); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData e); }

    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick }
    // Calls the entries of each pointer event that reaches it.
    public class EventTrigger : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler, IPointerEnterHandler, IPointerClickHandler
    {
        public class TriggerEvent : UnityEngine.Events.UnityEvent<BaseEventData> { }
        public class Entry { public EventTriggerType eventID; public TriggerEvent callback = new TriggerEvent(); }
        public List<Entry> triggers { get; set; } = new List<Entry>();
        void Run(EventTriggerType t, BaseEventData e) { foreach (var x in triggers.ToList()) if (x.eventID == t) x.callback.Invoke(e); }
        public void OnPointerDown(PointerEventData e) => Run(EventTriggerType.PointerDown, e);
        public void OnPointerUp(PointerEventData e) => Run(EventTriggerType.PointerUp, e);
        public void OnPointerExit(PointerEventData e) => Run(EventTriggerType.PointerExit, e);
        public void OnPointerEnter(PointerEventData e) => Run(EventTriggerType.PointerEnter, e);
        public void OnPointerClick(PointerEventData e) => Run(EventTriggerType.PointerClick, e);
    }
    public class BaseInputModule : UIBehaviour { }
    public sealed class StandaloneInputModule : BaseInputModule { }

    // Reads the mouse each frame: raycasts the canvases, sends down/up/click/enter/exit and keeps the selection.
    public sealed class EventSystem : UIBehaviour
    {
        static EventSystem active;
        public static EventSystem current { get => active ? active : null; set => active = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        GameObject pressed, hovered;
        void OnEnable() { if (!active) active = this; }
        void OnDisable() { if (active == this) active = null; }
        public void SetSelectedGameObject(GameObject g) => currentSelectedGameObject = g;
        public bool IsPointerOverGameObject() => Pointing.Raycast(Input.mousePosition) != null;
        public bool IsPointerOverGameObject(int pointerId) => Pointing.Raycast(pointerId < 0 ? (Vector2)Input.mousePosition : Input.touches.FirstOrDefault(t => t.fingerId == pointerId).position) != null;
        // Calls the handlers on the nearest object, from g up, that has any; returns that object.
        static GameObject Send<T>(GameObject g, Action<T> call) where T : class, IEventSystemHandler
        {
            for (var t = g ? g.transform : null; t != null; t = t.parent)
            {
                var hs = t.gameObject.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToList();
                if (hs.Count > 0) { foreach (var h in hs) call(h); return t.gameObject; }
            }
            return null;
        }
        void Update()
        {
            if (active != this) return;
            var pos = (Vector2)Input.mousePosition;
            var hit = Pointing.Raycast(pos);
            var data = new PointerEventData { position = pos };
            if (hit != hovered)
            {
                if (hovered) Send<IPointerExitHandler>(hovered, h => h.OnPointerExit(data));
                hovered = hit;
                if (hit) Send<IPointerEnterHandler>(hit, h => h.OnPointerEnter(data));
            }
            if (Input.GetMouseButtonDown(0))
            {
                pressed = hit ? (Send<IPointerDownHandler>(hit, h => h.OnPointerDown(data)) ?? ClickTarget(hit)) : null;
                var selectable = hit ? hit.GetComponentInParent<Selectable>() : null;
                SetSelectedGameObject(selectable && selectable.IsInteractable() ? selectable.gameObject : null);
            }
            if (Input.GetMouseButtonUp(0) && pressed)
            {
                var target = pressed; pressed = null;
                Send<IPointerUpHandler>(target, h => h.OnPointerUp(data));
                if (hit && ClickTarget(hit) == ClickTarget(target)) Send<IPointerClickHandler>(target, h => h.OnPointerClick(data));
            }
        }
        static GameObject ClickTarget(GameObject g)
        {
            for (var t = g.transform; t != null; t = t.parent) if (t.gameObject.GetComponents<IPointerClickHandler>().Length > 0) return t.gameObject;
            return g;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    internal static class Pointing
    {
        internal static Rect ScreenRect(RectTransform r)
        {
            var canvas = r.GetComponentInParent<Canvas>(); float s = canvas ? canvas.scaleFactor : 1f;
            var c = r.CanvasRect(); return new Rect(c.position * s, c.size * s);
        }
        static bool Clipped(Graphic g, Vector2 screen)
        {
            for (var t = g.transform.parent; t != null; t = t.parent)
            {
                if ((t.gameObject.GetComponent<RectMask2D>() || t.gameObject.GetComponent<Mask>()) && t is RectTransform rt && !ScreenRect(rt).Contains(screen)) return true;
                var group = t.gameObject.GetComponent<CanvasGroup>(); if (group && group.enabled && !group.blocksRaycasts) return true;
            }
            return false;
        }
        // The topmost raycast target under a screen point: higher sorting order first, then the later in the hierarchy.
        internal static GameObject Raycast(Vector2 screen)
        {
            Graphic best = null; int bestOrder = int.MinValue;
            // Canvases need no GraphicRaycaster in this stub, and render mode is not consulted; in
            // Unity a canvas without a GraphicRaycaster takes no pointer hits.
            foreach (var canvas in Engine.Find<Canvas>(false).Where(c => c.enabled && c.transform.parent?.GetComponentInParent<Canvas>() == null).OrderBy(c => c.sortingOrder))
                foreach (var g in canvas.GetComponentsInChildren<Graphic>())
                    if (g.enabled && g.raycastTarget && ScreenRect(g.rectTransform).Contains(screen) && !Clipped(g, screen) && canvas.sortingOrder >= bestOrder) { best = g; bestOrder = canvas.sortingOrder; }
            return best ? best.gameObject : null;
        }
    }

    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public abstract class MaskableGraphic : Graphic { }
    public sealed class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }
    public sealed class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        // An estimate of the laid-out width: about half an em a character on the longest line.
        public float preferredWidth => (text ?? "").Split('\n').Max(l => l.Length) * fontSize * .55f;
    }
    public abstract class BaseMeshEffect : UIBehaviour { }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, .5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
    }
    public sealed class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }
    // Layout is plain: the components keep their settings; nothing moves the children.
    public interface ILayoutElement { }
    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
    }
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
    }
    public sealed class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public sealed class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public sealed class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public enum Axis { Horizontal, Vertical }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        public Axis startAxis { get; set; }
    }
    public sealed class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform r) { }
        public static void MarkLayoutForRebuild(RectTransform r) { }
    }
    public sealed class RectMask2D : UIBehaviour { }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent) { var g = t.gameObject.GetComponent<CanvasGroup>(); if (g && g.enabled && !g.interactable) return false; }
            return true;
        }
        public virtual void Select() { if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject); }
        public virtual void OnPointerDown(PointerEventData e) { }
        public virtual void OnPointerUp(PointerEventData e) { }
        public virtual void OnPointerEnter(PointerEventData e) { }
        public virtual void OnPointerExit(PointerEventData e) { }
    }
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public void OnPointerClick(PointerEventData e) { if (isActiveAndEnabled && IsInteractable()) onClick.Invoke(); }
    }
    public class InputField : Selectable, IPointerClickHandler
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        string value = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        // Setting the text shows it, hides the placeholder while it isn't empty and reports the change.
        public string text
        {
            get => value;
            set
            {
                var v = value ?? ""; if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                bool changed = v != this.value; this.value = v;
                if (textComponent) textComponent.text = v;
                if (placeholder) placeholder.enabled = v.Length == 0;
                if (changed) onValueChanged.Invoke(v);
            }
        }
        public void OnPointerClick(PointerEventData e) { if (IsInteractable()) Select(); }
    }
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
    }
    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }
    public sealed class GraphicRaycaster : UIBehaviour { }
}

namespace UnityEngine
{
    public class RectOffset
    {
        public RectOffset() { }
        /// <summary>
        /// The four arguments are discarded and the class keeps no fields, unlike Unity's
        /// RectOffset, which stores left, right, top and bottom and exposes them.
        /// </summary>
        public RectOffset(int left, int right, int top, int bottom) { }
    }
}

namespace TMPro
{
    public sealed class TMP_FontAsset : UnityEngine.Object { }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, BottomLeft = 1025, Bottom = 1026 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16 }
    public class TextMeshProUGUI : UnityEngine.UI.Text
    {
        float size = 36f;
        /// <summary>
        /// Only a setter is declared, so reading fontSize reaches Text's whole-number property, and
        /// a size of 12.5 reads back as 12; TMPro's fontSize returns the float that was set.
        /// </summary>
        public new float fontSize { set { size = value; base.fontSize = (int)value; } }
        public new TMP_FontAsset font { get; set; }
        public new FontStyles fontStyle { get; set; }
        public new TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        // An estimate: about half an em a character, wrapped to the width when wrapping is on; 1.2 em a line.
        public UnityEngine.Vector2 GetPreferredValues(string text, float width, float height)
        {
            float w = 0; int lines = 0; float em = size * .55f;
            foreach (var line in (text ?? "").Split('\n'))
            {
                float lw = line.Length * em;
                int n = textWrappingMode == TextWrappingModes.Normal && width > 0 ? UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(lw / width)) : 1;
                lines += n; w = UnityEngine.Mathf.Max(w, n > 1 ? width : lw);
            }
            return new UnityEngine.Vector2(w, lines * size * 1.2f);
        }
    }
}
