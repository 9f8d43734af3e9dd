/*
 * Keeps the story's progress and text side: fragments and chapters found, a capped journal log and
 * deferred timers, all stored in PlayerPrefs. Quest events drive it. OnQuest records and announces
 * chapters, OnReward starts chapter 1 after the compass reward, and most changes end in Sync,
 * which brings fragment, island, escort, table and map marker in line with quest state. It also
 * builds the view models for the journal and the atoll card and answers the NPC talk, sale and
 * song entry points. Work that must not run inside the current call goes through Later, whose
 * actions Frame runs when due.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Garrito.Ocean
{
    public sealed partial class OceanStory
    {
        /// <summary>
        /// Fragment numbers 1..5, kept ascending by Grant.
        /// </summary>
        readonly List<int> fragments = new List<int>();
        /// <summary>
        /// Chapter numbers 1..6 in the order they were announced.
        /// </summary>
        readonly List<int> chapters = new List<int>();
        /// <summary>
        /// Journal entries with the oldest first, capped at 40 by Journal.
        /// </summary>
        readonly List<string> journalLog = new List<string>();
        /// <summary>
        /// Fragment numbers whose hint has been said; not saved, so each hint plays at most once
        /// per session.
        /// </summary>
        readonly HashSet<int> hintShown = new HashSet<int>();
        /// <summary>
        /// Pairs of (due time in unscaled seconds, action), run and removed by Frame.
        /// </summary>
        readonly List<(float, Action)> timers = new List<(float, Action)>();
        /// <summary>
        /// jrFrom is the stage the journal was opened from; OnStage only auto-closes a journal
        /// opened from play.
        /// </summary>
        string prevStage = "play", jrFrom = "play";
        /// <summary>
        /// Starting at -99 lets the first gate and fog toasts fire at once.
        /// </summary>
        float gateT = -99, fogToastT = -99;

        void Load()
        {
            var n = PlayerPrefs.GetInt(OceanSave.Key("story:fragments"), 0);
            // Bit i-1 marks fragment i; a stored 21 (binary 10101) loads fragments 1, 3 and 5.
            for (int i = 1; i <= 5; i++) if ((n & (1 << (i - 1))) != 0) fragments.Add(i);
            var c = PlayerPrefs.GetInt(OceanSave.Key("story:chapters"), 0);
            for (int i = 1; i <= 6; i++) if ((c & (1 << (i - 1))) != 0) chapters.Add(i);
            var j = PlayerPrefs.GetString(OceanSave.Key("story:journal"), "");
            // Entries are joined with the Sep control character, so ordinary punctuation in the
            // text survives; an empty string means no entries.
            if (j != "") journalLog.AddRange(j.Split(Sep));
            finale = PlayerPrefs.GetInt(OceanSave.Key("story:finale"), 0) == 1;
            unread = PlayerPrefs.GetInt(OceanSave.Key("story:unread"), 0) == 1;
        }
        void Persist()
        {
            int f = 0, c = 0;
            // The inverse of Load: fragment or chapter n sets bit n-1.
            foreach (var n in fragments) f |= 1 << (n - 1);
            foreach (var n in chapters) c |= 1 << (n - 1);
            PlayerPrefs.SetInt(OceanSave.Key("story:fragments"), f);
            PlayerPrefs.SetInt(OceanSave.Key("story:chapters"), c);
            PlayerPrefs.SetString(OceanSave.Key("story:journal"), string.Join(Sep, journalLog));
            PlayerPrefs.SetInt(OceanSave.Key("story:finale"), finale ? 1 : 0);
            PlayerPrefs.SetInt(OceanSave.Key("story:unread"), unread ? 1 : 0);
            PlayerPrefs.Save();
        }
        void Badge() => ctx.HudJournalUnread = unread;

        void Journal(string text)
        {
            // Missing data keys default to "", and those are ignored so no blank entries appear.
            if (string.IsNullOrEmpty(text)) return;
            journalLog.Add(text);
            // At most 40 entries are kept; the 41st drops the oldest.
            if (journalLog.Count > 40) journalLog.RemoveAt(0);
            unread = true; Badge(); Persist();
            if (JournalOpen) RenderJournal();
        }

        OceanNode Def(int n)
        {
            // Linear search by "n"; an unknown number returns an empty node, which Grant and
            // FragmentPos test with IsNull.
            foreach (var f in D["fragments"].Items) if (f["n"].Int(0) == n) return f;
            return new OceanNode();
        }
        OceanNode Chap(int n)
        {
            foreach (var c in D["chapters"].Items) if (c["n"].Int(0) == n) return c;
            return new OceanNode();
        }
        /// <summary>
        /// Chapter 6's quest is "land-finale"; chapters 1..5 are "land-1" to "land-5".
        /// </summary>
        static string QID(int n) => n == 6 ? "land-finale" : "land-" + n;
        int ChapterNow()     // the chapter the player is presently on (1..6)
        {
            // 7 means past the last chapter; callers clamp with Min(cur, 6).
            if (finale) return 7;
            var q = ctx.Quests; if (q == null) return 1;
            // The first chapter whose quest is not turned in. It also returns 7 when all six are
            // turned in but the finale flag is unset.
            for (int i = 1; i <= 6; i++) if (q.State(QID(i)) != "turned-in") return i;
            return 7;
        }
        /// <summary>
        /// A delay of 0 is already due, so the action runs on the next Frame pass, or later in the
        /// same pass if added during it.
        /// </summary>
        void Later(float seconds, Action act) => timers.Add((Time.unscaledTime + seconds, act));

        void RegisterSteps()
        {
            OceanQuests.RegisterStep("fragment", new FragmentStep());
            OceanQuests.RegisterStep("landfall", new LandfallStep());
        }
        // Quest marker target: the fragment while the quest wants it; a hidden
        // fragment hides the marker when the player is close.
        Vector3? FragmentTarget(OceanQuests q, OceanQuests.Run run)
        {
            int n = run.StepDef["n"].Int(0);
            // A step for a fragment that is not the spawned one uses the quest system's default
            // marker.
            if (frag == null || frag.n != n) { ctx.QuestTargetHidden = false; return q.DefaultTarget(run); }
            var P = ctx.PlayerPos;
            // A hidden fragment hides the marker and returns null while the player is within hideR
            // (default 70 m) on the horizontal plane.
            if (frag.f["hidden"].Bool(false) && XZ(P, frag.basePos) < frag.f["hideR"].Num(70))
            {
                ctx.QuestTargetHidden = true;
                return null;
            }
            ctx.QuestTargetHidden = false;
            // Outside that radius a hidden fragment still gets only the default target, never its
            // exact position.
            return frag.f["hidden"].Bool(false) ? q.DefaultTarget(run) : (Vector3?)frag.root.position;
        }
        static float XZ(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x; var dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // Quest events are the chapter clock: a chapter's first step adds its
        // journal entry and announces the chapter; every update re-syncs.
        void OnQuest(OceanEvents.QuestUpdateInfo d)
        {
            if (d == null) return;
            // Quest id to chapter: "land-finale" gives 6, "land-3" gives 3, and anything else,
            // including non-numeric suffixes, gives 0.
            int n = d.Id == "land-finale" ? 6 : d.Id != null && d.Id.StartsWith("land-") && int.TryParse(d.Id.Substring(5), out int k) ? k : 0;
            // Only the first step of an active chapter quest counts, once per chapter; chapters is
            // saved, so a reload does not announce a chapter again.
            if (n > 0 && d.State == "active" && d.Step == 0 && !chapters.Contains(n))
            {
                chapters.Add(n);
                Journal(Chap(n)["journal"].Str(""));
                OceanBus.Emit("story-chapter", new OceanEvents.StoryInfo { N = n });
                if (n == 6) StartEscort();                         // the last chapter shows the way
            }
            Sync();
        }
        void OnReward(OceanEvents.QuestRewardInfo r)
        {
            // Only the compass quest's reward starts the story.
            if (r == null || r.Id != "compass") return;
            Later(1.4f, () =>
            {
                var q = ctx.Quests; if (q == null) return;
                // The delayed action does nothing unless land-1 is still available and no other
                // quest is active.
                if (q.State("land-1") != "available" || q.Active != null) return;
                var L = D["legend"];
                // The legend entry is added only to an empty journal; StartOrFinishAtMara makes
                // the same check, so it is written once whichever path starts chapter 1.
                if (journalLog.Count == 0) Journal(L["journal"].Str(""));
                q.Give("land-1");
                // The card shows only in play, and its one button just closes it.
                if (ctx.Stage == "play" && ctx.Hud != null)
                    ctx.Hud.ShowCard(L["title"].Str(OceanText.Get("story.legend.fallback")), L["card"].Str(""),
                        new[] { new OceanCardButton(L["button"].Str(OceanText.Get("story.legend.button")), () => ctx.Hud.ShowCard(null, null), OceanButtonStyle.Primary) });
            });
        }
        // Advances a quest only while it is the active one and of the
        // expected step type.
        void AdvanceIf(string qid, string type)
        {
            var a = ctx.Quests?.Active;
            // Deferred calls can arrive after the active quest has changed; the id and type check
            // keeps them from advancing another quest.
            if (a != null && a.Id == qid && a.Type == type) ctx.Quests.Advance(qid);
        }
        /// Brings the fragment, island, escort, table and marker in line with
        /// the quest state. It changes nothing while it gets the same answers.
        void Sync()
        {
            var q = ctx.Quests; if (q == null) return;
            var a = q.Active;
            int curFrag = 0;
            if (a != null && a.Type == "fragment")
            {
                int n = a.StepDef["n"].Int(0);
                // A fragment already owned (for example after Give) advances its step on the next
                // Frame pass and is not spawned.
                if (Has(n)) { var qid = a.Id; Later(0f, () => AdvanceIf(qid, "fragment")); }  // granted behind the quest's back
                else curFrag = n;
            }
            // A fragment is spawned only when the wanted number differs from the spawned one.
            if (curFrag > 0 && (frag == null || frag.n != curFrag)) SpawnFrag(curFrag);
            // The fragment is not dropped while its cinematic still uses it; EndCine cleans it up.
            if (curFrag == 0 && frag != null && cineState == null) DropFrag();

            var f6 = q.State("land-finale");
            // unlocked turns on once the final quest has started or the finale is done; it
            // controls the island, the fog push-back and the marker.
            unlocked = finale || f6 == "active" || f6 == "done" || f6 == "turned-in";
            if (unlocked) EnsureIsland();
            // For a finished story each of these calls is idempotent, so repeated Syncs are
            // harmless.
            if (finale) { LiftFogNow(); LightBeacon(1f); EnsureGulls(); }
            if (f6 == "active" && a != null && a.Type == "landfall" && !finale)
            {
                // Restored into Chapter 6: show the way to the island again.
                StartEscort();
            } else StopEscort();
            // The finale was played but the landfall step is still active, as after a restore, so
            // the step is advanced on the next Frame pass.
            if (finale && a != null && a.Type == "landfall") Later(0f, () => AdvanceIf("land-finale", "landfall"));

            UpdateTable();
            Marker();
        }
        /// The island's map marker, shown once the last chapter is unlocked.
        void Marker()
        {
            // Acts only on a change of unlocked, so repeated Syncs neither re-add nor re-remove
            // the marker.
            if (markerOn == unlocked) return;
            markerOn = unlocked;
            if (unlocked) ctx.MapAddMarker("story:land", new OceanMapMarker
            {
                Position = islPos,
                Label = D["island"]["title"].Str(OceanText.Get("story.land")),
                Color = OceanTheme.Green, Shape = "dot"
            });
            else ctx.MapRemoveMarker("story:land");
        }

        // --- Grants ---------------------------------------------------------
        public bool Give(int n) => Grant(n, true);
        /// Debug grant: every fragment, chapters 1-5 turned in, the finale opened.
        public void GiveAll()
        {
            // Grant skips fragments already owned.
            for (int i = 1; i <= 5; i++) Grant(i, true);
            var q = ctx.Quests;
            if (q == null) return;
            var st = new Dictionary<string, ValueTuple<string, int, int>>();
            // The compass quest is marked turned in as well, unless it is unknown (State is null)
            // or already turned in.
            if (q.State("compass") != null && q.State("compass") != "turned-in") st["compass"] = ("turned-in", 0, 0);
            for (int i = 1; i <= 5; i++) { st[QID(i)] = ("turned-in", 0, 0); if (!chapters.Contains(i)) chapters.Add(i); }
            q.Restore(st);
            // The final quest is given only if the restore left it available.
            if (q.State("land-finale") == "available") q.Give("land-finale");
            Persist(); Sync();
        }
        public void Refresh() => Sync();

        bool Grant(int n, bool silent)
        {
            var def = Def(n);
            // An unknown number or a duplicate returns false without side effects.
            if (def.IsNull || Has(n)) return false;
            fragments.Add(n);
            // Sorted so Fragments always lists ascending numbers.
            fragments.Sort();
            Journal(def["journal"].Str(""));
            OceanBus.Emit("story-fragment", new OceanEvents.StoryInfo { N = n });
            // Every call here passes silent=true; the visible toast for a pickup comes from
            // EndCine after the film.
            if (!silent) ctx.Toast(OceanText.Get("story.fragment.toast", n));
            UpdateTable();
            Persist();
            return true;
        }

        public Vector3 FragmentPos(int n)
        {
            var f = Def(n);
            // An unknown fragment gives the zero vector.
            return f.IsNull ? Vector3.zero : FragPos(f);
        }

        void OnStage(object o)
        {
            var s = o as string;
            // Leaving for any stage other than play, journal or atoll closes the journal, but only
            // if it was opened from play.
            if (s != "play" && s != "journal" && s != "atoll" && JournalOpen && jrFrom == "play") CloseJournal();
            // Entering orbit cancels any cinematic.
            if (s == "orbit") AbortCinematics();
        }
        void OnEscape(OceanEvents.EscapeInfo e)
        {
            if (e == null || e.Handled) return;
            // Escape closes the journal first; otherwise it skips the finale after its first 2 s
            // (the same rule as Space in Frame) and marks the event handled.
            if (JournalOpen) { CloseJournal(); e.Handled = true; }
            else if (fin != null && fin.t > 2f) { Skip(); e.Handled = true; }
        }
        public void OpenJournal()
        {
            // The journal cannot open without its UI or while a film runs.
            if (journalUi == null || JournalOpen || fin != null || cineState != null) return;
            jrFrom = ctx.Stage;
            // Only from play does the stage switch to journal; opened from another stage, the
            // stage is left alone.
            if (ctx.Stage == "play") { ctx.SetStage("journal"); ctx.Hud?.ShowPrompt(false); }
            unread = false; Badge(); Persist();
            RenderJournal();
            journalUi.Show();
            OceanBus.Emit("story-journal", new OceanEvents.JournalInfo { Open = true });
        }
        public void CloseJournal()
        {
            if (!JournalOpen) return;
            journalUi.Hide();
            // Returns to play only if the stage is still journal.
            if (ctx.Stage == "journal") ctx.SetStage("play");
            OceanBus.Emit("story-journal", new OceanEvents.JournalInfo { Open = false });
        }
        public void ToggleJournal() { if (JournalOpen) CloseJournal(); else OpenJournal(); }
        void RenderJournal() => journalUi?.Render(JournalModel());
        // Pure projection of chapters + entries.
        public OceanJournal.Model JournalModel()
        {
            var m = new OceanJournal.Model();
            int cur = ChapterNow();
            for (int i = 1; i <= 5; i++) m.Have[i] = Has(i);
            m.Sub = finale ? OceanText.Get("story.journal.found") : OceanText.Get("story.journal.count", fragments.Count);
            foreach (var c in D["chapters"].Items)
            {
                int n = c["n"].Int(0);
                // Chapters 1..5 are done when the quest named in their data is turned in; chapter
                // 6 is done only by the finale.
                bool done = n <= 5 ? ctx.Quests?.State(c["quest"].Str("")) == "turned-in" : finale;
                // The current row is ChapterNow clamped to 6; with ChapterNow = 3, rows 1–2 are
                // done, row 3 is cur and rows 4–6 are locked.
                bool now = !done && n == Mathf.Min(cur, 6);
                bool locked = !done && !now;
                bool have = n <= 5 && Has(n);
                // Locked rows hide title and place; the "have" suffix marks a piece found whose
                // chapter is not yet turned in.
                m.Rows.Add(new OceanJournal.Row
                {
                    State = done ? "done" : now ? "cur" : "lock",
                    Em = done ? "✓" : n <= 5 ? n.ToString() : "★",
                    Title = locked ? OceanText.Get("story.journal.locked", n) : OceanText.Get("story.journal.chapter", n, c["title"].Str("")),
                    Place = locked ? OceanText.Get("story.journal.unknown") : c["place"].Str("") + (have && !done ? OceanText.Get("story.journal.have") : "")
                });
            }
            // At most 12 entries, newest first.
            for (int i = journalLog.Count - 1; i >= 0 && m.Log.Count < 12; i--) m.Log.Add(journalLog[i]);
            return m;
        }

        /// The atoll's story card: progress pips + the follow-quest bridge.
        public void AtollCard(OceanStoryCardUi ui)
        {
            // Without a card callback there is nothing to render.
            if (ui?.Card == null) return;
            int n = fragments.Count, cur = ChapterNow();
            var ch = Chap(Mathf.Min(cur, 6));
            var pips = new bool[5];
            for (int i = 1; i <= 5; i++) pips[i - 1] = Has(i);
            ui.Sec?.Invoke(OceanText.Get("story.card.sec"), n + "/5");
            if (finale)
            {
                ui.Card(new OceanStoryCard
                {
                    Cls = "quest turn",
                    Title = OceanText.Get("story.card.found"),
                    Desc = OceanText.Get("story.card.foundDesc"),
                    Buttons = new[] {
                        new OceanCardButton(OceanText.Get("story.card.journal"), OpenJournal, OceanButtonStyle.Ghost),
                        new OceanCardButton(OceanText.Get("story.card.talk"), () => ui.Say?.Invoke(RandomLine(mara["postgame"])), OceanButtonStyle.Green),
                    }
                });
                return;
            }
            // Before the compass is turned in, a plain card without buttons is shown.
            if (ctx.Quests?.State("land-1") == "available" && ctx.Quests.State("compass") != "turned-in")
            {
                ui.Card(new OceanStoryCard { Cls = "", Title = OceanText.Get("story.card.oldTitle"), Desc = OceanText.Get("story.card.oldDesc") });
                return;
            }
            // Desc is empty when ChapterNow is 7 without the finale flag, that is, all chapters
            // turned in but the film not yet played.
            ui.Card(new OceanStoryCard
            {
                Cls = "quest",
                Title = OceanText.Get("story.card.map"), Pips = pips,
                Desc = cur <= 6 ? OceanText.Get("story.card.chapter", Mathf.Min(cur, 6), ch["title"].Str(""), ch["place"].Str("")) : "",
                Buttons = new[] {
                    new OceanCardButton(OceanText.Get("story.card.journal"), OpenJournal, OceanButtonStyle.Ghost),
                    new OceanCardButton(OceanText.Get("story.card.legend"), () => ui.Say?.Invoke(RandomLine(mara["legend"])), OceanButtonStyle.Gold),
                }
            });
        }
        void SayMara(string text, float dur)
        {
            // Silent when there is no cinematic UI or no mara node.
            if (cine == null || mara.IsNull) return;
            cine.Say(mara["name"].Str(""), OceanTheme.Hex(mara["color"].Str("#ffc24a")), OceanChart.Portrait(mara), text, dur);
        }
        // Talking to Mara: a talk step for her is handed in; otherwise the next
        // chapter is started. False = nothing to offer here.
        public bool StartOrFinishAtMara()
        {
            var q = ctx.Quests; if (q == null) return false;
            var a = q.Active;
            // A pending talk step for the mara NPC takes priority over starting a chapter.
            if (a != null && a.Type == "talk" && a.StepDef["npc"].Str("") == "mara") { q.Talk("mara"); return true; }
            int n = ChapterNow();
            if (n > 6) return false;                     // story finished: nothing left to start
            var id = QID(n);
            // The next chapter is given only if it is available, its requirements are met and no
            // quest is active.
            if (q.State(id) == "available" && q.RequirementsMet(id) && a == null)
            {
                if (id == "land-1" && journalLog.Count == 0) Journal(D["legend"]["journal"].Str(""));
                return q.Give(id);
            }
            // Otherwise reports true only when this chapter's quest is already running.
            return q.State(id) == "active";
        }
        // Sale / song entrypoints: advance the active story quest of that type.
        public void OnGregSale() { var q = ctx.Quests?.Active; if (q != null && q.Type == "sell" && q.Id.StartsWith("land-")) ctx.Quests.Advance(q.Id); }
        /// <summary>
        /// The sale and song hooks advance only an active story quest (id starting "land-") whose
        /// step type matches.
        /// </summary>
        public void OnBarrySong() { var q = ctx.Quests?.Active; if (q != null && q.Type == "whale" && q.Id.StartsWith("land-")) ctx.Quests.Advance(q.Id); }
        public void OnPikoTalk() => ctx.Quests?.Talk("piko");
        public void OnIlvaTalk() => ctx.Quests?.Talk("ilva");
        public string Nearby(Vector3 player) => null;
        public string Objective => ctx.QuestStepText ?? "";
        public Transform ActiveFragment => frag?.root;
        /// <summary>
        /// The spawned fragment's base position; failing that, the position for an active fragment
        /// step; otherwise zero.
        /// </summary>
        public Vector3 CurrentFragmentPosition => frag != null ? frag.basePos : ctx.Quests?.Active is OceanQuests.Run a && a.Type == "fragment" ? FragmentPos(a.StepDef["n"].Int(0)) : Vector3.zero;

        static string RandomLine(OceanNode arr)
        {
            // A random element of the array; an empty or missing array gives "".
            int n = arr.Count; return n <= 0 ? "" : arr[UnityEngine.Random.Range(0, n)].Str("");
        }
    }
}
