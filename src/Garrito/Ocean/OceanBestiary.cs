/*
 * Keeps a photo bestiary: the best shot of each kind and the book listing them, plus the
 * viewfinder's input pieces. OceanBestiary registers itself at order 510. Its Init publishes it on
 * the context and loads the kinds together with each kind's saved stars and score. Record decides
 * whether a shot beats the stored one, saves it and refreshes the open book. Open builds the panel
 * once, then fills and shows it. While the book is open it holds the Escape stack and announces
 * "bestiary-open". OceanPhotoPointer turns drags, pinches and the wheel into calls on OceanPhoto;
 * OceanPhotoPress tracks whether the shutter is held.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Garrito.Ocean
{
    public sealed class OceanPhotoShot
    {
        /// <summary>
        /// Shots restored from PlayerPrefs have only Id, Stars and Score; their Jpeg is null and so
        /// is Img.
        /// </summary>
        public string Id, Beh; public int Stars; public float Score; public byte[] Jpeg; public long T;
        Texture2D img;
        // The thumb, decoded from its JPEG when first shown.
        public Texture Img { get { if (!img && Jpeg != null) { img = new Texture2D(2, 2); ImageConversion.LoadImage(img, Jpeg); } return img; } }
    }
    public sealed class OceanBestiaryEntry { public string Id, Name; public float? Size; }
    public readonly struct OceanBestiaryRecord { public readonly bool IsNew, IsBest; public OceanBestiaryRecord(bool isNew, bool isBest) { IsNew = isNew; IsBest = isBest; } }

    // The photo bestiary: the kinds of Resources/Ocean/bestiary, the best shot of each (its stars kept
    // in PlayerPrefs, "bestiary:<id>"), and the book that lists them.
    public sealed class OceanBestiary : OceanSystem
    {
        readonly Dictionary<string, OceanBestiaryEntry> entries = new Dictionary<string, OceanBestiaryEntry>();
        readonly Dictionary<string, OceanPhotoShot> best = new Dictionary<string, OceanPhotoShot>();
        OceanShape book;
        TextMeshProUGUI list;
        /// <summary>
        /// SubsystemRegistration runs before the scene loads, so the type is in the list before
        /// OceanSystems.CreateAll.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Register() => OceanSystems.Register<OceanBestiary>(510);
        public override void Init()
        {
            Ctx.Bestiary = this;
            foreach (var n in OceanData.Load("bestiary").Items)
            {
                // Size stays null when the data gives null.
                var e = new OceanBestiaryEntry { Id = n["id"].Str(""), Name = n["name"].Str(""), Size = n["size"].IsNull ? (float?)null : n["size"].Num(1) };
                entries[e.Id] = e;
                var saved = PlayerPrefs.GetString(OceanSave.Key("bestiary:" + e.Id), "");
                // The saved form is "stars|score", with the score in invariant culture, so
                // "2|0.75" restores 2 stars and score 0.75.
                if (saved != "") { var p = saved.Split('|'); best[e.Id] = new OceanPhotoShot { Id = e.Id, Stars = int.Parse(p[0]), Score = float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture) }; }
            }
        }
        public override void Dispose() { if (Ctx.Bestiary == this) Ctx.Bestiary = null; }
        public OceanBestiaryEntry Entry(string id) => id != null && entries.TryGetValue(id, out var e) ? e : null;
        public bool Has(string id) => id != null && best.ContainsKey(id);
        public OceanPhotoShot Best(string id) => id != null && best.TryGetValue(id, out var s) ? s : null;
        public int Count => best.Count;
        /// <summary>
        /// Stars are clamped to 0..3: 2 gives ★★☆, 5 gives ★★★ and -1 gives ☆☆☆.
        /// </summary>
        public static string StarStr(int stars) => new string('★', Mathf.Clamp(stars, 0, 3)) + new string('☆', 3 - Mathf.Clamp(stars, 0, 3));
        // A shot is the kind's best when it has more stars, or as many and a higher score.
        public OceanBestiaryRecord Record(OceanPhotoShot shot)
        {
            var old = Best(shot.Id);
            // Against an old shot with 2 stars and score 0.6, a shot with 2 stars and 0.7 wins,
            // and so does one with 3 stars and 0.1. A shot with 2 stars and 0.6 loses.
            bool isNew = old == null, isBest = isNew || shot.Stars > old.Stars || (shot.Stars == old.Stars && shot.Score > old.Score);
            if (isBest)
            {
                best[shot.Id] = shot;
                // Only stars and score are persisted, not the image.
                PlayerPrefs.SetString(OceanSave.Key("bestiary:" + shot.Id), shot.Stars + "|" + shot.Score.ToString(System.Globalization.CultureInfo.InvariantCulture));
                PlayerPrefs.Save();
                if (IsOpen) Fill(shot.Id);
            }
            // IsBest is reported only for an improvement on an existing shot; a kind's first shot
            // reports IsNew alone.
            return new OceanBestiaryRecord(isNew, isBest && !isNew);
        }
        public bool IsOpen => book && book.gameObject.activeSelf;
        public void Open(string id)
        {
            if (Ctx.Hud == null) return;
            // The panel is built once and hidden; the steps below fill and show it.
            if (!book)
            {
                book = OceanWidgets.Panel(Ctx.Hud.LayerFull(OceanHudLayer.Panels), "Bestiary", 18);
                // Anchored to the middle 70% of the width and 80% of the height, with zero
                // offsets.
                var rt = book.rectTransform; rt.anchorMin = new Vector2(0.15f, 0.1f); rt.anchorMax = new Vector2(0.85f, 0.9f); rt.offsetMin = rt.offsetMax = Vector2.zero;
                OceanWidgets.VStack(book.gameObject, 8, OceanWidgets.Pad(22), TextAnchor.UpperLeft, true);
                OceanWidgets.Label(book.transform, OceanText.Get("bestiary.title"), 24, OceanFont.SerifBold, OceanTheme.Gold);
                list = OceanWidgets.Label(book.transform, "", 15, OceanFont.Sans, null, TextAlignmentOptions.TopLeft, true);
                OceanWidgets.Button(book.transform, OceanText.Get("bestiary.close"), OceanButtonStyle.Ghost, Close);
                book.gameObject.SetActive(false);
            }
            // Refills even when already open, which moves the ▸ marker to the given kind.
            Fill(id);
            // An open book is not pushed on the Escape stack a second time and sends no second
            // event.
            if (IsOpen) return;
            book.gameObject.SetActive(true);
            OceanEsc.Push(this, Close);
            OceanBus.Emit("bestiary-open", new Dictionary<string, object> { ["on"] = true });
        }
        void Fill(string mark)
        {
            // The header gets the number of photographed kinds and the number of known kinds.
            var lines = new List<string> { OceanText.Get("bestiary.count", best.Count, entries.Count) };
            foreach (var e in entries.Values)
                lines.Add((e.Id == mark ? "▸ " : "  ") + (Has(e.Id) ? StarStr(best[e.Id].Stars) + "  " + e.Name : "☆☆☆  " + OceanText.Get("photo.unknown")));
            list.text = string.Join("\n", lines);
        }
        public void Close()
        {
            // Closing an already closed book does nothing.
            if (!IsOpen) return;
            book.gameObject.SetActive(false);
            OceanEsc.Remove(this);
            OceanBus.Emit("bestiary-open", new Dictionary<string, object> { ["on"] = false });
        }
    }

    // A graphic of vector strokes in local pixels, y down from the top-left; the renderer draws them.
    public sealed class OceanPainter : MaskableGraphic
    {
        /// <summary>
        /// Kind is "line", "circle" or "disc". r is used only by the circle kinds, and dash and gap
        /// only by stroked circles.
        /// </summary>
        public readonly List<(string kind, Vector2[] pts, float r, float width, Color color, float dash, float gap)> Strokes = new List<(string, Vector2[], float, float, Color, float, float)>();
        public void Clear() => Strokes.Clear();
        /// <summary>
        /// The points are copied into an array, so later changes to the list do not affect the
        /// stroke.
        /// </summary>
        public void StrokePolyline(List<Vector2> pts, float width, Color c) => Strokes.Add(("line", pts.ToArray(), 0, width, c, 0, 0));
        public void StrokeCircle(float cx, float cy, float r, float width, Color c, float dash = 0, float gap = 0) => Strokes.Add(("circle", new[] { new Vector2(cx, cy) }, r, width, c, dash, gap));
        public void FillCircle(float cx, float cy, float r, Color c) => Strokes.Add(("disc", new[] { new Vector2(cx, cy) }, r, 0, c, 0, 0));
    }

    // The shutter's press state.
    public sealed class OceanPhotoPress : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        public bool Down { get; private set; }
        public void OnPointerDown(PointerEventData e) => Down = true;
        public void OnPointerUp(PointerEventData e) => Down = false;
        /// <summary>
        /// Leaving the button counts as release, so dragging off the shutter stops the press.
        /// </summary>
        public void OnPointerExit(PointerEventData e) => Down = false;
    }

    // The viewfinder's catcher: a drag looks around, two fingers pinch the zoom, the wheel zooms.
    public sealed class OceanPhotoPointer : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public OceanPhoto Photo { internal get; set; }
        bool dragging, pinching;
        Vector2 last;
        public void OnPointerDown(PointerEventData e) { dragging = true; last = e.position; }
        public void OnPointerUp(PointerEventData e) => dragging = false;
        /// <summary>
        /// Clears both gesture flags so that a gesture left open does not carry over.
        /// </summary>
        public static void Reset(RectTransform catcher) { var p = catcher ? catcher.GetComponent<OceanPhotoPointer>() : null; if (p) { p.dragging = p.pinching = false; } }
        void Update()
        {
            if (Photo == null || !Photo.Active) return;
            // Two touches take priority over dragging. The first frame starts the pinch with the
            // finger distance and later frames move it.
            if (Input.touchCount >= 2)
            {
                float d = Vector2.Distance(Input.GetTouch(0).position, Input.GetTouch(1).position);
                if (!pinching) { pinching = true; Photo.PinchStart(d); } else Photo.PinchMove(d);
                return;
            }
            pinching = false;
            // The wheel is scaled by -100: one notch up (y = 1) passes -100.
            if (Input.mouseScrollDelta.y != 0) Photo.Wheel(-Input.mouseScrollDelta.y * 100f);
            if (!dragging) return;
            Vector2 now = Input.mousePosition;
            // Screen y grows upwards, so it is negated to give Look a y-down delta.
            Photo.Look(now.x - last.x, -(now.y - last.y));
            last = now;
        }
    }
}
