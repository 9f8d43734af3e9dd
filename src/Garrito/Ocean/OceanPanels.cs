/*
 * Four HUD pieces built from OceanWidgets on layers of the shared OceanHud: a toast column, the
 * sea chart with its minimap line, the story journal and the cinematic overlay. OceanToasts and
 * OceanMap register themselves on OceanContext, and the map also puts marker add and remove
 * delegates there. Toasts and the map stay inert until Build has run, because their methods check
 * for their widgets first. The journal builds itself on first Show, while the cinematic builds in
 * its constructor and so needs ctx.Hud to be ready. Timers use Time.unscaledTime, so toasts and
 * speech bubbles still expire while game time is scaled or paused.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Garrito.Ocean
{
    // Short messages at the top of the screen: four at most, each for 3.5 s.
    public sealed class OceanToasts
    {
        readonly OceanContext ctx;
        /// <summary>
        /// Each entry pairs a label with its expiry in unscaled seconds; the label's parent is the
        /// pill, so destroying it removes the whole toast.
        /// </summary>
        readonly List<(TextMeshProUGUI t, float until)> shown = new List<(TextMeshProUGUI, float)>();
        RectTransform column;
        public OceanToasts(OceanContext ctx) { this.ctx = ctx; ctx.Toasts = this; }
        public void Build(RectTransform layer)
        {
            column = OceanWidgets.Rect(layer, "Toasts");
            OceanWidgets.VStack(column.gameObject, 6, null, TextAnchor.UpperCenter);
            Layout();
        }
        public void Layout() { if (column) OceanWidgets.Place(column, OceanWidgets.TopCenter, new Vector2(0, -110)); }
        public void Message(string text)
        {
            // Empty text, or any call before Build, is dropped.
            if (string.IsNullOrEmpty(text) || !column) return;
            // A fifth message first evicts the oldest, at index 0.
            if (shown.Count >= 4) { UnityEngine.Object.Destroy(shown[0].t.transform.parent.gameObject); shown.RemoveAt(0); }
            var pill = OceanWidgets.Panel(column, "Toast", 12);
            OceanWidgets.HStack(pill.gameObject, 0, OceanWidgets.Pad(14, 14, 8, 8), TextAnchor.MiddleCenter);
            var t = OceanWidgets.Label(pill.transform, text, 14, OceanFont.SansSemibold);
            OceanWidgets.Fit(pill.gameObject);
            // A toast shown at 10.0 s is removed by the first Tick at or after 13.5 s.
            shown.Add((t, Time.unscaledTime + 3.5f));
        }
        // The world's call: the HUD's Tick(realDt) has already expired them this frame.
        public void Tick() { }
        public void Tick(float realDt)
        {
            // Iterates backwards so RemoveAt does not skip entries; it also drops entries whose
            // label was already destroyed elsewhere.
            for (int i = shown.Count - 1; i >= 0; i--)
                if (!shown[i].t || Time.unscaledTime >= shown[i].until) { if (shown[i].t) UnityEngine.Object.Destroy(shown[i].t.transform.parent.gameObject); shown.RemoveAt(i); }
        }
    }

    // The sea chart: explored 50 m cells (kept in PlayerPrefs), markers, a minimap line and the full
    // map (M) listing the markers.
    public sealed class OceanMap
    {
        const float CellM = 50f;
        readonly OceanContext ctx;
        readonly HashSet<int> explored = new HashSet<int>();
        readonly Dictionary<string, OceanMapMarker> markers = new Dictionary<string, OceanMapMarker>();
        OceanShape mini, full;
        TextMeshProUGUI miniText, fullText;
        int unsaved;
        public OceanMap(OceanContext ctx)
        {
            this.ctx = ctx; ctx.Map = this;
            // Adding under an existing id replaces that marker, and the marker's Id is overwritten
            // with the key.
            ctx.MapAddMarker = (id, m) => { m.Id = id; markers[id] = m; RefreshMarkers(); };
            ctx.MapRemoveMarker = id => { markers.Remove(id); RefreshMarkers(); };
        }
        public bool Visible => mini && mini.gameObject.activeSelf;
        public bool FullMapVisible => full && full.gameObject.activeSelf;
        /// <summary>
        /// With HalfWorld 750 this is 1500 / 50 = 30 cells per side, 900 in all.
        /// </summary>
        int Side => Mathf.CeilToInt(ctx.Data.HalfWorld * 2 / CellM);
        /// <summary>
        /// The index is column * Side + row, clamped, so points outside the world fall into edge
        /// cells; with HalfWorld 750, x = -750 and z = 0 give 0 * 30 + 15 = 15.
        /// </summary>
        int Cell(Vector3 p) => Mathf.Clamp(Mathf.FloorToInt((p.x + ctx.Data.HalfWorld) / CellM), 0, Side - 1) * Side + Mathf.Clamp(Mathf.FloorToInt((p.z + ctx.Data.HalfWorld) / CellM), 0, Side - 1);
        public bool IsExplored(Vector3 p) => explored.Contains(Cell(p));
        public float ExploredShare => explored.Count / (float)(Side * Side);
        public void Build(OceanHud hud)
        {
            mini = OceanWidgets.Panel(hud.Layer(OceanHudLayer.Hud), "Minimap", 12);
            OceanWidgets.HStack(mini.gameObject, 0, OceanWidgets.Pad(10, 10, 6, 6), TextAnchor.MiddleLeft);
            miniText = OceanWidgets.Label(mini.transform, "", 12, OceanFont.SansSemibold, OceanTheme.Muted);
            OceanWidgets.Fit(mini.gameObject);
            full = OceanWidgets.Panel(hud.LayerFull(OceanHudLayer.Panels), "Sea chart", 16);
            OceanWidgets.VStack(full.gameObject, 6, OceanWidgets.Pad(20), TextAnchor.UpperLeft);
            OceanWidgets.Label(full.transform, OceanText.Get("map.title"), 20, OceanFont.SansBold);
            fullText = OceanWidgets.Label(full.transform, "", 14, OceanFont.Sans, OceanTheme.Muted, TextAlignmentOptions.TopLeft, true);
            OceanWidgets.Button(full.transform, OceanText.Get("map.close"), OceanButtonStyle.Ghost, ToggleFullMap);
            OceanWidgets.Fit(full.gameObject);
            // The full chart starts hidden and is opened by ToggleFullMap.
            full.gameObject.SetActive(false);
            Relayout();
        }
        public void Relayout()
        {
            if (!mini) return;
            OceanWidgets.Place(mini.rectTransform, OceanWidgets.BottomRight, new Vector2(-16, 16));
            OceanWidgets.Place(full.rectTransform, OceanWidgets.Center, Vector2.zero);
        }
        public void ApplyStage(string stage)
        {
            if (!mini) return;
            // Any stage other than "play" hides the minimap and the full chart and writes out
            // pending exploration.
            mini.gameObject.SetActive(stage == "play");
            if (stage != "play" && FullMapVisible) full.gameObject.SetActive(false);
            if (stage != "play") Save();
        }
        public void ToggleFullMap() { if (full) { full.gameObject.SetActive(!full.gameObject.activeSelf); RefreshMarkers(); } }
        public void Explore(Vector3 p)
        {
            // Marks the 3 by 3 block of cells around p; clamped duplicates at the edges are
            // ignored by the set, so unsaved counts only newly explored cells.
            for (float dx = -CellM; dx <= CellM; dx += CellM)
                for (float dz = -CellM; dz <= CellM; dz += CellM)
                    if (explored.Add(Cell(p + new Vector3(dx, 0, dz)))) unsaved++;
            // Saves in batches once more than 20 new cells have gathered; smaller remainders are
            // written when the stage leaves "play".
            if (unsaved > 20) Save();
        }
        public void RevealRumor(string id, float webX, float webZ)
        {
            var p = OceanCoords.FromWebXZ(webX, webZ, OceanWorld.Surface);
            Explore(p);
            // The "rumor:" prefix keeps rumor ids apart from other markers, and revealing the same
            // id again replaces its marker.
            markers["rumor:" + id] = new OceanMapMarker { Id = "rumor:" + id, Position = p, Label = OceanText.Get("map.rumor"), Color = OceanTheme.Gold, Shape = "ring" };
            RefreshMarkers();
        }
        public void LoadExploration()
        {
            // The save is a comma-separated list of cell indices; pieces that do not parse are
            // skipped.
            foreach (var s in PlayerPrefs.GetString(OceanSave.Key("explored"), "").Split(','))
                if (int.TryParse(s, out int c)) explored.Add(c);
        }
        void Save()
        {
            // With nothing new there is no PlayerPrefs write.
            if (unsaved == 0) return;
            unsaved = 0;
            PlayerPrefs.SetString(OceanSave.Key("explored"), string.Join(",", explored)); PlayerPrefs.Save();
        }
        public void RefreshMarkers()
        {
            if (!fullText) return;
            var lines = new List<string>();
            // Distances are measured from ctx.PlayerPos at refresh time, so the list only updates
            // on marker changes or when the chart is toggled.
            foreach (var m in markers.Values) lines.Add("• " + m.Label + "  " + OceanText.Get("hud.distance", Mathf.RoundToInt(Vector3.Distance(ctx.PlayerPos, m.Position))));
            fullText.text = OceanText.Get("map.explored", Mathf.RoundToInt(ExploredShare * 100)) + (lines.Count > 0 ? "\n" + string.Join("\n", lines) : "");
        }
        public void TickWhale()
        {
            if (ctx.Whale == null) return;
            // The whale marker is created once; later calls only move it and do not refresh the
            // text list.
            if (!markers.TryGetValue("whale", out var m)) markers["whale"] = m = new OceanMapMarker { Id = "whale", Label = OceanText.Get("story.barry"), Color = OceanTheme.Whale, Shape = "whale" };
            m.Position = ctx.Whale.Position;
        }
        public void Tick(float realDt)
        {
            // Rebuilt every tick while visible; 45 of 900 cells shows as 5%.
            if (Visible) miniText.text = (ctx.ZoneTitle ?? "") + " · " + OceanText.Get("map.explored", Mathf.RoundToInt(ExploredShare * 100));
        }
    }

    // The story journal: the chart of the held pieces, the chapters and the latest entries.
    public sealed class OceanJournal
    {
        public sealed class Row { public string State, Em, Title, Place; }
        public sealed class Model
        {
            /// <summary>
            /// Holds one flag per chart piece, passed to OceanChart for both the image and its
            /// labels.
            /// </summary>
            public bool[] Have = new bool[6];
            public string Sub;
            public List<Row> Rows = new List<Row>();
            public List<string> Log = new List<string>();
        }
        readonly OceanContext ctx;
        OceanShape panel;
        TextMeshProUGUI sub, rows, log;
        RawImage chart;
        public Action CloseRequested { get; set; }
        public bool Open => panel && panel.gameObject.activeSelf;
        public Model Last { get; private set; }
        public OceanJournal(OceanContext ctx) { this.ctx = ctx; }
        /// <summary>
        /// Called from Show on first use; the panel is inset 10% on the sides and 8% at the top and
        /// bottom.
        /// </summary>
        void Build()
        {
            panel = OceanWidgets.Panel(ctx.Hud.LayerFull(OceanHudLayer.Panels), "Journal panel", 18);
            var rt = panel.rectTransform; rt.anchorMin = new Vector2(0.1f, 0.08f); rt.anchorMax = new Vector2(0.9f, 0.92f); rt.offsetMin = rt.offsetMax = Vector2.zero;
            OceanWidgets.VStack(panel.gameObject, 8, OceanWidgets.Pad(22), TextAnchor.UpperLeft, true);
            OceanWidgets.Label(panel.transform, OceanText.Get("journal.title"), 24, OceanFont.SerifBold, OceanTheme.Gold);
            sub = OceanWidgets.Label(panel.transform, "", 14, OceanFont.Sans, OceanTheme.Muted);
            chart = OceanWidgets.Rect(panel.transform, "Chart").gameObject.AddComponent<RawImage>();
            OceanWidgets.Size(chart.gameObject, 260, 260, 260, 260);
            rows = OceanWidgets.Label(panel.transform, "", 15, OceanFont.Sans, null, TextAlignmentOptions.TopLeft, true);
            log = OceanWidgets.Label(panel.transform, "", 13, OceanFont.SerifItalic, OceanTheme.Muted, TextAlignmentOptions.TopLeft, true);
            // The close button does not hide the panel itself; it leaves that to whoever handles
            // CloseRequested.
            OceanWidgets.Button(panel.transform, OceanText.Get("journal.close"), OceanButtonStyle.Ghost, () => CloseRequested?.Invoke());
        }
        /// <summary>
        /// Re-renders the last model so content given to Render before the panel existed appears.
        /// </summary>
        public void Show() { if (!panel) Build(); panel.gameObject.SetActive(true); if (Last != null) Render(Last); }
        public void Hide() { if (panel) panel.gameObject.SetActive(false); }
        public void Render(Model m)
        {
            // The model is kept even when the panel is not built yet.
            Last = m;
            if (!panel) return;
            sub.text = m.Sub;
            var lines = new List<string>();
            foreach (var r in m.Rows) lines.Add((r.State == "cur" ? "▸ " : "  ") + r.Em + "  " + r.Title + " — " + r.Place);
            rows.text = string.Join("\n", lines);
            log.text = string.Join("\n", m.Log);
            chart.texture = OceanChart.Compose(m.Have, chart.texture as Texture2D);
            // The previous labels are removed before the new ones are added, so renders do not
            // stack.
            foreach (Transform c in chart.transform) UnityEngine.Object.Destroy(c.gameObject);
            // Scales chart coordinates from OceanChart.Size units to the displayed width.
            float k = chart.rectTransform.sizeDelta.x / OceanChart.Size;
            foreach (var l in OceanChart.Labels(m.Have))
            {
                var t = OceanWidgets.Label(chart.transform, l.Text, l.Size * k, l.Bold ? OceanFont.SerifBold : l.Italic ? OceanFont.SerifItalic : OceanFont.Serif, l.Color, TextAlignmentOptions.Center);
                // A bold italic label uses the bold serif font with italic style added on top.
                if (l.Bold && l.Italic) t.fontStyle = FontStyles.Italic;
                t.rectTransform.anchorMin = t.rectTransform.anchorMax = OceanWidgets.TopLeft;
                // Labels are anchored at the top-left; y is negated because UI y grows upward, and
                // it is raised by 0.35 of the font size, so Y 100 with size 20 gives -93 before
                // scaling.
                t.rectTransform.anchoredPosition = new Vector2(l.X, l.Size * 0.35f - l.Y) * k;
            }
        }
    }

    // The film layer: letterbox bars with a skip button, the speaker's bubble, and the finale's sun,
    // title and credits.
    public sealed class OceanCinematic
    {
        readonly OceanContext ctx;
        OceanShape top, bottom, bubble, sun;
        RawImage icon;
        TextMeshProUGUI speaker, line, title, credits;
        float bubbleUntil;
        public Action Skip { get; set; }
        /// <summary>
        /// Builds right away, so ctx.Hud must exist when this is constructed.
        /// </summary>
        public OceanCinematic(OceanContext ctx) { this.ctx = ctx; Build(); }
        void Build()
        {
            var layer = ctx.Hud.LayerFull(OceanHudLayer.Overlay);
            // The glare starts fully transparent over the whole screen; SetSun drives its alpha.
            sun = OceanWidgets.Shape(layer, "Sun glare", new Color(1f, 0.9f, 0.7f, 0), 0);
            Stretchy(sun.rectTransform, 0, 1);
            // The two bars cover the top and bottom 12% of the screen.
            top = OceanWidgets.Shape(layer, "Letterbox top", Color.black, 0); Stretchy(top.rectTransform, 0.88f, 1);
            bottom = OceanWidgets.Shape(layer, "Letterbox bottom", Color.black, 0); Stretchy(bottom.rectTransform, 0, 0.12f);
            // The skip button is a child of the bottom bar, so it is only visible while the
            // letterbox is on.
            var skip = OceanWidgets.Button(bottom.transform, OceanText.Get("story.skip"), OceanButtonStyle.Ghost, () => Skip?.Invoke(), 13);
            OceanWidgets.Place(skip.GetComponent<RectTransform>(), OceanWidgets.MiddleRight, new Vector2(-24, 0));
            bubble = OceanWidgets.Panel(layer, "Speech bubble", 16);
            OceanWidgets.HStack(bubble.gameObject, 12, OceanWidgets.Pad(14), TextAnchor.MiddleLeft);
            icon = OceanWidgets.Rect(bubble.transform, "Portrait").gameObject.AddComponent<RawImage>();
            OceanWidgets.Size(icon.gameObject, 56, 56, 56, 56);
            var texts = OceanWidgets.Rect(bubble.transform, "Text");
            OceanWidgets.VStack(texts.gameObject, 2, null, TextAnchor.UpperLeft);
            speaker = OceanWidgets.Label(texts, "", 13, OceanFont.SansBold);
            line = OceanWidgets.Label(texts, "", 15, OceanFont.Sans, null, TextAlignmentOptions.TopLeft, true);
            OceanWidgets.Place(bubble.rectTransform, OceanWidgets.BottomCenter, new Vector2(0, 130));
            title = OceanWidgets.Label(layer, OceanText.Get("story.title"), 44, OceanFont.SerifBold, OceanTheme.Gold, TextAlignmentOptions.Center);
            OceanWidgets.Place(title.rectTransform, OceanWidgets.Center, new Vector2(0, 60));
            credits = OceanWidgets.Label(layer, OceanText.Get("story.credits"), 18, OceanFont.SerifItalic, OceanTheme.Ink, TextAlignmentOptions.Center, true);
            OceanWidgets.Place(credits.rectTransform, OceanWidgets.Center, Vector2.zero);
            // Everything starts hidden until a scene turns it on.
            ResetFinale(); Letterbox(false); HideBubble();
        }
        static void Stretchy(RectTransform rt, float y0, float y1) { rt.anchorMin = new Vector2(0, y0); rt.anchorMax = new Vector2(1, y1); rt.offsetMin = rt.offsetMax = Vector2.zero; }
        public bool BubbleOpen => bubble.gameObject.activeSelf;
        public void Say(string who, Color color, Texture2D portrait, string text, float seconds)
        {
            // Empty text is ignored and leaves any bubble already shown untouched.
            if (string.IsNullOrEmpty(text)) return;
            speaker.text = who; speaker.color = color; line.text = text; icon.texture = portrait;
            bubble.gameObject.SetActive(true);
            bubbleUntil = Time.unscaledTime + seconds;
        }
        public void HideBubble() => bubble.gameObject.SetActive(false);
        public void Letterbox(bool on) { top.gameObject.SetActive(on); bottom.gameObject.SetActive(on); }
        /// <summary>
        /// A glare of 0 or less deactivates the overlay rather than drawing it transparent.
        /// </summary>
        public void SetSun(float glare) { sun.color = new Color(1f, 0.9f, 0.7f, glare); sun.gameObject.SetActive(glare > 0); }
        public void ShowTitle(bool show, float scale) { title.gameObject.SetActive(show); title.rectTransform.localScale = Vector3.one * scale; }
        public void ShowCredits(bool show) => credits.gameObject.SetActive(show);
        public void ResetFinale() { SetSun(0); ShowTitle(false, 1); ShowCredits(false); }
        /// <summary>
        /// Must be called each frame for bubbles to close once their seconds have passed.
        /// </summary>
        public void Tick() { if (BubbleOpen && Time.unscaledTime >= bubbleUntil) HideBubble(); }
    }
}
