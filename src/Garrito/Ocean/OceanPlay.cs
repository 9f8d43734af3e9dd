/*
 * The diver's side of the ocean game: the player fish moved from held keys each tick, an input
 * reader that turns key presses into stage and world actions, a stage machine whose coroutine
 * flights carry the camera between orbit and play, the home atoll's card, and a quest runner kept
 * in PlayerPrefs. Each class registers itself on the shared OceanContext in its constructor and
 * reaches the others through it. The context's Stage string is the state they share: gameplay keys
 * act only in "play", flights run only while their stage lasts, and the atoll opens only from
 * play. Changes are announced on OceanBus for other listeners.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Garrito.Ocean
{
    /// <summary>
    /// One choice in the fish picker: the display Name and Note, plus Cam and Speed, where Speed
    /// scales the player's target velocity in Tick.
    /// </summary>
    public sealed class OceanFishInfo { public string Name, Note; public float Cam, Speed; }

    // The diver's fish: W/S swim, A/D turn, Space rises and Shift dives (the touch jets do the same);
    // it stays between the seabed and the surface.
    public sealed class OceanPlayer
    {
        /// <summary>
        /// The picker's fish; Choose clamps its index into this array, and a new player starts on
        /// entry 0.
        /// </summary>
        public static readonly OceanFishInfo[] FishTable =
        {
            new OceanFishInfo { Name = "Серебрянка", Note = "Быстрая и лёгкая, для дальних заплывов", Cam = 6.5f, Speed = 9f },
            new OceanFishInfo { Name = "Лимонка", Note = "Поворачивает на месте, любит рифы", Cam = 5.5f, Speed = 7f },
            new OceanFishInfo { Name = "Огонёк", Note = "Светится в темноте, но плывёт медленнее", Cam = 6f, Speed = 6f },
        };
        readonly OceanContext ctx;
        /// <summary>
        /// Heading in radians; Forward is (-cos, 0, -sin) of it, so the fish swims opposite to the
        /// camera's (cos, sin) offset.
        /// </summary>
        float yaw;
        public OceanPlayer(OceanContext ctx)
        {
            // Registering on ctx first lets other systems reach the fish as ctx.Player; the
            // transform is parented without keeping world position and then moved to the start
            // point.
            this.ctx = ctx; ctx.Player = this;
            Transform = new GameObject("Diver fish").transform;
            Transform.SetParent(ctx.WorldRoot, false);
            Transform.position = ctx.Start;
            Fish = FishTable[0];
        }
        public Transform Transform { get; }
        public Vector3 Position { get => Transform.position; set => Transform.position = value; }
        public Vector3 Velocity { get; set; }
        // Heading in the web frame, radians: the camera sits along (cos, sin) behind the fish.
        public float WebYaw => yaw;
        /// <summary>
        /// Converts degrees into web yaw so that Forward becomes (sin d, 0, cos d): for 90°, yaw =
        /// atan2(0, -1) = π and Forward = (1, 0, 0); for 0° it is +z. Face() turns the transform at
        /// once.
        /// </summary>
        public float Yaw { set { yaw = Mathf.Atan2(-Mathf.Cos(value * Mathf.Deg2Rad), -Mathf.Sin(value * Mathf.Deg2Rad)); Face(); } }
        public OceanFishInfo Fish { get; set; }
        /// <summary>
        /// True above 0.5 units per second, since 0.25 is the squared threshold.
        /// </summary>
        public bool Animating => Velocity.sqrMagnitude > 0.25f;
        public bool LampOn { get; set; }
        Vector3 Forward => new Vector3(-Mathf.Cos(yaw), 0, -Mathf.Sin(yaw));
        void Face() => Transform.rotation = Quaternion.LookRotation(Forward);
        /// <summary>
        /// Zeroing Velocity stops the smoothing in Tick from carrying the old motion past the jump;
        /// ctx.T is stamped as LastTeleport.
        /// </summary>
        public void Teleport(Vector3 p) { Position = p; Velocity = Vector3.zero; ctx.LastTeleport = ctx.T; }
        /// <summary>
        /// The push is added to Velocity, which Tick then eases back toward the wanted speed over
        /// the next frames.
        /// </summary>
        public void Knockback(Vector3 push) { Velocity += push; ctx.CameraJolt = 1f; }
        /// <summary>
        /// Moves the fish without changing Velocity and without the seabed, surface or edge clamps.
        /// </summary>
        public void Carry(Vector3 delta) => Position += delta;
        public void Tick(float dt)
        {
            var inp = ctx.Input;
            float thrust = 0, turn = 0, rise = 0;
            // While any freeze is registered or no input exists, all three axes stay 0 and the
            // fish glides to a stop through the Lerp below.
            if (ctx.Freezes.Count == 0 && inp != null)
            {
                // Each axis is +1, -1 or 0; holding both opposing keys cancels to 0.
                thrust = (inp.Held(KeyCode.W) || inp.Held(KeyCode.UpArrow) ? 1 : 0) - (inp.Held(KeyCode.S) || inp.Held(KeyCode.DownArrow) ? 1 : 0);
                turn = (inp.Held(KeyCode.D) || inp.Held(KeyCode.RightArrow) ? 1 : 0) - (inp.Held(KeyCode.A) || inp.Held(KeyCode.LeftArrow) ? 1 : 0);
                rise = (inp.Held(KeyCode.Space) || inp.HoldUp ? 1 : 0) - (inp.Held(KeyCode.LeftShift) || inp.HoldDown ? 1 : 0);
            }
            // Turn rate is 1.8 rad/s, and D (turn = +1) lowers yaw.
            yaw -= turn * dt * 1.8f;
            // Vertical push is 0.7 of the forward one, so swimming and rising together asks for
            // about 1.22 × Speed: with Speed 9, about 10.99.
            var want = (Forward * thrust + Vector3.up * rise * 0.7f) * Fish.Speed;
            // Frame-rate independent easing: each step closes 1 − e^(−3dt) of the gap, about 0.049
            // at 60 fps, and about 95% of it within one second.
            Velocity = Vector3.Lerp(Velocity, want, 1f - Mathf.Exp(-dt * 3f));
            var next = Position + Velocity * dt;
            // The height is kept 0.5 above the seabed at the new spot and no more than 0.3 above
            // the surface.
            next.y = Mathf.Clamp(next.y, ctx.Floor(next) + 0.5f, OceanWorld.Surface + 0.3f);
            float half = ctx.Data.HalfWorld;
            // Horizontally the fish stays inside the square ±HalfWorld.
            next.x = Mathf.Clamp(next.x, -half, half); next.z = Mathf.Clamp(next.z, -half, half);
            // When set, ResolveMove gets the old and the clamped new position, and its answer is
            // used as is, without clamping again.
            Position = ctx.ResolveMove != null ? ctx.ResolveMove(Position, next) : next;
            // Speed as a fraction of the fish's Speed, capped at 1, times 6: 4.5 of 9 gives 3.
            // Swimming while rising can exceed Speed, but the cap holds it at 6.
            ctx.FovKick = Mathf.Clamp01(Velocity.magnitude / Fish.Speed) * 6f;
            // Facing is reapplied every tick, so a turn in place still rotates the transform.
            Face();
        }
    }

    // Keys and the on-screen controls: the camera's yaw and pitch, the touch jets, the dive button in
    // orbit, and the keys of each stage (E opens, J the journal, Escape closes, L the lamp).
    public sealed class OceanInput
    {
        readonly OceanContext ctx;
        /// <summary>
        /// Starts at -1 so that the first call's key checks always run.
        /// </summary>
        int frame = -1;
        public OceanInput(OceanContext ctx) { this.ctx = ctx; ctx.Input = this; }
        public float CamYaw { get; set; }
        public float CamPitch { get; set; } = 0.25f;
        public bool HoldUp { get; set; }
        public bool HoldDown { get; set; }
        /// <summary>
        /// Both read Unity's legacy Input: Held for every frame the key is down, Down only for the
        /// frame it went down.
        /// </summary>
        public bool Held(KeyCode k) => Input.GetKey(k);
        public bool Down(KeyCode k) => Input.GetKeyDown(k);
        public void DrawGui()
        {
            string s = ctx.Stage;
            // GUI.Button only works inside Unity's OnGUI, which can run several times a frame, so
            // the dive button is drawn on every call, before the once-per-frame guard.
            if (s == "orbit" && GUI.Button(new Rect(Screen.width / 2f - 120, Screen.height - 120, 240, 48), OceanText.Get("orbit.dive"))) ctx.Stages.StartDive();
            // The key checks below run once per frame, so a single key press is never handled
            // twice.
            if (frame == Time.frameCount) return;
            frame = Time.frameCount;
            // Escape is sent in every stage, carrying the current stage so listeners can choose
            // what to close.
            if (Down(KeyCode.Escape)) OceanBus.Emit("escape", new OceanEvents.EscapeInfo { Stage = s });
            // The remaining keys act only while playing.
            if (s != "play") return;
            if (Down(KeyCode.E)) ctx.World.TryOpen();
            if (Down(KeyCode.J)) ctx.Story?.ToggleJournal();
            if (Down(KeyCode.M)) ctx.Map.ToggleFullMap();
            if (Down(KeyCode.L)) ctx.Player.LampOn = !ctx.Player.LampOn;
        }
    }

    // The stages: orbit → descent (the camera flies down to the dive point) → pick (the fish picker)
    // → plunge (the camera dives to the fish) → play, and back; atoll, journal and the story film sit
    // on top of play. The flights hold the chase camera's pose override until they land.
    public sealed class OceanStages
    {
        /// <summary>
        /// Flight lengths in seconds.
        /// </summary>
        const float DescentTime = 2.4f, PlungeTime = 1.2f;
        readonly OceanContext ctx;
        public OceanStages(OceanContext ctx) { this.ctx = ctx; ctx.Stages = this; }
        public void EnterOrbitAtBoot() { ctx.SetStage("orbit"); ctx.Hud.ShowOrbitLabel(true); }
        public void StartDive()
        {
            // Acts only from orbit, so repeated clicks cannot start a second flight.
            if (ctx.Stage != "orbit") return;
            ctx.SetStage("descent");
            // The coroutine runs on the World behaviour. Each frame PickOrbit puts the camera at
            // the dive pose, and when the time is up SkipDescent moves on to the picker; a skip
            // called earlier ends the flight instead.
            ctx.World.StartCoroutine(Fly("descent", DescentTime, () => ctx.ChaseCamera.PickOrbit(), SkipDescent));
        }
        public void SkipDescent()
        {
            // Ignores a second call, as well as the flight's own finish after the player has
            // already skipped.
            if (ctx.Stage != "descent") return;
            ctx.SetStage("pick");
            ctx.Hud.ShowPicker(true);
        }
        public void Choose(int index)
        {
            if (ctx.Stage != "pick") return;
            // Out-of-range indices are clamped, so 5 picks entry 2 and -1 picks entry 0.
            ctx.Player.Fish = OceanPlayer.FishTable[Mathf.Clamp(index, 0, OceanPlayer.FishTable.Length - 1)];
            ctx.Hud.ShowPicker(false);
            Plunge();
        }
        /// <summary>
        /// No stage check here; Choose is the guarded entry.
        /// </summary>
        public void Plunge()
        {
            ctx.SetStage("plunge");
            // The fish is moved to the start before the flight, so the chase pose the flight aims
            // at is behind it there.
            ctx.World.Teleport(ctx.Start);
            ctx.World.StartCoroutine(Fly("plunge", PlungeTime, () => { ctx.ChaseCamera.ClearOverride(); ctx.ChaseCamera.Snap(); }, () =>
            {
                ctx.SetStage("play");
                // Snapping again once in play starts the chase camera at rest on the fish.
                ctx.ChaseCamera.Snap();
            }));
        }
        // Eases the camera from where it is to the pose `land` puts it in, while the stage lasts.
        IEnumerator Fly(string stage, float time, Action land, Action done)
        {
            // Each frame land() moves the real camera to the destination pose; the code then reads
            // that pose and overrides it with a blend from the start pose. p0 and a look point 50
            // units ahead are captured once, here.
            var cam = ctx.Camera.transform;
            Vector3 p0 = cam.position, look0 = p0 + cam.forward * 50f;
            // An "underwater" event is sent at most once per flight, the first time the camera is
            // found below the surface on a flight that began above it.
            bool under = p0.y < OceanWorld.Surface;
            // If anything else changes Stage (a skip, a return to orbit), the loop ends at the
            // next frame and done is not called.
            for (float t = 0; ctx.Stage == stage; t += Time.deltaTime)
            {
                land();
                float e = OceanMath.Ease(t / time);
                ctx.ChaseCamera.SetOverride(new OceanCamera.Pose { Position = Vector3.Lerp(p0, cam.position, e), LookAt = Vector3.Lerp(look0, cam.position + cam.forward * 50f, e) });
                if (!under && cam.position.y < OceanWorld.Surface) { under = true; OceanBus.Emit("underwater", true); }
                // After 2.4 s for a descent or 1.2 s for a plunge, the override is cleared before
                // done so done's stage change and Snap act on the plain chase camera.
                if (t >= time) { ctx.ChaseCamera.ClearOverride(); done(); yield break; }
                yield return null;
            }
            // Reached when the stage was changed from outside; the override is dropped so the
            // chase camera takes over again.
            ctx.ChaseCamera.ClearOverride();
        }
        public void BackToOrbit()
        {
            // The journal, the atoll card and the picker are closed before the stage changes; any
            // running flight then stops on its next frame.
            ctx.Story?.CloseJournal();
            if (ctx.Atoll != null && ctx.Atoll.IsOpen) ctx.Atoll.Close();
            ctx.Hud.ShowPicker(false);
            ctx.SetStage("orbit");
        }
        /// <summary>
        /// The atoll is entered only from play and left only back to play, so calls in other stages
        /// do nothing.
        /// </summary>
        public void EnterAtoll() { if (ctx.Stage == "play") ctx.SetStage("atoll"); }
        public void LeaveAtoll() { if (ctx.Stage == "atoll") ctx.SetStage("play"); }
        public void EnterJournal() => ctx.Story?.OpenJournal();
        public void LeaveJournal() => ctx.Story?.CloseJournal();
        public void BeginStoryFinale() => ctx.Story?.PlayFinale();
    }

    // Home atoll with Mara: near its mooring the prompt opens her card (the story's chapter card,
    // and a talk step handed in or the next chapter started); she lends the lamp.
    public sealed class OceanAtoll
    {
        readonly OceanContext ctx; readonly OceanData data;
        OceanStory story;
        public OceanAtoll(OceanData data, OceanWorld world, OceanAdventure adventure, Transform root, Transform ui, Action<string> notice)
        {
            this.data = data; ctx = world.Context;
            var site = default(OceanNode);
            // Takes the surface site whose id matches the atoll's dock site ("home-atoll" by
            // default); if several match, the last one wins.
            foreach (var s in data.WorldNode["surfaceSites"].Items) if (s["id"].Str("") == data.AtollNode["dock"]["site"].Str("home-atoll")) site = s;
            // Without a matching site, a fixed point given in web coordinates at surface height is
            // used.
            Mooring = site.IsNull ? OceanCoords.FromWeb(-190, OceanWorld.Surface, 90) : site["pos"].Pos;
        }
        public Vector3 Mooring { get; }
        public bool IsOpen { get; private set; }
        /// <summary>
        /// The lamp is owned once its save key holds 1, which survives restarts.
        /// </summary>
        public bool Lamp => PlayerPrefs.GetInt(OceanSave.Key("atoll:lamp"), 0) == 1;
        public string NearTitle => data.AtollNode["title"].Str("");
        public string ActiveObjective => null;
        /// <summary>
        /// Near means within 14 units horizontally and no deeper than 6 below the surface: 10 units
        /// away at 3 below counts, 15 away does not.
        /// </summary>
        public bool Near(Vector3 p) => new Vector2(p.x - Mooring.x, p.z - Mooring.z).magnitude < 14f && p.y > OceanWorld.Surface - 6f;
        public void AttachStory(OceanStory s) => story = s;
        public void OnNetted() => ctx.Toast(OceanText.Get("guard.netted"));
        public void Open(string hub, string tab)
        {
            // The order matters: mark open, switch to the atoll stage, push the Escape handler,
            // announce, let the story start or finish a chapter, then build the card.
            if (IsOpen) return;
            IsOpen = true;
            ctx.Stages.EnterAtoll();
            OceanEsc.Push(this, Close);
            OceanBus.Emit("atoll-open", hub ?? "home");
            story?.StartOrFinishAtMara();
            // The Sec callback overwrites this captured string, so only the last label and value
            // the story reports appear, in front of the pips.
            string sec = "";
            var ui = new OceanStoryCardUi { Say = ctx.Toast, Sec = (label, value) => sec = label + " " + value };
            // Pips become filled and empty circles, so [true, false, true] shows "●○●"; a
            // description goes on a new line.
            ui.Card = c => ctx.Hud.ShowCard(c.Title, sec + (c.Pips == null ? "" : "  " + string.Join("", Array.ConvertAll(c.Pips, h => h ? "●" : "○")))
                + (string.IsNullOrEmpty(c.Desc) ? "" : "\n" + c.Desc), Buttons(c));
            story?.AtollCard(ui);
        }
        /// <summary>
        /// The lamp offer comes first while the lamp isn't owned, then the card's own buttons, and
        /// "leave" comes last.
        /// </summary>
        OceanCardButton[] Buttons(OceanStoryCard c)
        {
            var list = new List<OceanCardButton>();
            if (!Lamp) list.Add(new OceanCardButton(OceanText.Get("atoll.lamp"), () => { Close(); TakeLamp(); }, OceanButtonStyle.Gold));
            // b.Act is copied into a local for the closure. Each button closes the atoll first, so
            // its action runs back in play.
            if (c.Buttons != null) foreach (var b in c.Buttons) { var act = b.Act; list.Add(new OceanCardButton(b.Label, () => { Close(); act?.Invoke(); }, b.Style)); }
            list.Add(new OceanCardButton(OceanText.Get("atoll.leave"), Close, OceanButtonStyle.Secondary));
            return list.ToArray();
        }
        // Mara's lamp: it lights the dark places (the lamp-gated pieces of the chart); L switches it.
        void TakeLamp()
        {
            // Saved at once, so owning the lamp persists even if the game stops right after.
            PlayerPrefs.SetInt(OceanSave.Key("atoll:lamp"), 1); PlayerPrefs.Save();
            ctx.Player.LampOn = true;
            ctx.Toast(OceanText.Get("atoll.lamp.taken"));
        }
        public void Close()
        {
            // A second Close does nothing, so the Escape stack and bus see one close per open.
            if (!IsOpen) return;
            IsOpen = false;
            OceanEsc.Remove(this);
            ctx.Hud.ShowCard(null, null);
            ctx.Stages.LeaveAtoll();
            OceanBus.Emit("atoll-close", null);
        }
        public void Tick(float dt, Vector3 player, bool inPlay, bool night, OceanWhale whale, bool netted)
        {
            // When something else has moved the stage off "atoll" while the card is open, the card
            // is marked closed and hidden.
            if (IsOpen && ctx.Stage != "atoll") { IsOpen = false; ctx.Hud.ShowCard(null, null); }
        }
    }

    // A quest step's own rules: where its marker points and what leaving it does.
    public class OceanQuestStep
    {
        /// <summary>
        /// The default used by any step type without a registered handler; subclasses override
        /// Target or Leave.
        /// </summary>
        public virtual Vector3? Target(OceanQuests q, OceanQuests.Run run) => q.DefaultTarget(run);
        public virtual void Leave(OceanQuests q, OceanQuests.Run run) { }
    }

    // The quest runner over Resources/Ocean/quests: available → active (steps) → turned-in, one active
    // at a time, kept in PlayerPrefs ("quest:<id>" = state|step). Auto quests start when available.
    public sealed class OceanQuests
    {
        public sealed class Run
        {
            /// <summary>
            /// The live view of the active quest; StepDef indexes the quest's "steps" list by Step.
            /// </summary>
            public string Id, Title; public int Step; public OceanNode Def;
            public OceanNode StepDef => Def["steps"][Step];
            public string Type => StepDef["type"].Str("");
            public string StepText => StepDef["text"].Str("");
            public int Steps => Def["steps"].Count;
        }
        /// <summary>
        /// Shared by every runner, keyed by the step's "type"; registering a type again replaces
        /// its handler.
        /// </summary>
        static readonly Dictionary<string, OceanQuestStep> steps = new Dictionary<string, OceanQuestStep>();
        static readonly OceanQuestStep plainStep = new OceanQuestStep();
        public static void RegisterStep(string stepType, OceanQuestStep handler) => steps[stepType] = handler;
        /// <summary>
        /// An in-memory copy of each quest's saved state and step, written through by Save.
        /// </summary>
        readonly Dictionary<string, (string state, int step)> states = new Dictionary<string, (string, int)>();
        readonly List<OceanNode> defs = new List<OceanNode>();
        public OceanContext Ctx { get; }
        public Run Active { get; private set; }
        public OceanQuests(OceanContext ctx)
        {
            Ctx = ctx; ctx.Quests = this;
            foreach (var q in ctx.Data.QuestNode["quests"].Items)
            {
                defs.Add(q);
                // A saved value such as "active|2" becomes ("active", 2); unsaved quests read as
                // available at step 0.
                var saved = PlayerPrefs.GetString(OceanSave.Key("quest:" + q["id"].Str("")), "available|0").Split('|');
                states[q["id"].Str("")] = (saved[0], int.Parse(saved[1]));
            }
            // The first quest, in data order, whose saved state is active becomes the active one;
            // the break keeps only one.
            foreach (var q in defs) if (states[q["id"].Str("")].state == "active") { Active = new Run { Id = q["id"].Str(""), Title = q["title"].Str(""), Step = states[q["id"].Str("")].step, Def = q }; break; }
            // Runs after the saved active quest is restored, so that quest blocks auto quests.
            GiveAuto();
        }
        // The auto quests whose requirements are met start while none is active.
        void GiveAuto() { foreach (var q in defs) if (q["auto"].Bool(false) && Active == null && State(q["id"].Str("")) == "available" && RequirementsMet(q["id"].Str(""))) Give(q["id"].Str("")); }
        /// <summary>
        /// Returns a default (null) node when no quest has this id.
        /// </summary>
        OceanNode Def(string id) { foreach (var q in defs) if (q["id"].Str("") == id) return q; return default; }
        /// <summary>
        /// Null for a null id or one with no definition.
        /// </summary>
        public string State(string id) => id != null && states.TryGetValue(id, out var s) ? s.state : null;
        /// <summary>
        /// Every required id must be turned in, and an id with no definition gives false.
        /// </summary>
        public bool RequirementsMet(string id) { foreach (var r in Def(id)["requires"].Items) if (State(r.Str("")) != "turned-in") return false; return !Def(id).IsNull; }
        void Save(string id, string state, int step)
        {
            // The memory copy is updated, then persisted at once, then announced on the bus.
            states[id] = (state, step);
            PlayerPrefs.SetString(OceanSave.Key("quest:" + id), state + "|" + step); PlayerPrefs.Save();
            OceanBus.Emit("quest-update", new OceanEvents.QuestUpdateInfo { Id = id, State = state, Step = step });
        }
        public bool Give(string id)
        {
            // Refuses while another quest is active or when this one isn't available; the result
            // tells whether it started.
            if (Active != null || State(id) != "available") return false;
            var def = Def(id);
            Active = new Run { Id = id, Title = def["title"].Str(""), Step = 0, Def = def };
            Save(id, "active", 0);
            return true;
        }
        public void Advance(string id)
        {
            var a = Active; if (a == null || a.Id != id) return;
            // The current step's handler gets Leave before the step changes.
            Handler(a).Leave(this, a);
            // With 3 steps, finishing step 1 moves to step 2, while finishing step 2 (2 + 1 is not
            // below 3) turns the quest in, with its step saved as 2.
            if (a.Step + 1 < a.Steps) { a.Step++; Save(id, "active", a.Step); return; }
            // Active is cleared before GiveAuto so the next auto quest can start.
            Active = null;
            Save(id, "turned-in", a.Step);
            OceanBus.Emit("quest-reward", new OceanEvents.QuestRewardInfo { Id = id });
            GiveAuto();
        }
        /// <summary>
        /// Only a talk step whose npc matches advances; any other talk does nothing.
        /// </summary>
        public void Talk(string npc) { var a = Active; if (a != null && a.Type == "talk" && a.StepDef["npc"].Str("") == npc) Advance(a.Id); }
        public void Restore(Dictionary<string, (string state, int step, int progress)> saved)
        {
            foreach (var kv in saved)
            {
                // Active is dropped when its own entry is no longer active; any active entry
                // replaces Active, so the last one processed wins.
                if (Active != null && Active.Id == kv.Key && kv.Value.state != "active") Active = null;
                if (kv.Value.state == "active") Active = new Run { Id = kv.Key, Title = Def(kv.Key)["title"].Str(""), Step = kv.Value.step, Def = Def(kv.Key) };
                Save(kv.Key, kv.Value.state, kv.Value.step);
            }
        }
        /// <summary>
        /// Types with no registered handler use the plain step.
        /// </summary>
        OceanQuestStep Handler(Run run) => steps.TryGetValue(run.Type, out var h) ? h : plainStep;
        // The step's own point: its "target" in the world data's frame, or Mara's mooring for a talk.
        public Vector3? DefaultTarget(Run run)
        {
            // A "target" array gives the point; otherwise a talk step points at Mara's mooring,
            // and any other step returns null, meaning no marker.
            var t = run.StepDef["target"];
            if (t.IsArray) return t.Pos;
            if (run.Type == "talk" && Ctx.Atoll != null) return Ctx.Atoll.Mooring;
            return null;
        }
        public Vector3? Target() => Active == null ? null : Handler(Active).Target(this, Active);
    }
}
