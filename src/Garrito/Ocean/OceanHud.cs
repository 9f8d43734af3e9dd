/*
 * Builds the whole HUD in code on a canvas from OceanTheme and keeps it in step with the game
 * stage, the screen shape and the player's state. Build creates every widget once under six
 * layers, each a full-screen rect with a "Safe" child that Relayout insets. It then subscribes to
 * the "stage" and "escape" bus events and the scaler's Changed event. ApplyStage decides which
 * parts may show, and Relayout sizes and places them from the scaler's viewport, insets and
 * narrow/short/coarse flags. TickPlay and Tick refresh gauges, quest log, compass, markers and
 * banners, caching the last shown numbers so text is rewritten only when it changes. Known and
 * opened treasure ids persist through PlayerPrefs and are written when leaving play.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Garrito.Ocean
{
    /// <summary>
    /// The entire HUD, built from code: dark translucent panels, soft shadows, the quest
    /// compass in bearing w.r.t. the camera, the target markers, the air column on the left and
    /// the touch buttons — all laid out through the same OceanUiScaler for every aspect ratio.
    /// </summary>
    public sealed class OceanHud
    {
        /// <summary>
        /// One on-screen target marker: a zero-size root moved in top-left, y-down pixels, holding
        /// a centred stack with the ring, the edge arrow with its shadow, and a distance label.
        /// </summary>
        private sealed class Marker
        {
            /// <summary>
            /// Root carries the position; Inner is the laid-out stack centred on it, so the ring
            /// sits on the target point.
            /// </summary>
            public RectTransform Root, Inner;
            public OceanShape Ring;
            public Image Edge, EdgeShadow;
            public TextMeshProUGUI Dist;
            /// <summary>
            /// Last distance written to Dist, in whole metres. It starts at -1 so the first real
            /// distance always writes.
            /// </summary>
            public int DistM = -1;
        }

        // ---------------------------------------------------------------- state
        private readonly OceanContext ctx;
        /// <summary>
        /// Indexed by (int)OceanHudLayer. Build creates one full-viewport rect per slot plus a
        /// "Safe" child, and Relayout insets only the safe ones. The array length therefore fixes
        /// how many layers exist.
        /// </summary>
        private readonly RectTransform[] full = new RectTransform[6], safe = new RectTransform[6];
        private OceanUiScaler scaler;
        /// <summary>
        /// stage is the last stage ApplyStage accepted. Tick compares it with ctx.Stage to catch
        /// changes that did not come through the bus. whereText keeps the place name even before
        /// the label exists.
        /// </summary>
        private string stage = "loading", whereText = "";
        /// <summary>
        /// compBottom is the y-down distance from the screen top to the compass bottom; PlaceMarker
        /// keeps rings below it. flashT is -1 when no quest flash runs, otherwise the seconds since
        /// it began.
        /// </summary>
        private float compBottom = 60f, flashT = -1f;

        private OceanShape titlePanel;
        private TextMeshProUGUI brand, where;
        private OceanButton back, space;

        private OceanShape questLog, questFlash;
        private TextMeshProUGUI questTitle, questStep;
        private OceanTextFit questFit;
        /// <summary>
        /// Step text last shown in the quest log. Null means the log was hidden, so the next step
        /// to appear does not fire a flash.
        /// </summary>
        private string lastQuestText;

        private OceanShape compass;
        private RectTransform dirQuest, dirPocket;
        private Image arrowQuest, arrowPocket;
        private TextMeshProUGUI dirQuestText, dirPocketText;
        private Marker markQuest, markPocket;

        private RectTransform airCol;
        private OceanShape airPill, airFill;
        private RectTransform[] bubbles;
        private OceanChip chipAir, chipDepth, chipCount, chipLevel;
        private OceanProgress levelBar;
        private readonly List<OceanButton> fishButtons = new List<OceanButton>();
        private readonly List<(TextMeshProUGUI, TextMeshProUGUI)> fishTexts = new List<(TextMeshProUGUI, TextMeshProUGUI)>();
        /// <summary>
        /// Last values written to each chip. All start at -1 so the first TickPlay always fills
        /// them.
        /// </summary>
        private int chipAirPct = -1, chipDepthM = -1, chipFound = -1, chipTotal = -1, chipRelics = -1, chipLevelN = -1;
        /// <summary>
        /// Last distances written to the compass labels. They start at -1 for the same first-write
        /// reason.
        /// </summary>
        private int dirQuestM = -1, dirPocketM = -1;

        private OceanShape hint;
        private TextMeshProUGUI hintText;
        private OceanTextFit hintFit;

        private OceanShape card;
        private TextMeshProUGUI cardTitle, cardBody;
        private RectTransform cardRow;

        private OceanShape prompt;
        private TextMeshProUGUI promptLabel;
        private OceanTextFit promptFit;
        /// <summary>
        /// Remembers whether a prompt was requested, so ApplyStage can restore it when play
        /// resumes.
        /// </summary>
        private bool promptWanted;
        /// <summary>
        /// Whether the prompt currently wears the gold atoll border. UpdatePrompt restyles only
        /// when this flips, and TickPlay pulses the halo while it is true.
        /// </summary>
        private bool promptAtoll;

        private RectTransform picker;
        private OceanShape pickerPanel;
        private UnityEngine.UI.GridLayoutGroup pickerGrid;
        /// <summary>
        /// Requested picker visibility. ApplyStage applies it in every stage except play and orbit.
        /// </summary>
        private bool pickerWanted;

        private OceanShape orbitLabel;
        private TextMeshProUGUI orbitLabelText;
        /// <summary>
        /// Requested orbit-label visibility. It only shows in the orbit stage, and UpdateOrbitLabel
        /// also hides it when the marker leaves the view.
        /// </summary>
        private bool orbitLabelWanted;

        private RectTransform touchPad;
        private OceanShape danger;
        private TextMeshProUGUI dangerText;
        private OceanShape journal, journalKbd, journalDot;
        private TextMeshProUGUI journalLabel;

        /// <summary>
        /// Ids of every non-raid treasure seen so far, loaded from and saved to PlayerPrefs.
        /// </summary>
        private readonly HashSet<string> known = new HashSet<string>();
        /// <summary>
        /// Subset of treasure ids seen as opened. Counts shown from it are clamped to known.Count.
        /// </summary>
        private readonly HashSet<string> opened = new HashSet<string>();
        /// <summary>
        /// Countdowns in unscaled seconds: layoutT triggers a compass relayout every 0.25 s, knownT
        /// a treasure scan every 0.5 s. Zero forces the work on the next tick.
        /// </summary>
        private float layoutT, knownT;
        /// <summary>
        /// Set when TrackTreasures adds a new id; SaveKnown writes only while it is true.
        /// </summary>
        private bool knownDirty;

        /// <summary>
        /// Only registers itself on the context. Nothing exists until Build runs, and most members
        /// guard on the scaler or the widgets for that reason.
        /// </summary>
        public OceanHud(OceanContext context)
        {
            ctx = context;
            ctx.Hud = this;
        }

        public OceanUiScaler Scaler => scaler;
        public Canvas Canvas { get; private set; }
        public Transform Ui => ctx.Ui;
        /// <summary>
        /// Returns the safe-area child of a layer, which Relayout insets by the device insets.
        /// </summary>
        public RectTransform Layer(OceanHudLayer layer) => safe[(int)layer];
        /// <summary>Full-viewport layer without safe-area insets — for overlays spanning the screen.</summary>
        public RectTransform LayerFull(OceanHudLayer layer) => full[(int)layer];
        public OceanHudSettings Settings { get; private set; }
        /// <summary>
        /// Toggles the whole canvas object. The getter reads false before Build because Canvas is
        /// still null.
        /// </summary>
        public bool Visible
        {
            get => Canvas && Canvas.gameObject.activeSelf;
            set { if (Canvas) Canvas.gameObject.SetActive(value); }
        }

        /// <summary>
        /// Shorthand for localised text by key, with format arguments.
        /// </summary>
        static string T(string key, params object[] args) => OceanText.Get(key, args);

        // ---------------------------------------------------------------- build

        public void Build()
        {
            // Creates the canvas and the scaler whose Viewport, Insets and flags drive all of
            // Relayout.
            scaler = OceanTheme.CreateCanvas(ctx.World.transform, "Thalassa HUD", 10, ctx.Mobile);
            Canvas = scaler.Canvas;
            // Each layer gets a full rect named after its enum value and a "Safe" child. The safe
            // child is stretched and only gets its insets in Relayout.
            for (int i = 0; i < full.Length; i++)
            {
                full[i] = OceanWidgets.Stretch(scaler.Root, ((OceanHudLayer)i).ToString());
                safe[i] = OceanWidgets.Stretch(full[i], "Safe");
            }
            // From here on ctx.Ui points at the safe Panels layer.
            ctx.Ui = Layer(OceanHudLayer.Panels);
            var root = Layer(OceanHudLayer.Hud);

            BuildTitle(root);
            BuildQuestLog(root);
            BuildCompass(root);
            // Markers live on the full World layer, not a safe one, so their anchored positions
            // are measured from the true top-left of the screen.
            markQuest = BuildMarker(LayerFull(OceanHudLayer.World), OceanTheme.Gold);
            markPocket = BuildMarker(LayerFull(OceanHudLayer.World), OceanTheme.Accent);
            BuildAirColumn(root);
            BuildJournalButton(root);
            BuildDanger(root);
            BuildHint(root);
            BuildCard(root);
            BuildPrompt(root);
            BuildTouch(root);
            BuildOrbitLabel(LayerFull(OceanHudLayer.Toasts));
            ctx.Map.Build(this);
            ctx.Toasts.Build(Layer(OceanHudLayer.Toasts));
            BuildPicker(LayerFull(OceanHudLayer.Panels));
            Settings = new OceanHudSettings(ctx, this);
            Settings.Build();

            // Saved treasures load before the first TickPlay, so the chip counts start from stored
            // progress rather than zero.
            LoadKnown();
            OceanBus.On("stage", s => ApplyStage(s as string));
            OceanBus.On<OceanEvents.EscapeInfo>("escape", OnEscape);
            // Any scaler change re-runs Relayout. The explicit calls below apply the current stage
            // and size once at startup.
            scaler.Changed += Relayout;
            ApplyStage(ctx.Stage);
            Relayout();
        }

        // ---------------------------------------------------------------- parts

        void BuildTitle(Transform parent)
        {
            // Title bar: brand, current place name, a back-to-orbit link and an exit link in one
            // horizontal row.
            titlePanel = OceanWidgets.Panel(parent, "Title", 14, null, true);
            OceanWidgets.HStack(titlePanel.gameObject, 4, OceanWidgets.Pad(14, 14, 8, 8), TextAnchor.MiddleLeft);
            brand = OceanWidgets.Label(titlePanel.transform, T("hud.brand"), 15, OceanFont.Sans, OceanTheme.Ink);
            where = OceanWidgets.Label(titlePanel.transform, "", 15, OceanFont.SansBold, OceanTheme.Accent);
            // The back link does nothing while already in orbit; ApplyStage also hides it there.
            back = LinkButton(titlePanel.transform, T("hud.back"), () => { if (ctx.Stage != "orbit") ctx.Stages.BackToOrbit(); });
            back.IconImage = OceanWidgets.Icon(back.transform, "back", 15);
            // Moving the icon to first sibling puts it left of the label in the horizontal stack.
            back.IconImage.transform.SetAsFirstSibling();
            back.Stack.spacing = 4;
            back.SetStyle(OceanButtonStyle.Link);
            space = LinkButton(titlePanel.transform, T("hud.exit"), () => ctx.World.Exit());
            OceanWidgets.Fit(titlePanel.gameObject);
        }

        /// <summary>
        /// Link-style button with tight padding. Relayout widens the padding and minimum size on
        /// coarse screens.
        /// </summary>
        OceanButton LinkButton(Transform parent, string text, Action act)
        {
            var b = OceanWidgets.Button(parent, text, OceanButtonStyle.Link, act, 15);
            b.Stack.padding = OceanWidgets.Pad(2, 0, 0, 0);
            b.Stack.spacing = 0;
            return b;
        }

        // The quest log: where to go and what to do there. The story objectives rule; a running
        // quest overrides with its own title and step, flashing when its step advances.
        void BuildQuestLog(Transform parent)
        {
            questLog = OceanWidgets.Panel(parent, "Quest log", 14, null, true);
            // Not a raycast target, so taps pass through the log to whatever lies beneath.
            questLog.raycastTarget = false;
            OceanWidgets.HStack(questLog.gameObject, 8, OceanWidgets.Pad(10, 12, 7, 7), TextAnchor.UpperLeft);
            var diamond = OceanWidgets.Rect(questLog.transform, "Diamond");
            OceanWidgets.Size(diamond.gameObject, 9, 15, 9, 15);
            // The diamond icon is centred in its 9×15 slot and nudged 1 px down.
            OceanWidgets.Place(OceanWidgets.Icon(diamond, "diamond", 9, OceanTheme.Gold).rectTransform, OceanWidgets.Center, new Vector2(0, -1));
            var texts = OceanWidgets.Rect(questLog.transform, "Text");
            OceanWidgets.VStack(texts.gameObject, 1, null, TextAnchor.UpperLeft, true);
            questTitle = OceanWidgets.Caption(texts, "", 11, 0.06f);
            questTitle.font = OceanTheme.Font(OceanFont.Sans);
            questStep = OceanWidgets.Label(texts, "", 13, OceanFont.Sans, OceanTheme.Ink, TextAlignmentOptions.TopLeft, true);
            OceanWidgets.LineHeight(questStep, 1.3f);
            // Initial width cap only; Relayout recomputes MaxWidth from the viewport on every
            // layout pass.
            questFit = OceanWidgets.MaxWidth(questStep, 318, 0);
            OceanWidgets.Fit(questLog.gameObject);
            // The flash ring ignores layout and is anchored to the panel's corners, so TickQuest
            // can grow it outward past the edges with negative offsets.
            questFlash = OceanWidgets.Shape(questLog.transform, "Flash", Color.clear, 14);
            OceanWidgets.Size(questFlash.gameObject, -1, -1, -1, -1).ignoreLayout = true;
            questFlash.rectTransform.anchorMin = Vector2.zero;
            questFlash.rectTransform.anchorMax = Vector2.one;
            questFlash.gameObject.SetActive(false);
        }

        void BuildCompass(Transform parent)
        {
            // Compass bar with one direction entry for the quest target and one for the nearest
            // air pocket. TickCompass shows whichever exists.
            compass = OceanWidgets.Panel(parent, "Compass", 10, null, true);
            compass.raycastTarget = false;
            OceanWidgets.HStack(compass.gameObject, 10, OceanWidgets.Pad(12, 12, 5, 5), TextAnchor.MiddleCenter);
            (dirQuest, arrowQuest, dirQuestText) = Direction(compass.transform, OceanTheme.Gold);
            (dirPocket, arrowPocket, dirPocketText) = Direction(compass.transform, OceanTheme.Accent);
            OceanWidgets.Fit(compass.gameObject);
        }

        (RectTransform, Image, TextMeshProUGUI) Direction(Transform parent, Color c)
        {
            // Builds an arrow icon in a fixed 20×20 slot plus a distance label in the given
            // colour. It returns all three so callers can toggle, rotate and relabel them.
            var rt = OceanWidgets.Rect(parent, "Direction");
            OceanWidgets.HStack(rt.gameObject, 5, null, TextAnchor.MiddleLeft);
            var arrowRt = OceanWidgets.Rect(rt, "Arrow");
            OceanWidgets.Size(arrowRt.gameObject, 20, 20, 20, 20);
            var arrow = OceanWidgets.Icon(arrowRt, "arrow", 20, c);
            OceanWidgets.Place(arrow.rectTransform, OceanWidgets.Center, Vector2.zero);
            var dist = OceanWidgets.Label(rt, "", 13, OceanFont.SansSemibold, c, TextAlignmentOptions.MidlineLeft);
            OceanWidgets.LineHeight(dist, 1.2f);
            return (rt, arrow, dist);
        }

        Marker BuildMarker(Transform parent, Color c)
        {
            var m = new Marker();
            m.Root = OceanWidgets.Rect(parent, "Marker");
            // The root has zero size, so its anchored position is exactly the target point and
            // Inner centres on it.
            m.Root.sizeDelta = Vector2.zero;
            m.Inner = OceanWidgets.Rect(m.Root, "Inner");
            OceanWidgets.VStack(m.Inner.gameObject, 2, null, TextAnchor.UpperCenter);
            OceanWidgets.Place(m.Inner, OceanWidgets.Center, Vector2.zero);
            OceanWidgets.Fit(m.Inner.gameObject);

            var mark = OceanWidgets.Rect(m.Inner, "Mark");
            OceanWidgets.Size(mark.gameObject, 26, 16, 26, 16);
            // A radius far above the 16 px size gives a round outline; only the border and glow
            // are coloured.
            m.Ring = OceanWidgets.Shape(mark, "Ring", Color.clear, 999);
            m.Ring.SetBorder(c, 2f);
            m.Ring.SetShadow(OceanTheme.Alpha(c, 0.55f), 8f);
            OceanWidgets.Place(m.Ring.rectTransform, OceanWidgets.Center, Vector2.zero, new Vector2(16, 16));

            // The dark shadow arrow sits 1 px below the coloured one and turns with it in
            // PlaceMarker.
            m.EdgeShadow = OceanWidgets.Icon(mark, "arrow", 26, new Color(0, 0, 0, 0.45f));
            OceanWidgets.Place(m.EdgeShadow.rectTransform, OceanWidgets.Center, new Vector2(0, -1));
            m.Edge = OceanWidgets.Icon(mark, "arrow", 26, c);
            OceanWidgets.Place(m.Edge.rectTransform, OceanWidgets.Center, Vector2.zero);

            m.Dist = OceanWidgets.Label(m.Inner, "", 11, OceanFont.SansSemibold, c, TextAlignmentOptions.Center);
            OceanWidgets.LineHeight(m.Dist, 1.2f);
            OceanWidgets.Fx(m.Dist, OceanTextFx.Shadow, OceanFont.SansSemibold);
            // Hidden until TickCompass has a target for it.
            m.Root.gameObject.SetActive(false);
            return m;
        }

        // The left column of life gauges: a two-tone air tube with bubbles, then the quieter
        // chips. Shown only while diving.
        void BuildAirColumn(Transform parent)
        {
            airCol = OceanWidgets.Rect(parent, "Air column");
            OceanWidgets.VStack(airCol.gameObject, 8, null, TextAnchor.UpperCenter);
            OceanWidgets.Fit(airCol.gameObject);
            // Air tube: a fixed-size pill whose inner fill is scaled vertically by the air
            // fraction in TickPlay.
            airPill = OceanWidgets.Panel(airCol, "Air", 999, null, true);
            airPill.raycastTarget = false;
            OceanWidgets.Size(airPill.gameObject, 30, 160, 30, 160);
            airFill = OceanWidgets.Shape(airPill.transform, "Fill", OceanTheme.AirOk, 999);
            airFill.Gradient = true;
            var fill = airFill.rectTransform;
            // Pivot at the bottom, so scaling y by the air fraction shrinks the fill toward the
            // tube's floor, inset 3 px on every side.
            fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one; fill.pivot = new Vector2(0.5f, 0f);
            fill.offsetMin = new Vector2(3, 3); fill.offsetMax = new Vector2(-3, -3);
            bubbles = new RectTransform[3];
            // Three bubbles of 5, 4 and 3 px at x offsets 0, -4.5 and 4.5 from the centre.
            // AnimateBubbles moves only their y.
            float[] size = { 5, 4, 3 }, x = { 0, -4.5f, 4.5f };
            for (int i = 0; i < 3; i++)
            {
                var b = OceanWidgets.Shape(airPill.transform, "Bubble", new Color(1, 1, 1, 0.55f), 999);
                b.rectTransform.anchorMin = b.rectTransform.anchorMax = new Vector2(0.5f, 0);
                b.rectTransform.pivot = new Vector2(0.5f, 0);
                b.rectTransform.sizeDelta = new Vector2(size[i], size[i]);
                b.rectTransform.anchoredPosition = new Vector2(x[i], 4);
                bubbles[i] = b.rectTransform;
            }
            chipAir = OceanWidgets.Chip(airCol, T("hud.chip.air"), "100%", OceanTheme.AirOk, 44);
            chipDepth = OceanWidgets.Chip(airCol, T("hud.chip.depth"), "0 м", OceanTheme.Accent, 54);
            chipCount = OceanWidgets.Chip(airCol, T("hud.chip.treasures"), "0/0", OceanTheme.Ink);
            chipLevel = OceanWidgets.Chip(airCol, T("hud.chip.level"), "1", OceanTheme.Xp, 54);
            // The level chip alone takes clicks and forwards them to ctx.HudLevelClick, if one is
            // set.
            chipLevel.Shape.raycastTarget = true;
            chipLevel.gameObject.AddComponent<OceanClick>().Clicked += () => ctx.HudLevelClick?.Invoke();
            // A thin 4 px progress bar inside the level chip, fed from ctx.HudLevelProgress in
            // TickPlay.
            levelBar = OceanWidgets.Progress(chipLevel.transform, 4, null);
            OceanWidgets.Size(levelBar.gameObject, -1, 4, 40, 4);
            chipLevel.GetComponent<VerticalLayoutGroup>().padding = OceanWidgets.Pad(7, 7, 4, 6);
            // Hidden until ctx.HudLevel becomes positive.
            chipLevel.gameObject.SetActive(false);
        }

        void BuildJournalButton(Transform parent)
        {
            journal = OceanWidgets.Panel(parent, "Journal", 14, null, true);
            OceanWidgets.HStack(journal.gameObject, 7, OceanWidgets.Pad(9, 12, 7, 7), TextAnchor.MiddleLeft);
            OceanWidgets.Icon(journal.transform, "book", 20, OceanTheme.Gold);
            journalLabel = OceanWidgets.Label(journal.transform, T("hud.journal.label"), 13, OceanFont.SansSemibold, OceanTheme.Ink);
            OceanWidgets.LineHeight(journalLabel, 1f);
            journalKbd = OceanWidgets.Kbd(journal.transform, "J");
            journalDot = OceanWidgets.Dot(journal.transform, OceanTheme.Gold);
            journalDot.gameObject.SetActive(false);
            // The journal toggles only in the play stage and only when a story exists.
            journal.gameObject.AddComponent<OceanButton>().Bind(journal, null, OceanButtonStyle.Glass, () =>
            {
                if (ctx.Stage == "play" && ctx.Story != null) ctx.Story.ToggleJournal();
            });
            OceanWidgets.Fit(journal.gameObject);
        }

        void BuildDanger(Transform parent)
        {
            // Red fortress warning banner, hidden until TickPlay sees adv.FortressWarning.
            danger = OceanWidgets.Panel(parent, "Fortress banner", 14, OceanTheme.Rgba(70, 6, 10, 0.82f), false);
            danger.SetBorder(OceanTheme.Hex("#ff4b4b"), 1.5f);
            danger.raycastTarget = false;
            OceanWidgets.HStack(danger.gameObject, 10, OceanWidgets.Pad(12, 16, 9, 9), TextAnchor.MiddleLeft);
            var icon = OceanWidgets.Shape(danger.transform, "Icon", OceanTheme.Hex("#ff3b3b"), 999);
            OceanWidgets.Size(icon.gameObject, 24, 24, 24, 24);
            // The "!" label stretches over the round icon so it stays centred.
            var x = OceanWidgets.Label(icon.transform, "!", 16, OceanFont.SansBold, Color.white, TextAlignmentOptions.Center);
            x.rectTransform.anchorMin = Vector2.zero;
            x.rectTransform.anchorMax = Vector2.one;
            x.rectTransform.offsetMin = x.rectTransform.offsetMax = Vector2.zero;
            dangerText = OceanWidgets.Label(danger.transform, "", 15, OceanFont.SansBold, OceanTheme.Hex("#ffe4e4"));
            OceanWidgets.LineHeight(dangerText, 1.2f);
            OceanWidgets.Fit(danger.gameObject);
            danger.gameObject.SetActive(false);
        }

        void BuildHint(Transform parent)
        {
            hint = OceanWidgets.Panel(parent, "Hint", 14, null, true);
            hint.raycastTarget = false;
            OceanWidgets.HStack(hint.gameObject, 0, OceanWidgets.Pad(14, 14, 10, 10), TextAnchor.MiddleLeft);
            hintText = OceanWidgets.Label(hint.transform, T("hud.hint"), 13, OceanFont.Sans, OceanTheme.Muted, TextAlignmentOptions.TopLeft, true);
            // Initial cap only; Relayout sets it to the viewport width minus margins and padding.
            hintFit = OceanWidgets.MaxWidth(hintText, 1200, 0);
            OceanWidgets.Fit(hint.gameObject);
            hint.gameObject.SetActive(false);
        }

        void BuildCard(Transform parent)
        {
            card = OceanWidgets.Panel(parent, "Card", 14, null, true);
            // Card for messages: title, optional body, then a row of buttons that ShowCard
            // rebuilds each time.
            OceanWidgets.VStack(card.gameObject, 0, OceanWidgets.Pad(18), TextAnchor.UpperLeft, true);
            cardTitle = OceanWidgets.Label(card.transform, "", 22, OceanFont.SansBold, null, TextAlignmentOptions.TopLeft, true);
            OceanWidgets.LineHeight(cardTitle, 1.2f);
            OceanWidgets.Size(OceanWidgets.Rect(card.transform, "Gap").gameObject, -1, 6, -1, 6);
            cardBody = OceanWidgets.Label(card.transform, "", 15, OceanFont.Sans, OceanTheme.Muted, TextAlignmentOptions.TopLeft, true);
            OceanWidgets.Size(OceanWidgets.Rect(card.transform, "Gap").gameObject, -1, 14, -1, 14);
            cardRow = OceanWidgets.Rect(card.transform, "Row");
            OceanWidgets.HStack(cardRow.gameObject, 8, null, TextAnchor.MiddleLeft);
            OceanWidgets.Fit(card.gameObject, false);
            card.gameObject.SetActive(false);
        }

        void BuildPrompt(Transform parent)
        {
            prompt = OceanWidgets.Panel(parent, "Prompt", 14, null, true);
            OceanWidgets.HStack(prompt.gameObject, 0, OceanWidgets.Pad(18, 18, 10, 10), TextAnchor.MiddleCenter);
            promptLabel = OceanWidgets.Label(prompt.transform, "", 15, OceanFont.SansSemibold, OceanTheme.Ink, TextAlignmentOptions.Center);
            // A 2000 px cap acts as no cap. Relayout narrows it on narrow screens, where the label
            // also wraps.
            promptFit = OceanWidgets.MaxWidth(promptLabel, 2000, 0);
            // Tapping the prompt pill does the same as the open action: it calls
            // ctx.World.TryOpen.
            prompt.gameObject.AddComponent<OceanClick>().Clicked += () => ctx.World.TryOpen();
            OceanWidgets.Fit(prompt.gameObject);
            prompt.gameObject.SetActive(false);
        }

        void BuildTouch(Transform parent)
        {
            touchPad = OceanWidgets.Rect(parent, "Touch buttons");
            // Two 56 px up/down buttons for touch. They drive ctx.Input while held, and
            // Relayout/ApplyStage show them only in play on coarse screens.
            OceanWidgets.HStack(touchPad.gameObject, 8, null, TextAnchor.LowerRight);
            OceanWidgets.Fit(touchPad.gameObject);
            OceanButton up = OceanWidgets.IconButton(touchPad, "up", 56, null, OceanButtonStyle.Glass, 22);
            Hold(up, v => ctx.Input.HoldUp = v);
            OceanButton dn = OceanWidgets.IconButton(touchPad, "down", 56, null, OceanButtonStyle.Glass, 22);
            Hold(dn, v => ctx.Input.HoldDown = v);
            touchPad.gameObject.SetActive(false);
        }

        void BuildOrbitLabel(Transform parent)
        {
            orbitLabel = OceanWidgets.Panel(parent, "Orbit label", 12, OceanTheme.Rgba(6, 28, 44, 0.72f), false);
            orbitLabel.SetBorder(OceanTheme.Rgba(79, 233, 255, 0.45f));
            orbitLabel.SetShadow(OceanTheme.Rgba(79, 233, 255, 0.25f), 12f);
            orbitLabel.raycastTarget = false;
            OceanWidgets.HStack(orbitLabel.gameObject, 0, OceanWidgets.Pad(10, 10, 4, 4), TextAnchor.MiddleLeft);
            orbitLabelText = OceanWidgets.Label(orbitLabel.transform, "", 13, OceanFont.SansSemibold, OceanTheme.Hex("#dff8ff"));
            OceanWidgets.LineHeight(orbitLabelText, 1.3f);
            OceanWidgets.Fit(orbitLabel.gameObject);
            // Anchored at the top-left with a left-middle pivot, so UpdateOrbitLabel can place it
            // with x to the right and y as a negative distance from the top.
            orbitLabel.rectTransform.anchorMin = orbitLabel.rectTransform.anchorMax = new Vector2(0, 1);
            orbitLabel.rectTransform.pivot = new Vector2(0, 0.5f);
            orbitLabel.gameObject.SetActive(false);
        }

        // The fish picker: a dim veil with a centred glass panel. Visibility is driven by
        // ShowPicker; tapping a fish hands the choice to OceanStages.
        void BuildPicker(Transform parent)
        {
            // The veil covers the whole full Panels layer and catches raycasts, so nothing behind
            // it can be tapped while the picker is open.
            var veil = OceanWidgets.Shape(parent, "Fish picker", OceanTheme.Veil, 0);
            veil.raycastTarget = true;
            picker = veil.rectTransform;
            picker.anchorMin = Vector2.zero; picker.anchorMax = Vector2.one;
            picker.offsetMin = picker.offsetMax = Vector2.zero;
            pickerPanel = OceanWidgets.Panel(picker, "Panel", 14, null, true);
            OceanWidgets.VStack(pickerPanel.gameObject, 0, OceanWidgets.Pad(22), TextAnchor.UpperLeft, true);
            OceanWidgets.LineHeight(OceanWidgets.Label(pickerPanel.transform, T("picker.title"), 22, OceanFont.SansBold, null, TextAlignmentOptions.TopLeft, true), 1.2f);
            OceanWidgets.Size(OceanWidgets.Rect(pickerPanel.transform, "Gap").gameObject, -1, 4, -1, 4);
            OceanWidgets.Label(pickerPanel.transform, T("picker.subtitle"), 15, OceanFont.Sans, OceanTheme.Muted, TextAlignmentOptions.TopLeft, true);
            OceanWidgets.Size(OceanWidgets.Rect(pickerPanel.transform, "Gap").gameObject, -1, 16, -1, 16);
            var grid = OceanWidgets.Rect(pickerPanel.transform, "Fishes");
            pickerGrid = grid.gameObject.AddComponent<GridLayoutGroup>();
            pickerGrid.spacing = new Vector2(10, 10);
            // A fixed column count; Relayout sets the count and the cell size from the current
            // width.
            pickerGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            pickerGrid.startAxis = GridLayoutGroup.Axis.Horizontal;
            OceanFishInfo[] fish = OceanPlayer.FishTable;
            for (int i = 0; i < fish.Length; i++)
            {
                // A per-iteration copy for the click closure. Capturing the shared loop variable
                // would hand every button the final value of i.
                int idx = i;
                var b = OceanWidgets.Rect(grid, "Fish " + fish[i].Name);
                var s = b.gameObject.AddComponent<OceanShape>();
                s.Radius = 12;
                OceanWidgets.VStack(b.gameObject, 2, OceanWidgets.Pad(12), TextAnchor.UpperLeft, true);
                var tName = OceanWidgets.Label(b, fish[i].Name, 16, OceanFont.SansBold, null, TextAlignmentOptions.TopLeft, true);
                OceanWidgets.LineHeight(tName, 1.3f);
                var tNote = OceanWidgets.Label(b, fish[i].Note, 13, OceanFont.Sans, OceanTheme.Muted, TextAlignmentOptions.TopLeft, true);
                OceanWidgets.LineHeight(tNote, 1.35f);
                var bt = b.gameObject.AddComponent<OceanButton>();
                bt.Bind(s, null, OceanButtonStyle.Tile, () => ctx.Stages.Choose(idx));
                fishButtons.Add(bt);
                // Name and note labels are kept so Relayout can measure their wrapped heights at
                // the current cell width.
                fishTexts.Add((tName, tNote));
            }
            OceanWidgets.Fit(pickerPanel.gameObject, false);
            picker.gameObject.SetActive(false);
        }

        /// <summary>Hold-to-act for the mobile jet buttons: down while pressed.</summary>
        static void Hold(OceanButton b, Action<bool> set)
        {
            // Each event type gets one trigger entry. PointerExit releases as well, so sliding a
            // finger off a button does not leave the jet held.
            var trig = b.gameObject.AddComponent<EventTrigger>();
            void On(EventTriggerType type, bool v)
            {
                var e = new EventTrigger.Entry { eventID = type };
                e.callback.AddListener(_ => set(v));
                trig.triggers.Add(e);
            }
            On(EventTriggerType.PointerDown, true);
            On(EventTriggerType.PointerUp, false);
            On(EventTriggerType.PointerExit, false);
        }

        // ---------------------------------------------------------------- layout

        public void Relayout()
        {
            // Does nothing before Build. After Build, every size and position depends on the
            // current viewport, the insets and the narrow/short/coarse/compact flags.
            if (!scaler) return;
            Vector2 vp = scaler.Viewport;
            Vector4 inset = scaler.Insets;
            bool narrow = scaler.Narrow, shortV = scaler.Short, coarse = scaler.Coarse, compact = scaler.Compact;
            for (int i = 0; i < safe.Length; i++)
            {
                // Insets are read as x = left, y = top, z = right, w = bottom: offsetMin takes
                // (left, bottom) and offsetMax the negated (right, top).
                safe[i].offsetMin = new Vector2(inset.x, inset.w);
                safe[i].offsetMax = new Vector2(-inset.z, -inset.y);
            }

            // Header: narrow or short screens collapse to the brand line + icon-only actions.
            float fontPx = narrow || shortV ? 13 : 15;
            // Title row: 13 px text on narrow or short screens, 15 px otherwise.
            brand.fontSize = where.fontSize = fontPx;
            foreach (OceanButton b in new[] { back, space })
            {
                b.Label.fontSize = fontPx;
                b.Label.font = OceanTheme.Font(OceanFont.Sans);
            }
            // On narrow or short screens the back link loses its text and its icon grows from 15
            // to 20 px.
            back.Label.gameObject.SetActive(!(narrow || shortV));
            float backIcon = narrow || shortV ? 20 : 15;
            OceanWidgets.Size(back.IconImage.gameObject, backIcon, backIcon, backIcon, backIcon);
            var tle = OceanWidgets.Ensure<LayoutElement>(titlePanel.gameObject);
            // Coarse (touch) screens get 44 px minimum heights and widths on the title bar and its
            // links. Otherwise the value is -1, which leaves the layout free.
            tle.minHeight = coarse ? 44 : -1;
            titlePanel.GetComponent<HorizontalLayoutGroup>().padding = coarse ? OceanWidgets.Pad(12, 2, 0, 0) : OceanWidgets.Pad(14, 14, 8, 8);
            foreach (OceanButton b in new[] { back, space })
            {
                var el = OceanWidgets.Ensure<LayoutElement>(b.gameObject);
                el.minWidth = coarse ? 44 : -1;
                el.minHeight = coarse ? 44 : -1;
                b.Stack.padding = coarse ? OceanWidgets.Pad(8, 8, 0, 0) : OceanWidgets.Pad(2, 0, 0, 0);
            }
            OceanWidgets.Place(titlePanel.rectTransform, OceanWidgets.TopLeft, new Vector2(16, -16));

            // Quest log: on short screens it moves to the top-right corner, on narrow ones it
            // sits under the title. A bounded width lets it wrap onto several lines.
            float titleH = coarse ? 44 : 38;
            // Worked widths: short 800 px wide gives min(300, 288) = 288. Narrow 375 gives 343.
            // Wide 1280 gives min(360, 1248) = 360.
            float logW = shortV ? Mathf.Min(300, vp.x * 0.36f) : (narrow ? vp.x - 32 : Mathf.Min(360, vp.x - 32));
            // Subtracts 39 px, then floors at 80. So 360 leaves 321 for the step text and 288
            // leaves 249.
            questFit.MaxWidth = Mathf.Max(80, logW - 22 - 8 - 9); // minus icon, gap, pads
            if (shortV) OceanWidgets.Place(questLog.rectTransform, OceanWidgets.TopRight, new Vector2(-16, -16));
            else OceanWidgets.Place(questLog.rectTransform, OceanWidgets.TopLeft,
                new Vector2(16, narrow ? -(16 + titleH + 8) : -64));
            questFit.SetDirty();

            // Air column: long and narrow at the left edge. Short screens need the vertical room
            // elsewhere, so the tube shortens and the column tightens.
            float pillW = narrow ? 24 : 30;
            // Tube height is 24% of the viewport height, clamped to 110..200; short screens use
            // 64. Example: 720 px gives 172.8, 400 px gives 110, 1080 px gives 200.
            float pillH = shortV ? 64 : Mathf.Clamp(vp.y * 0.24f, 110, 200);
            OceanWidgets.Size(airPill.gameObject, pillW, pillH, pillW, pillH);
            airCol.GetComponent<VerticalLayoutGroup>().spacing = shortV ? 5 : 8;
            // Pivot at the left-middle, anchored at mid-height, or 56% up on narrow screens. Short
            // screens also drop the column 24 px.
            airCol.anchorMin = airCol.anchorMax = new Vector2(0, narrow ? 0.56f : 0.5f);
            airCol.pivot = new Vector2(0, 0.5f);
            airCol.anchoredPosition = new Vector2(narrow ? 10 : (shortV ? 12 : 16), shortV ? -24 : 0);
            compass.GetComponent<HorizontalLayoutGroup>().padding = narrow
                ? OceanWidgets.Pad(10, 10, 4, 4) : OceanWidgets.Pad(12, 12, 5, 5);
            // LayoutCompass reads the panels' current rects, which may still carry the previous
            // size until the layout is rebuilt further down.
            LayoutCompass();

            // Journal button: icon + label, with the J key chip on desktop and the unread dot.
            journalKbd.gameObject.SetActive(!coarse); // no keyboard on touch
            journalLabel.gameObject.SetActive(!narrow);
            var je = OceanWidgets.Ensure<LayoutElement>(journal.gameObject);
            je.minHeight = coarse ? 44 : -1;
            je.minWidth = coarse ? 44 : -1;
            journal.GetComponent<HorizontalLayoutGroup>().padding = narrow ? OceanWidgets.Pad(10, 10, 7, 7) : OceanWidgets.Pad(9, 12, 7, 7);
            journal.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
            OceanWidgets.Place(journal.rectTransform, OceanWidgets.TopRight, new Vector2(-16, narrow ? -16 : -64));

            // Fortress banner — just under the title row, smaller text on screens up to 480 px wide.
            dangerText.fontSize = vp.x <= 480 ? 13 : 15;
            OceanWidgets.Place(danger.rectTransform, OceanWidgets.TopCenter, new Vector2(0, vp.x <= 480 ? -58 : -64));

            // Hint row.
            hintFit.MaxWidth = vp.x - 32 - 28;
            OceanWidgets.Place(hint.rectTransform, OceanWidgets.BottomLeft, new Vector2(16, 16));

            // Card: bottom-left, at most 420 px wide.
            card.rectTransform.anchorMin = card.rectTransform.anchorMax = card.rectTransform.pivot = OceanWidgets.BottomLeft;
            card.rectTransform.anchoredPosition = new Vector2(16, 16);
            // Card width is min(420, vp.x - 32); its height is left to the layout.
            card.rectTransform.sizeDelta = new Vector2(Mathf.Min(420, vp.x - 32), card.rectTransform.sizeDelta.y);

            // Prompt: above the bottom. On a narrow screen it wraps inside a capped pill width.
            promptLabel.textWrappingMode = narrow ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            // On narrow screens the label wraps within the width minus margins and the prompt's 18
            // + 18 px padding.
            promptFit.MaxWidth = narrow ? vp.x - 32 - 36 : 2000;
            // Off narrow screens, both vertical insets are added back to vp.y, 22% of that is
            // taken, and the bottom inset is subtracted because the prompt's parent is already
            // inset. Example: vp.y 700, top 40, bottom 20 gives 760 * 0.22 - 20 = 147.2.
            OceanWidgets.Place(prompt.rectTransform, OceanWidgets.BottomCenter, new Vector2(0, narrow ? 150 : (vp.y + inset.y + inset.w) * 0.22f - inset.w));
            promptFit.SetDirty();

            // Touch pad: bottom-right.
            OceanWidgets.Place(touchPad, OceanWidgets.BottomRight, new Vector2(-16, 16));

            // Fish picker: a centred glass panel on the dim veil. As many columns as fit at
            // 160 px each; each cell's height is worked out from its own wrapped text and the
            // panel fits to what came out.
            float panelW = Mathf.Min(760, vp.x - 32), innerW = panelW - 44;
            // Columns are counted as if each carries one 10 px gap: 1280 px gives panel 760, inner
            // 716, floor(726 / 160) = 4 columns of (716 - 30) / 4 = 171.5 px. 375 px gives a
            // single column of 299 px.
            int cols = Mathf.Max(1, Mathf.FloorToInt((innerW + 10) / 160));
            float cellW = (innerW - (cols - 1) * 10) / cols;
            float cellH = 60f;
            // Every cell takes the tallest fish's needs: 24 px padding + name height + 2 px
            // spacing + note height, at least 60, rounded up, so the grid stays even.
            foreach ((var tName, var tNote) in fishTexts)
                cellH = Mathf.Max(cellH, 24 + tName.GetPreferredValues(tName.text, cellW - 24, 10000).y + 2 +
                                         tNote.GetPreferredValues(tNote.text, cellW - 24, 10000).y);
            cellH = Mathf.Ceil(cellH);
            pickerGrid.constraintCount = cols;
            pickerGrid.cellSize = new Vector2(cellW, cellH);
            // Grid height is rows × (cellH + 10) - 10. Example: 6 fish in 4 columns with cellH 80
            // gives 2 × 90 - 10 = 170.
            OceanWidgets.Size(pickerGrid.gameObject, innerW, Mathf.CeilToInt(fishButtons.Count / (float)cols) * (cellH + 10) - 10, -1, -1, -1);
            pickerPanel.rectTransform.anchorMin = pickerPanel.rectTransform.anchorMax = pickerPanel.rectTransform.pivot = OceanWidgets.Center;
            pickerPanel.rectTransform.sizeDelta = new Vector2(panelW, pickerPanel.rectTransform.sizeDelta.y);
            // The picker hangs on a full layer, so it is shifted by half the inset difference to
            // centre on the safe area instead.
            pickerPanel.rectTransform.anchoredPosition = new Vector2((inset.x - inset.z) / 2f, (inset.w - inset.y) / 2f);

            // Repeats ApplyStage's rules, because a resize can flip the coarse flag without any
            // stage change.
            touchPad.gameObject.SetActive(stage == "play" && coarse);
            hint.gameObject.SetActive(!coarse && (stage == "play" || stage == "atoll"));
            ctx.Map.Relayout();
            ctx.Toasts.Layout();
            Settings.Relayout();
            // Zero forces LayoutCompass on the next TickCompass as well.
            layoutT = 0;
            if (stage == "play" && ctx.PlayerTransform)
            {
                // Rebuild the layout now so the markers and compass read the new sizes.
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(scaler.Root);
                TickPlay();
            }
        }

        /// <summary>
        /// The compass sits just under whichever title-row panel is actually on screen right now
        /// (read the real rect, never a constant), and the markers keep below its bottom edge.
        /// Called on resize and periodically while playing.
        /// </summary>
        void LayoutCompass()
        {
            // Places the compass below any title-row panel that overlaps its horizontal band, then
            // records compBottom for the marker margins.
            if (!compass) return;
            Vector2 vp = scaler.Viewport;
            // Before its first layout the compass may report zero width, so at least 100 px is
            // assumed. The band is widened by 8 px on each side.
            float compW = Mathf.Max(compass.rectTransform.rect.width, 100f);
            float compX0 = (vp.x - compW) / 2f - 8f, compX1 = (vp.x + compW) / 2f + 8f;
            float compTop = 16f;
            foreach (OceanShape panel in new[] { titlePanel, questLog })
            {
                if (!panel || !panel.gameObject.activeInHierarchy) continue;
                Rect r = ScreenRect(panel.rectTransform);
                // A panel is skipped if it has no width, starts 200 px or more down, or lies
                // wholly left or right of the band. Example: a title ending at x 300 never pushes
                // a compass centred on 1280 px, whose band begins near 582.
                if (r.width <= 0 || r.yMin >= 200 || r.xMax <= compX0 || r.xMin >= compX1) continue;
                compTop = Mathf.Max(compTop, r.yMax + 8);
            }
            OceanWidgets.Place(compass.rectTransform, OceanWidgets.TopCenter, new Vector2(0, -compTop));
            // compBottom adds the top inset and at least 30 px of compass height to the top
            // offset.
            compBottom = compTop + scaler.Insets.y + Mathf.Max(compass.rectTransform.rect.height, 30f);
        }

        /// <summary>
        /// Returns a rect in the root's local space with its origin at the top-left and y growing
        /// downward, built from the bottom-left and top-right world corners.
        /// </summary>
        Rect ScreenRect(RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners); // 0 = bottom-left, 2 = top-right
            RectTransform rootRt = scaler.Root;
            var a = rootRt.InverseTransformPoint(corners[0]);
            var c = rootRt.InverseTransformPoint(corners[2]);
            Vector2 size = rootRt.rect.size;
            // Adding size × pivot moves the origin from the root's pivot to its left and bottom;
            // the y values are then flipped against the top edge.
            float x0 = a.x + size.x * rootRt.pivot.x, x1 = c.x + size.x * rootRt.pivot.x;
            float top = size.y * (1f - rootRt.pivot.y) - c.y, bottom = size.y * (1f - rootRt.pivot.y) - a.y;
            return Rect.MinMaxRect(x0, top, x1, bottom); // y-down, matching compBottom / markers
        }

        void ApplyStage(string s)
        {
            // Null or empty stages are ignored and keep the previous stage.
            if (string.IsNullOrEmpty(s)) return;
            stage = s;
            // Journal, story and photo take over the screen and hide the title bar; loading hides
            // it too.
            bool play = s == "play", orbit = s == "orbit", takeover = s == "journal" || s == "story" || s == "photo";
            titlePanel.gameObject.SetActive(!takeover && s != "loading");
            back.gameObject.SetActive(!orbit);
            space.gameObject.SetActive(orbit);
            // Outside play the quest log, compass and markers are hidden here. Only TickQuest and
            // TickCompass show them again.
            if (!play)
            {
                questLog.gameObject.SetActive(false);
                compass.gameObject.SetActive(false);
                markQuest.Root.gameObject.SetActive(false);
                markPocket.Root.gameObject.SetActive(false);
            }
            airCol.gameObject.SetActive(play);
            journal.gameObject.SetActive(play);
            touchPad.gameObject.SetActive(play && scaler.Coarse);
            hint.gameObject.SetActive(!scaler.Coarse && (play || s == "atoll"));
            if (!play) { danger.gameObject.SetActive(false); prompt.gameObject.SetActive(false); }
            else prompt.gameObject.SetActive(promptWanted);
            // The picker shows only if requested and the stage is neither play nor orbit.
            picker.gameObject.SetActive(pickerWanted && s != "play" && s != "orbit");
            orbitLabel.gameObject.SetActive(orbitLabelWanted && orbit);
            // Entering play or orbit cancels any running quest flash.
            if (s == "play" || s == "orbit") flashT = -1f;
            ctx.Map.ApplyStage(s);
            Settings.ApplyStage(s);
            // Released on leaving play, so a held jet button cannot keep driving the player.
            if (!play) ctx.Input.HoldUp = ctx.Input.HoldDown = false;
            if (!play) SaveKnown(); // writes only when something is new
        }

        public void SetTitle(string place)
        {
            // Null becomes empty. The label is only written when built and different.
            whereText = place ?? "";
            if (where && where.text != whereText) where.text = whereText;
        }

        public void ShowOrbitLabel(bool on)
        {
            orbitLabelWanted = on;
            // Visible only in the orbit stage. UpdateOrbitLabel can still hide it while the marker
            // is off screen.
            if (orbitLabel) orbitLabel.gameObject.SetActive(on && ctx.Stage == "orbit");
        }

        public void ShowPicker(bool on)
        {
            pickerWanted = on;
            if (picker)
            {
                picker.gameObject.SetActive(on);
                // Relayout runs on each show, so the cell sizes match the current resolution.
                if (on) Relayout(); // keep the panel sizing in step with the current resolution
            }
        }

        public void ShowPrompt(bool on)
        {
            promptWanted = on;
            // Shown only while playing; otherwise the request is just stored for ApplyStage.
            if (prompt) prompt.gameObject.SetActive(on && ctx.Stage == "play");
        }

        public bool PickerVisible => picker && picker.gameObject.activeSelf;

        // ---------------------------------------------------------------- per-frame

        /// <summary>Play-stage visibility without re-running the whole stage swap.</summary>
        public void ShowPlayHud(bool on) => ApplyStage(ctx.Stage);

        public void SyncAirGauge()
        {
        }

        public void SyncExitButton()
        {
        }

        /// <summary>The golden "N/M · ✦R" score chip (kept as a method for the old call sites).</summary>
        public void SetScore(int found)
        {
            // Zeroing the countdown makes the next TickPlay rescan treasures and rebuild the count
            // chip.
            knownT = 0; // refresh the counts next tick
        }

        /// <summary>
        /// Null-conditional, so it does nothing before Build has created Settings.
        /// </summary>
        public void SetQualityLabel(string level) => Settings?.Sync(); // the ⚙ drawer shows the level

        // ---------------------------------------------------------------- cards

        public void ShowCard(string head, string body = null, params (string label, Action act)[] buttons)
        {
            // The first button is Primary and the rest Secondary. A null array gives a card with
            // no buttons.
            var list = new OceanCardButton[buttons != null ? buttons.Length : 0];
            for (int i = 0; i < list.Length; i++)
                list[i] = new OceanCardButton(buttons[i].label, buttons[i].act,
                    i == 0 ? OceanButtonStyle.Primary : OceanButtonStyle.Secondary);
            ShowCard(head, body, list);
        }

        public void ShowCard(string head, string body, OceanCardButton[] buttons)
        {
            // A null head hides the card and stops there. An empty or null body hides the body
            // label.
            card.gameObject.SetActive(head != null);
            if (head == null) return;
            cardTitle.text = head;
            cardBody.text = body ?? "";
            cardBody.gameObject.SetActive(!string.IsNullOrEmpty(body));
            // Old row buttons are destroyed and fresh ones built on each call, so button lists
            // never accumulate.
            foreach (Transform child in cardRow) UnityEngine.Object.Destroy(child.gameObject);
            cardRow.gameObject.SetActive(buttons != null && buttons.Length > 0);
            if (buttons != null)
            {
                foreach (OceanCardButton spec in buttons)
                {
                    // A local copy of the action for the click closure. A null action makes that
                    // button do nothing.
                    Action act = spec.Act;
                    OceanWidgets.Button(cardRow, spec.Label, spec.Style, () => act?.Invoke());
                }
            }
            // Marks the card for a layout rebuild, so it resizes to the new text and buttons.
            LayoutRebuilder.MarkLayoutForRebuild(card.rectTransform);
        }

        public bool CardVisible => card && card.gameObject.activeSelf;
        /// <summary>The card's headline ("УРОВЕНЬ 12") while it is open, else null.</summary>
        public string CardTitle => card && card.gameObject.activeSelf ? cardTitle.text : null;

        // ---------------------------------------------------------------- per-frame

        public void UpdateOrbitLabel()
        {
            // Shows the orbit marker's label next to its projected point. It needs the orbit view
            // visible and the label requested.
            OceanOrbit o = ctx.Orbit;
            if (!orbitLabel || !o.Visible || !orbitLabelWanted) return;
            Vector3 v = ctx.Camera.WorldToViewportPoint(o.MarkerWorldPosition);
            // In front of the camera (z > 0) and within 5% outside the viewport on each axis. The
            // slack keeps the label from flickering at the edges.
            bool on = v.z > 0 && v.x > -0.05f && v.x < 1.05f && v.y > -0.05f && v.y < 1.05f;
            orbitLabel.gameObject.SetActive(on);
            if (!on) return;
            if (orbitLabelText.text != o.SelectedLabel) orbitLabelText.text = o.SelectedLabel;
            Vector2 vp = scaler.Viewport;
            // Converted to y-down pixels, 14 px right of the point. Example: viewport (0.5, 0.75)
            // on 1280×720 gives (654, -180).
            orbitLabel.rectTransform.anchoredPosition = new Vector2(v.x * vp.x + 14, -(1f - v.y) * vp.y);
        }

        /// <summary>
        /// Picks one prompt text for the player's position; later checks override earlier ones:
        /// atoll beats pickup, pickup beats story, story beats treasure. It expects
        /// ctx.PlayerTransform to be set.
        /// </summary>
        public void UpdatePrompt()
        {
            Vector3 p = ctx.PlayerTransform.position;
            bool m = ctx.Mobile;
            OceanTreasures tres = ctx.Treasures;
            tres.UpdateNear(p);
            OceanTreasures.Treasure near = tres.Near;
            string text = null;
            bool atoll = false;
            if (near != null)
                text = T(m ? "prompt.open.mobile" : "prompt.open.desktop",
                         OceanTreasures.Label(near.kind).Split(':')[0]);
            string pickup = ctx.Adventure.Nearby(p);
            string storyN = ctx.Story.Nearby(p);
            if (storyN != null) text = T("prompt.story", storyN);
            if (pickup != null) text = T(m ? "prompt.pickup.mobile" : "prompt.pickup.desktop", pickup);
            if (ctx.Atoll.Near(p)) { text = T(m ? "atoll.prompt.touch" : "atoll.prompt.desktop", ctx.Atoll.NearTitle); atoll = true; }
            // No candidate hides the pill and leaves the label text as it was.
            promptWanted = text != null;
            if (!promptWanted)
            {
                if (prompt.gameObject.activeSelf) prompt.gameObject.SetActive(false);
                return;
            }
            // The gold key markup goes in before comparing, so an unchanged prompt causes no
            // rewrite or refit.
            string key = KeyGold(text);
            if (promptLabel.text != key)
            {
                promptLabel.text = key;
                promptFit.SetDirty();
            }
            if (!prompt.gameObject.activeSelf) prompt.gameObject.SetActive(true);
            // Border and shadow change only when atoll mode flips. Leaving atoll clears the halo,
            // since TickPlay only animates it while promptAtoll is true.
            if (atoll != promptAtoll)
            {
                promptAtoll = atoll;
                prompt.SetBorder(atoll ? OceanTheme.Gold : OceanTheme.Line);
                if (!atoll) prompt.SetShadow(Color.clear, 0, 0, default);
            }
        }

        /// <summary>Semantic control key hints receive Gold before the pill width is measured.</summary>
        static string KeyGold(string text)
        {
            // A short key name of 1 to 6 characters before " — " is wrapped in a gold colour tag.
            // Example: "E — open" has dash = 1 and becomes gold "E" plus " — open". Other text is
            // returned unchanged.
            int dash = text.IndexOf(" — ", StringComparison.Ordinal);
            if (dash > 0 && dash <= 6)
                return "<color=" + OceanTheme.Html(OceanTheme.Gold) + ">" + text.Substring(0, dash) + "</color>" + text.Substring(dash);
            return text;
        }

        /// <summary>
        /// Refreshes every play-stage gauge for the player's current state. It returns at once if
        /// there is no player transform.
        /// </summary>
        public void TickPlay()
        {
            OceanAdventure adv = ctx.Adventure;
            Transform pl = ctx.PlayerTransform;
            if (!pl) return;

            // Air tube + bubbles.
            float frac = Mathf.Clamp01(adv.Air / Mathf.Max(1f, adv.MaxAir));
            Color airC = frac > 0.5f ? OceanTheme.AirOk : (frac > 0.25f ? OceanTheme.AirMid : OceanTheme.AirLow);
            airFill.color = airC;
            airFill.FillTop = OceanTheme.Mix(airC, Color.white, 0.45f);
            // Scaling the bottom-pivoted fill keeps its base fixed: 40% air shows a fill 40% as
            // tall as the tube.
            airFill.rectTransform.localScale = new Vector3(1, frac, 1);
            int pct = Mathf.RoundToInt(frac * 100);
            // The percentage chip is rewritten only when the rounded value changes.
            if (pct != chipAirPct) { chipAirPct = pct; chipAir.Set(pct + "%"); }
            chipAir.Value.color = airC;
            bool low = frac < 0.25f;
            // Below 25% air the border and glow pulse with a 0.9 s period: the value runs 0 → 1 →
            // 0 via a cosine.
            float pulse = low ? 0.5f - 0.5f * Mathf.Cos(Time.unscaledTime * Mathf.PI * 2f / 0.9f) : 0f;
            airPill.SetBorder(low ? Color.Lerp(OceanTheme.Line, airC, pulse) : OceanTheme.Line);
            airPill.SetShadow(low ? OceanTheme.Alpha(airC, pulse) : Color.clear, 14f, 3f);

            // Depth is surface height minus player y, rounded and never negative. Above zero it
            // gets a leading minus sign.
            int depth = Mathf.Max(0, Mathf.RoundToInt(OceanWorld.Surface - pl.position.y));
            if (depth != chipDepthM)
            {
                chipDepthM = depth;
                chipDepth.Set((depth > 0 ? "−" : "") + T("hud.distance", depth));
            }
            // Treasures are rescanned at most every half second.
            if ((knownT -= Time.unscaledDeltaTime) <= 0f)
            {
                knownT = 0.5f;
                TrackTreasures();
            }
            // The opened count is clamped to the known count. The chip shows gold opened/known,
            // then the relic count.
            int found = known.Count, opn = Mathf.Min(opened.Count, found), relics = ctx.Adventure.Collected;
            if (opn != chipFound || found != chipTotal || relics != chipRelics)
            {
                chipFound = opn; chipTotal = found; chipRelics = relics;
                chipCount.Set("<color=" + OceanTheme.Html(OceanTheme.Gold) + ">" + opn + "</color>/" + found
                              + " · <color=" + OceanTheme.Html(OceanTheme.Relic) + ">✦" + relics + "</color>");
            }
            // The level chip appears only while ctx.HudLevel is positive; its text changes only
            // when the level does.
            bool hasLevel = ctx.HudLevel > 0;
            if (chipLevel.gameObject.activeSelf != hasLevel) chipLevel.gameObject.SetActive(hasLevel);
            if (hasLevel)
            {
                if (ctx.HudLevel != chipLevelN) { chipLevelN = ctx.HudLevel; chipLevel.Set(ctx.HudLevel.ToString()); }
                levelBar.Value = ctx.HudLevelProgress;
            }

            // Quest log first, then compass and markers; the compass bar sits under the log.
            TickQuest();
            TickCompass(frac, pl.position);

            // Danger banner.
            bool warn = adv.FortressWarning;
            if (danger.gameObject.activeSelf != warn) danger.gameObject.SetActive(warn);
            if (warn)
            {
                // At player y of 34 or above the text uses the "fire" key. Lower, it depends on
                // whether the divers are alerted.
                dangerText.text = T(pl.position.y >= 34f ? "hud.danger.fire"
                                        : (ctx.Divers.Alert ? "hud.danger.chase" : "hud.danger.watch"));
                // One-second pulse that swells the red glow's alpha, size and spread.
                float p = 0.5f - 0.5f * Mathf.Cos(Time.unscaledTime * Mathf.PI * 2f);
                danger.SetShadow(OceanTheme.Rgba(255, 40, 40, Mathf.Lerp(0.45f, 0.7f, p)), Mathf.Lerp(18, 30, p), 4 * p);
            }

            // Journal unread dot.
            if (journalDot.gameObject.activeSelf != ctx.HudJournalUnread) journalDot.gameObject.SetActive(ctx.HudJournalUnread);

            // Atoll prompt gets a gold halo when in range.
            if (promptAtoll && prompt.gameObject.activeSelf)
            {
                // The atoll prompt's gold halo breathes with a 1.6 s period.
                float p = 0.5f - 0.5f * Mathf.Cos(Time.unscaledTime * Mathf.PI * 2f / 1.6f);
                prompt.SetShadow(OceanTheme.Rgba(255, 194, 74, Mathf.Lerp(0.25f, 0.45f, p)), Mathf.Lerp(18, 26, p));
            }
        }

        // The quest log: a running quest's title/step wins; otherwise the story's chapter
        // objective. A step that changes while shown fires a gold flash ring.
        void TickQuest()
        {
            // Fills the quest log. A running quest, or a positive bus count for "quest-update",
            // takes the quest branch; otherwise the story and atoll objectives are used.
            string title, step;
            if (ctx.QuestId != null || OceanBus.Count("quest-update") > 0)
            {
                // With no QuestId the title stays null, which hides the log below.
                title = ctx.QuestId != null ? ctx.QuestTitle ?? "" : null;
                step = ctx.QuestStepText ?? "";
                // A progress suffix is added only for multi-part steps. Example: progress 2 of 5
                // appends " (2/5)".
                if (ctx.QuestProgressMax > 1) step += " (" + ctx.QuestProgress + "/" + ctx.QuestProgressMax + ")";
            }
            else
            {
                OceanStory s = ctx.Story;
                OceanAtoll atoll = ctx.Atoll;
                OceanAdventure a = ctx.Adventure;
                title = "";
                // The story objective wins once past chapter 1 or after the compass is done.
                // Before that the atoll's active objective is used if set, else the adventure's
                // own.
                step = s.Chapter > 1 || a.CompassDone ? s.Objective
                     : !string.IsNullOrEmpty(atoll.ActiveObjective) ? atoll.ActiveObjective : a.Objective;
            }
            // Shown only with a non-null title and a non-empty step; hiding clears lastQuestText.
            bool wants = title != null && !string.IsNullOrEmpty(step);
            if (questLog.gameObject.activeSelf != wants) questLog.gameObject.SetActive(wants);
            if (!wants) { lastQuestText = null; return; }
            if (questTitle.text != title)
            {
                questTitle.text = title;
                questTitle.gameObject.SetActive(!string.IsNullOrEmpty(title));
            }
            if (questStep.text != step)
            {
                // A change while the log was already showing starts the flash; a first appearance
                // does not.
                if (lastQuestText != null) flashT = 0f; // it changed while displayed → fire the ring
                questStep.text = step;
                questFit.SetDirty();
                lastQuestText = step;
            }
            if (lastQuestText == null) lastQuestText = step;
            if (flashT >= 0f)
            {
                flashT += Time.unscaledDeltaTime;
                // Over 0.8 s the ring grows 12 px and fades from alpha 0.7 to 0. Example: at 0.4
                // s, p = 0.5, grow = 6, radius 20, alpha 0.35.
                float p = Mathf.Clamp01(flashT / 0.8f), grow = 12 * p;
                questFlash.gameObject.SetActive(p < 1);
                var fr = questFlash.rectTransform;
                fr.offsetMin = new Vector2(-grow, -grow);
                fr.offsetMax = new Vector2(grow, grow);
                questFlash.Radius = 14 + grow;
                // The border width never reaches zero, even at the flash's first frame.
                questFlash.SetBorder(OceanTheme.Rgba(255, 194, 74, 0.7f * (1f - p)), Mathf.Max(0.01f, grow));
                if (p >= 1) flashT = -1f;
            }
        }

        void TickCompass(float air, Vector3 playerPos)
        {
            // The compass is re-laid out every 0.25 s, because the title row's width can change
            // without a resize.
            if ((layoutT -= Time.unscaledDeltaTime) <= 0f)
            {
                layoutT = 0.25f;
                LayoutCompass(); // a title switch (rename / "↩ к орбите") changes its width
            }
            // The marker is hidden while something else claims the target.
            Vector3? quest = ctx.QuestTargetHidden ? (Vector3?)null : ctx.QuestTarget;
            Vector3? pocket = null;
            // Air pockets are offered only below 25% air, and only the nearest by squared
            // distance. A null list yields none.
            if (air < 0.25f && ctx.HudAirPockets != null)
            {
                var pockets = ctx.HudAirPockets();
                float best = float.MaxValue;
                if (pockets != null)
                    foreach (Vector3 w in pockets)
                    {
                        float d = (w - playerPos).sqrMagnitude;
                        if (d < best) { best = d; pocket = w; }
                    }
            }
            // The compass bar is visible if either target exists. Each entry and marker follows
            // its own target.
            bool any = quest.HasValue || pocket.HasValue;
            if (compass.gameObject.activeSelf != any) compass.gameObject.SetActive(any);
            dirQuest.gameObject.SetActive(quest.HasValue);
            dirPocket.gameObject.SetActive(pocket.HasValue);
            markQuest.Root.gameObject.SetActive(quest.HasValue);
            markPocket.Root.gameObject.SetActive(pocket.HasValue);
            if (quest.HasValue)
            {
                PlaceMarker(markQuest, quest.Value, playerPos);
                RotateArrow(arrowQuest.rectTransform, quest.Value);
                int m = Mathf.RoundToInt(Vector3.Distance(playerPos, quest.Value));
                // Labels are reformatted only when the rounded distance changes.
                if (m != dirQuestM) { dirQuestM = m; SetText(dirQuestText, T("hud.distance", m)); }
            }
            if (pocket.HasValue)
            {
                PlaceMarker(markPocket, pocket.Value, playerPos);
                RotateArrow(arrowPocket.rectTransform, pocket.Value);
                int m = Mathf.RoundToInt(Vector3.Distance(playerPos, pocket.Value));
                if (m != dirPocketM) { dirPocketM = m; SetText(dirPocketText, T("hud.compass.air", m)); }
            }
        }

        /// <summary>
        /// Assigns only when the text differs, avoiding needless text updates.
        /// </summary>
        static void SetText(TextMeshProUGUI t, string s)
        {
            if (t.text != s) t.text = s;
        }

        /// <summary>Bearing of a world point relative to where the camera looks — the arrow's taper points along it.</summary>
        float Bearing(Vector3 p)
        {
            // Converts to camera space: atan2(x, z) is 0° straight ahead and positive to the
            // right. Example: local (1, 0, 1) gives 45°.
            Vector3 v = ctx.Camera.transform.InverseTransformPoint(p);
            return Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
        }

        /// <summary>On screen the marker shows a ring; off screen or behind the camera it becomes an edge arrow. Phones get tighter margins.</summary>
        void PlaceMarker(Marker m, Vector3 p, Vector3 playerPos)
        {
            // Positions a marker in y-down screen pixels: a ring inside a safe box, otherwise an
            // arrow clamped to that box's edge.
            Camera c = ctx.Camera;
            Vector2 vp = scaler.Viewport;
            float w = vp.x, h = vp.y;
            Vector3 rel = c.transform.InverseTransformPoint(p);
            // Points behind the near plane are never shown as rings, whatever their projection.
            bool behind = rel.z < c.nearClipPlane; // the projected x flips when p is behind — handled below
            Vector3 vpt = c.WorldToViewportPoint(p);
            // Behind the camera the direction comes from the camera-relative position instead of
            // the projection; a point straight ahead with no direction gets an upward edge arrow.
            float nx = vpt.x * 2f - 1f, ny = vpt.y * 2f - 1f;
            float x = vpt.x * w, y = (1f - vpt.y) * h;

            // Widths up to 600 px use the phone margins.
            bool phone = w <= 600;
            float marginX = phone ? 64f : 84f, marginRight = w - (phone ? 22f : 28f);
            // The box top stays at least 10 px below the compass bottom, so rings never cover the
            // compass.
            float marginTop = Mathf.Max(phone ? 118f : 90f, compBottom + 10f);
            float marginBottom = h - (phone ? 130f : 120f);
            // Inside the margin box and in front means a ring; anything else gets the edge arrow
            // and its shadow.
            bool visible = !behind && x >= marginX && x <= marginRight && y >= marginTop && y <= marginBottom;
            m.Ring.gameObject.SetActive(visible);
            m.Edge.gameObject.SetActive(!visible);
            m.EdgeShadow.gameObject.SetActive(!visible);

            if (!visible)
            {
                // Direction in y-down terms; behind the camera it comes from the camera-space
                // position instead of the flipped projection. A zero vector is replaced by (0, 1)
                // so t stays finite.
                float ux = behind ? rel.x : nx, uy = behind ? -rel.y : -ny;
                if (Mathf.Abs(ux) < 1e-4f && Mathf.Abs(uy) < 1e-4f) uy = 1f;
                float cx = (marginX + marginRight) / 2f, cy = (marginTop + marginBottom) / 2f;
                float hx = (marginRight - marginX) / 2f, hy = (marginBottom - marginTop) / 2f;
                // t scales the direction until it first meets a side of the box. Example: half
                // sizes 400 × 250 and direction (1, 0.5) give t = min(400, 500) = 400, so the
                // arrow lands on the right side.
                float t = Mathf.Min(hx / Mathf.Max(Mathf.Abs(ux), 1e-6f), hy / Mathf.Max(Mathf.Abs(uy), 1e-6f));
                x = cx + ux * t;
                y = cy + uy * t;
                // The arrow and its shadow get the same z rotation, derived from the direction
                // angle plus 90°.
                float ang = Mathf.Atan2(uy, ux) * Mathf.Rad2Deg + 90;
                RectTransform shadowRt = m.EdgeShadow.rectTransform, edgeRt = m.Edge.rectTransform;
                var rot = new Vector3(0, 0, -ang);
                shadowRt.localEulerAngles = rot;
                edgeRt.localEulerAngles = rot;
            }
            RectTransform rt = m.Root;
            // A top-left anchor makes (x, -y) the marker's pixel position from the screen's
            // top-left.
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            m.Root.anchoredPosition = new Vector2(x, -y);

            // The marker label is rewritten only when the rounded distance changes.
            int dist = Mathf.RoundToInt(Vector3.Distance(playerPos, p));
            if (dist != m.DistM) { m.DistM = dist; SetText(m.Dist, T("hud.distance", dist)); }
        }

        void RotateArrow(RectTransform a, Vector3 target)
        {
            // Negated because a positive UI z rotation turns counterclockwise; a target to the
            // right then turns the arrow clockwise.
            a.localEulerAngles = new Vector3(0, 0, -Bearing(target));
        }

        // ---------------------------------------------------------------- known treasures

        void TrackTreasures()
        {
            // Records every treasure with an id whose id does not contain "raid". A new id marks
            // the set for saving, and opened chests join the opened set.
            foreach (OceanTreasures.Treasure t in ctx.Treasures.All)
            {
                if (t.id == null || t.id.Contains("raid")) continue; // raid chests are not counted
                if (known.Add(t.id)) knownDirty = true;
                if (t.opened) opened.Add(t.id);
            }
        }

        void LoadKnown()
        {
            // Reads a '|'-joined id list. Empty entries, such as the single one from an empty
            // string, are skipped.
            foreach (string id in PlayerPrefs.GetString(OceanSave.Key("treasuresKnown"), "").Split('|'))
            {
                if (string.IsNullOrEmpty(id)) continue;
                known.Add(id);
                // An id counts as opened if its per-chest "chest:" key holds 1.
                if (PlayerPrefs.GetInt(OceanSave.Key("chest:" + id), 0) == 1) opened.Add(id);
            }
        }

        void SaveKnown()
        {
            // Writes the full known set joined by '|' only when something new was added since the
            // last save.
            if (!knownDirty) return;
            knownDirty = false;
            PlayerPrefs.SetString(OceanSave.Key("treasuresKnown"), string.Join("|", known));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Counts come from the in-memory sets, which hold loaded ids plus those scanned since.
        /// </summary>
        public int TreasuresKnown => known.Count;
        public int TreasuresFound => Mathf.Min(opened.Count, known.Count);

        /// <summary>
        /// Returns before Build. It forwards the real-time delta to toasts, map and settings,
        /// reapplies the stage if ctx.Stage moved without a bus event, and animates bubbles during
        /// play.
        /// </summary>
        internal void Tick(float realDt)
        {
            if (!scaler) return;
            ctx.Toasts.Tick(realDt);
            ctx.Map.Tick(realDt);
            Settings.Tick(realDt);
            if (stage != ctx.Stage) ApplyStage(ctx.Stage);
            if (ctx.Stage == "play") AnimateBubbles();
        }

        /// <summary>
        /// Escape order: close the full map, then pop OceanEsc, then the journal or an open atoll.
        /// Each success marks the event handled and stops the chain.
        /// </summary>
        void OnEscape(OceanEvents.EscapeInfo e)
        {
            if (e == null || e.Handled) return;
            if (ctx.Map.FullMapVisible)
            {
                ctx.Map.ToggleFullMap();
                e.Handled = true;
                return;
            }
            if (OceanEsc.Pop())
            {
                e.Handled = true;
                return;
            }
            // With more than one escape listener, the journal and atoll cases are left to the
            // other handler.
            if (OceanBus.Listeners("escape") > 1) return; // another game-specific handler claims the Escape on its stage.
            if (e.Stage == "journal" && ctx.Story != null) { ctx.Story.CloseJournal(); e.Handled = true; return; }
            if (e.Stage == "atoll" && ctx.Atoll != null && ctx.Atoll.IsOpen) { ctx.Atoll.Close(); e.Handled = true; }
        }

        // Bubbles rising inside the air tube: three pills that loop bottom → top, fading in over
        // the first fifth and out over the rest.
        void AnimateBubbles()
        {
            // Each bubble loops every 2.6 s, staggered by 0, 0.9 and 1.8 s, rising from 4 px to
            // 95% of the tube height.
            float h = airPill.rectTransform.rect.height;
            float[] offs = { 0, 0.9f, 1.8f };
            for (int i = 0; i < 3; i++)
            {
                float t = ((Time.unscaledTime + offs[i]) % 2.6f) / 2.6f;
                var rt = bubbles[i];
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, Mathf.Lerp(4f, h * 0.95f, t));
                var g = rt.GetComponent<OceanShape>();
                // The envelope rises to 0.8 over the first fifth of the loop, then falls to 0.
                // Alpha is 0.55 × a / 0.8, so it peaks at 0.55. Example: t = 0.1 gives a = 0.4 and
                // alpha 0.275.
                float a = t < 0.2f ? t / 0.2f * 0.8f : 0.8f * (1f - (t - 0.2f) / 0.8f);
                g.color = new Color(1, 1, 1, 0.55f * a / 0.8f);
            }
        }
    }
}
