/*
 * Builds an overlay canvas in Awake through FlightUi: a status line and a help panel. Update
 * toggles the panel on F1 and rewrites the status line from the ship's speed, thrust and cruise
 * mode. It finds the ship lazily. FlightUi caches the built-in font and creates each Graphic on
 * its own RectTransform with the given anchors, position and size.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Braleno
{
    /// <summary>The flight HUD: the speed line and the help panel ("Help"), F1 opens and closes it.</summary>
    public sealed class FlightHud : MonoBehaviour
    {
        /// <summary>
        /// May be left unset. Update then searches for a FlightShip each frame until it finds one.
        /// </summary>
        public FlightShip ship;
        /// <summary>
        /// Read once in Awake as the panel's starting visibility, then flipped by F1.
        /// </summary>
        public bool helpOpen;

        GameObject help;
        Text status;

        void Awake()
        {
            var go = new GameObject("Flight HUD UI", typeof(Canvas), typeof(CanvasScaler));
            go.transform.SetParent(transform, false);
            go.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = go.GetComponent<CanvasScaler>();
            // Scales from a 1920×1080 reference with width and height weighted equally, so every
            // position and size below is in reference pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            // Anchored to the bottom-left corner. With the default centre pivot, the 760×32 box
            // centred at (420, 40) has its left edge at x = 40 and its bottom at y = 24.
            status = FlightUi.Label(go.transform, "Status", 22, TextAnchor.LowerLeft, new Color(0.75f, 0.9f, 1f, 1f),
                                    Vector2.zero, Vector2.zero, new Vector2(420f, 40f), new Vector2(760f, 32f), FontStyle.Normal);
            var center = new Vector2(0.5f, 0.5f);
            var panel = FlightUi.Panel(go.transform, "Help", center, center, Vector2.zero, new Vector2(1000f, 920f),
                                       new Color(0.02f, 0.04f, 0.08f, 0.86f));
            var top = new Vector2(0.5f, 1f);
            // The title hangs from the panel's top centre, with its centre 50 units below the top
            // edge.
            FlightUi.Label(panel.transform, "Help Title", 34, TextAnchor.UpperCenter, Color.white, top, top,
                           new Vector2(0f, -50f), new Vector2(900f, 50f), FontStyle.Bold).text = "«Странник» · управление";
            // The key list is 500 tall with its centre 330 below the top, so it spans 80 to 580
            // down inside the 920-tall panel.
            FlightUi.Label(panel.transform, "Help Keys", 24, TextAnchor.UpperLeft, new Color(0.8f, 0.88f, 1f, 1f), top, top,
                           new Vector2(0f, -330f), new Vector2(900f, 500f), FontStyle.Normal).text =
                "W — тяга   ·   S — тормоз\nA / D — курс   ·   ↑ / ↓ — тангаж\nShift — форсаж   ·   C — круиз\nПробел — огонь по ближайшему пирату\nF1 — закрыть справку";
            help = panel.gameObject;
            help.SetActive(helpOpen);
        }

        void Update()
        {
            // The assignment inside the call flips the field and applies the new visibility in one
            // step.
            if (Input.GetKeyDown(KeyCode.F1)) help.SetActive(helpOpen = !helpOpen);
            if (!ship) ship = FindAnyObjectByType<FlightShip>();
            // Speed is shown in whole m/s and thrustLevel (0..1) as a percentage, so 0.5 shows
            // "50%". The cruise marker is added only while cruise mode is on.
            if (ship)
                status.text = $"{ship.Speed:0} м/с  ·  тяга {ship.thrustLevel * 100f:0}%"
                              + (ship.cruiseMode ? "  ·  круиз" : "") + "  ·  F1 — справка";
        }
    }

    /// <summary>The uGUI pieces the flight screens are made of.</summary>
    public static class FlightUi
    {
        static Font font;
        /// <summary>
        /// Loads the built-in font on first use and reuses it afterwards.
        /// </summary>
        public static Font Font => font ? font : font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        public static Text Label(Transform parent, string name, int fontSize, TextAnchor alignment, Color color,
                                 Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size, FontStyle style)
        {
            var text = Place<Text>(parent, name, anchorMin, anchorMax, position, size);
            text.font = Font;
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = color;
            text.fontStyle = style;
            // Labels do not take raycasts, so they never block clicks on UI beneath them.
            text.raycastTarget = false;
            return text;
        }

        public static Image Panel(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax,
                                  Vector2 position, Vector2 size, Color color)
        {
            var image = Place<Image>(parent, name, anchorMin, anchorMax, position, size);
            image.color = color;
            return image;
        }

        /// <summary>
        /// Parents with worldPositionStays false so the anchors and position are read locally.
        /// Because each caller passes equal anchorMin and anchorMax, sizeDelta is the element's
        /// actual size.
        /// </summary>
        static T Place<T>(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
            where T : Graphic
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(T));
            go.transform.SetParent(parent, false);
            // The cast holds because the RectTransform was requested when the GameObject was
            // created.
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return go.GetComponent<T>();
        }
    }
}
