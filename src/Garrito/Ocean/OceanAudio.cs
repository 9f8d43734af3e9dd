/*
 * Turns gameplay events published on OceanBus into sound, and keeps zone, weather, swim and atoll
 * ambience in step with the game's state. Init builds a bus tree under a master bus along with
 * looping ambience voices, then Hooks subscribes one handler per event name. Most handlers
 * rate-limit through Every, then call Play or PlayAt, or start or stop a long-running Bed. Tick
 * runs delayed plays first, then the zone and ambience logic in WebUpdate, then bed expiry, and
 * last Step, which advances every ramped parameter and pushes it to the low-pass filter, output
 * gain and voices. LateTick runs deferred checks that compare the playSeq or enterSeq they
 * captured with the current value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Data = System.Collections.Generic.Dictionary<string, object>;

namespace Garrito.Ocean
{
    /// <summary>
    /// Layered cause-and-effect audio over OceanBus. Every gameplay fact can make noise without the
    /// producing system knowing audio exists.
    /// </summary>
    public sealed class OceanAudio : OceanSystem
    {
        /// <summary>
        /// Canned test payloads that Test fires. Name may carry a ":variant" suffix, and Event is
        /// the bus event it maps to. A fixed payload is returned as the same object on every call.
        /// A function payload is built at call time, so positions from Ahead follow the camera at
        /// that moment.
        /// </summary>
        public static readonly Sample[] Samples = {
            S("ability:dash", "ability", new Data { ["id"] = "dash", ["variant"] = "dash" }),
            S("ability:dash-shield", "ability", new Data { ["id"] = "dash", ["variant"] = "shield", ["freed"] = true }),
            S("ability:echo", "ability", new Data { ["id"] = "echo", ["radius"] = 60 }), S("echo-ping", "echo-ping", new Data { ["count"] = 5, ["kinds"] = new Data { ["treasure"] = 1, ["fragment"] = 1, ["relic"] = 1, ["creature"] = 2 } }),
            S("ability:glow-on", "ability", new Data { ["id"] = "glow", ["on"] = true }), S("ability:glow-off", "ability", new Data { ["id"] = "glow", ["on"] = false }),
            S("ability:jump", "ability", new Data { ["id"] = "jump", ["variant"] = "jump", ["speed"] = 9 }),
            S("ability:glide", "ability", new Data { ["id"] = "jump", ["variant"] = "glide", ["speed"] = 9 }),
            S("jump-flip", "jump-flip", new Data()),
            S("jump-land", "jump-land", a => new Data { ["pos"] = a.Ahead(6), ["glide"] = false }),
            S("xp", "xp", new Data { ["n"] = 25 }), S("level-up", "level-up", new Data { ["fish"] = "rzhavobok", ["level"] = 2 }),
            S("rider-level", "rider-level", new Data { ["level"] = 2 }),
            S("skills-panel:open", "skills-panel", new Data { ["open"] = true }), S("skills-panel:close", "skills-panel", new Data { ["open"] = false }),
            S("action", "action", new Data { ["id"] = "map" }),
            S("race-open", "race-open", new Data { ["track"] = "test" }), S("race-countdown:3", "race-countdown", new Data { ["n"] = 3 }),
            S("race-countdown:0", "race-countdown", new Data { ["n"] = 0 }), S("race-start", "race-start", new Data()),
            S("race-gate", "race-gate", new Data { ["i"] = 3, ["n"] = 8, ["delta"] = -0.4 }),
            S("race-gate:slow", "race-gate", new Data { ["i"] = 5, ["n"] = 8, ["delta"] = 0.6 }),
            S("race-miss", "race-miss", new Data { ["i"] = 2 }),
            S("race-finish:gold", "race-finish", new Data { ["medal"] = "gold", ["record"] = true }),
            S("race-finish:silver", "race-finish", new Data { ["medal"] = "silver" }),
            S("race-finish:bronze", "race-finish", new Data { ["medal"] = "bronze" }),
            S("race-finish:none", "race-finish", new Data { ["medal"] = "none" }),
            S("race-abort", "race-abort", new Data()),
            S("photo-mode:on", "photo-mode", new Data { ["on"] = true }), S("photo-mode:off", "photo-mode", new Data { ["on"] = false }),
            S("photo-shutter", "photo-shutter", new Data()),
            S("photo:1", "photo", new Data { ["stars"] = 1 }), S("photo:3-new", "photo", new Data { ["stars"] = 3, ["isNew"] = true }),
            S("bestiary-open:on", "bestiary-open", new Data { ["on"] = true }), S("bestiary-open:off", "bestiary-open", new Data { ["on"] = false }),
            S("bestiary-milestone", "bestiary-milestone", new Data { ["pct"] = 25, ["title"] = "test" }),
            S("hub-arrive:market-first", "hub-arrive", new Data { ["hub"] = "market", ["first"] = true }),
            S("contract-accept", "contract-accept", new Data { ["id"] = "test" }), S("contract-done", "contract-done", new Data { ["id"] = "test" }),
            S("contract-cancel", "contract-cancel", new Data { ["id"] = "test" }),
            S("cargo-hook", "cargo-hook", new Data { ["id"] = "test" }),
            S("cargo-drop", "cargo-drop", a => new Data { ["id"] = "test", ["pos"] = a.Ahead(10, 5) }),
            S("photo-sold", "photo-sold", new Data { ["id"] = "test", ["price"] = 10 }),
            S("net-ward", "net-ward", new Data()), S("skin-change", "skin-change", new Data { ["fish"] = "rzhavobok", ["skin"] = "test" }),
            S("skin-bought", "skin-bought", new Data { ["fish"] = "rzhavobok", ["skin"] = "test", ["price"] = 10 }),
            S("current-near", "current-near", a => new Data { ["id"] = "test", ["pos"] = a.Ahead(20, -8) }),
            S("current-enter", "current-enter", new Data { ["id"] = "test" }), S("current-discover", "current-discover", new Data { ["id"] = "test" }),
            S("current-exit", "current-exit", new Data { ["id"] = "test" }), S("current-exit:early", "current-exit", new Data { ["id"] = "test", ["early"] = true }),
            S("turbo:on", "turbo", new Data { ["on"] = true }), S("turbo:off", "turbo", new Data { ["on"] = false }),
            S("dolphin-escort:on","dolphin-escort",new OceanEvents.DolphinInfo { On=true }),
            S("dolphin-escort:off","dolphin-escort",new OceanEvents.DolphinInfo { On=false }),
            S("met-barry", "met-barry", new Data()),
            S("story-journal:open","story-journal",new OceanEvents.JournalInfo { Open=true }),
            S("story-journal:close","story-journal",new OceanEvents.JournalInfo { Open=false }),
            S("whale-sing","whale-sing",a=>new OceanEvents.WhaleInfo { Position=a.Ahead(60,20), Duration=12}),
            S("treasure-open","treasure-open",new OceanEvents.TreasureInfo{Kind="chest"}),
        };

        /// <summary>
        /// Seconds used for zone layer crossfades in SetZone and for the hum bed's fade-out.
        /// </summary>
        public const float Fade = 1.2f;
        public const string Orbit = "orbit";
        public const string SurfaceZone = "surface";
        public const string UnderwaterZone = "underwater";
        /// <summary>
        /// Combined with OceanSave.PrefKey to form the PlayerPrefs key. The stored value is "1"
        /// when muted and "0" otherwise.
        /// </summary>
        public const string MuteKey = "mute";
        /// <summary>
        /// Multiplied into the swim bed's Extra gain in Step.
        /// </summary>
        public const float Mono2DGain = 1.4142135f;

        /// <summary>
        /// A named group of voices that outlives a single event, such as "hum", "ride" or "turbo".
        /// BedNew stops any existing bed with the same name, so at most one bed exists per name in
        /// beds.
        /// </summary>
        public sealed class Bed
        {
            public string Name;
            public string Id;
            /// <summary>
            /// Start time on the Now clock, which Age measures from.
            /// </summary>
            public double T0;
            /// <summary>
            /// Hard expiry time; WatchBeds stops the bed once now passes it.
            /// </summary>
            public double Max;
            public float FadeOut = 0.5f;
            public float Pitch = 1f;
            public double Age(double now) { return now - T0; }
            /// <summary>
            /// Soft expiry time, left at MaxValue when unused. Only the hum bed sets it, and each
            /// current-near pushes it to now + 6.
            /// </summary>
            public double Until = double.MaxValue;
            public Vector3? Pos;
            /// <summary>
            /// Head and Loop are filled by Chain; Dry and Wet are filled by HumStart.
            /// </summary>
            public OceanAudioVoice Head, Loop, Dry, Wet;
            /// <summary>
            /// Per-frame callback from WebUpdate, called with (bed, now, dt).
            /// </summary>
            public Action<Bed, double, float> Upd;
            /// <summary>
            /// Called with (bed, fade, now). When set, BedStop calls it instead of fading each
            /// voice, so the callback owns stopping every voice in the bed.
            /// </summary>
            public Action<Bed, float, double> OnStop;
            /// <summary>
            /// Shared by reference with each voice made through BedVoice, so one ramp fades the
            /// whole bed.
            /// </summary>
            public readonly OceanAudioParam Duck = new OceanAudioParam(1);
            public readonly OceanAudioParam Mod = new OceanAudioParam(1);
            public readonly OceanAudioParam Pan = new OceanAudioParam(0);
            public readonly List<OceanAudioVoice> Voices = new List<OceanAudioVoice>();
        }
        public IReadOnlyDictionary<string, Bed> Beds { get { return beds; } }
        /// <summary>
        /// Takes the minimum over all active duck factors, and returns 1 when there are none. With
        /// photo (0.6) and bestiary (0.25) both active, the result is 0.25.
        /// </summary>
        float DuckK()
        {
            float k = 1;
            foreach (float d in bedDuck.Values) k = Mathf.Min(k, d);
            return k;
        }
        /// <summary>
        /// A null factor removes that key's duck. All live beds are then ramped over 0.4 s to the
        /// new minimum, while beds created later start at it through Set in BedNew.
        /// </summary>
        void DuckBeds(string key, float? k)
        {
            if (k == null) bedDuck.Remove(key); else bedDuck[key] = k.Value;
            double now = Now;
            float bd = DuckK();
            foreach (Bed b in beds.Values) b.Duck.Ramp(bd, .4f, now);
        }
        public float BedDuck { get { return DuckK(); } }
        /// <summary>
        /// Stops any bed with this name over 0.12 s before replacing it. The default hard lifetime
        /// is 180 s. It bumps playSeq, so a pending action tick sees that something played.
        /// </summary>
        Bed BedNew(string name, double now)
        {
            BedStop(name, .12f);
            var b = new Bed { Name = name, T0 = now, Max = now + 180 };
            b.Duck.Set(DuckK()); beds[name] = b;
            playSeq++;
            return b;
        }
        /// <summary>
        /// Returns null when the bank has no entry or clip, and every caller checks for that. Tag
        /// and Event take the bed's name, and the bed's pitch is copied onto the source.
        /// </summary>
        OceanAudioVoice BedVoice(Bed b, string clipName, OceanAudioBus bus, Vector3? pos, double now)
        {
            OceanAudioEntry entry = OceanAudioBank.Get(clipName); AudioClip cx = OceanAudioBank.Clip(clipName);
            if (entry == null || !cx) return null;
            OceanAudioVoice v = voices.Make(entry, cx, bus, pos, now);
            v.Tag = b.Name; v.Event = b.Name;
            v.Duck = b.Duck; v.Src.pitch = b.Pitch;
            b.Voices.Add(v); return v;
        }
        /// <summary>
        /// Starts the head clip 50 ms ahead on the DSP clock, and schedules the loop clip to begin
        /// exactly when the head ends. gd is the head's length divided by pitch: 44100 samples at
        /// 44100 Hz with pitch 1.1 gives about 0.909 s, so the loop starts at dsp + 0.959. When the
        /// head clip is missing, the loop is not started either.
        /// </summary>
        void Chain(Bed b, string head, string loop, double now)
        {
            // Both schedules are computed from this single reading, so the gap between head and
            // loop is exact.
            double dsp = AudioSettings.dspTime;
            OceanAudioVoice g = BedVoice(b, head, fx, null, now);
            if (g != null)
            {
                AudioClip cx = g.Src.clip;
                double gd = (cx.samples / (double)cx.frequency) / b.Pitch;
                // Chain starts its sources with PlayScheduled rather than voices.Play, so it sets
                // the volume, Started flag and Start/End times on the Now clock itself.
                g.Src.volume = Mathf.Clamp01(g.Volume);
                g.Src.PlayScheduled(dsp + .05);
                g.Started = true; g.Start = now; g.End = now + .05 + gd + .05;
                b.Head = g; Played?.Invoke(b.Name, head);
                OceanAudioVoice loopVoice = BedVoice(b, loop, fx, null, now);
                if (loopVoice != null)
                {
                    loopVoice.Src.loop = true; loopVoice.Src.volume = Mathf.Clamp01(loopVoice.Volume);
                    loopVoice.Src.PlayScheduled(dsp + .05 + gd);
                    loopVoice.Started = true; loopVoice.Start = now + .05 + gd; b.Loop = loopVoice;
                }
            }
        }
        /// <summary>
        /// Does nothing for an unknown name. The bed is removed from beds before it stops, so
        /// nothing that runs during stopping finds it again. A null fade means the bed's own
        /// FadeOut.
        /// </summary>
        public void BedStop(string name, float? fade = null)
        {
            Bed b; if (!beds.TryGetValue(name, out b)) return;
            beds.Remove(name); double now = Now;
            float f = fade ?? b.FadeOut;
            if (b.OnStop != null) { b.OnStop(b, f, now); return; }
            foreach (OceanAudioVoice v in b.Voices) voices.Stop(v, f, now);
        }
        public void StopBeds(float fade)
        {
            // The keys are copied first because BedStop removes entries from beds.
            foreach (string name in new List<string>(beds.Keys)) BedStop(name, fade);
        }
        /// <summary>
        /// Stops every bed while muted or outside the "play" stage. Otherwise it stops each bed
        /// past its Until or Max. Names are collected first so that beds is not modified while it
        /// is being iterated.
        /// </summary>
        void WatchBeds(double now, string stage)
        {
            if (beds.Count == 0) return;
            bool off = muted || stage != "play";
            List<string> kill = null;
            foreach (Bed b in beds.Values)
                if (off || now > b.Until || now > b.Max) (kill != null ? kill : kill = new List<string>()).Add(b.Name);
            if (kill != null) foreach (string n in kill) BedStop(n);
        }
        /// <summary>
        /// When a hum bed already exists, the call only refreshes its id and 6 s deadline, and its
        /// position when one is given, so the hum fades 6 s after the last current-near. A new hum
        /// gets a positional dry voice on fx and a 2D wet voice on master, both looping and fading
        /// in from 0 over 1.4 s.
        /// </summary>
        void HumStart(Vector3? pos, string id, double now)
        {
            Bed h;
            if (beds.TryGetValue("hum", out h))
            {
                if (pos != null) h.Pos = pos; h.Id = id;
                h.Until = now + 6;
                return;
            }
            Bed b = BedNew("hum", now);
            b.Pos = pos; b.Id = id; b.Until = now + 6; b.FadeOut = Fade;
            OceanAudioEntry e = OceanAudioBank.Get("current-hum");
            // Falls back to the camera position so the dry voice still has a place to sit.
            Vector3 p = pos ?? CameraPos;
            // Gain comes from the entry's spatial factor at distance p. With no position the
            // factor is 1, so the hum plays at full gain with centre pan.
            float mod = e != null ? e.Gain(pos != null ? V(p, e.Ref, e.Max) : 1) : 1;
            b.Mod.Set(mod);
            b.Pan.Set(pos != null ? Pan(p) : 0);
            b.Dry = BedVoice(b, "current-hum", fx, p, now);
            b.Wet = BedVoice(b, "current-hum.wet", master, null, now);
            foreach (OceanAudioVoice v in b.Voices)
            {
                v.Src.loop = true; v.Env.Set(0); v.Env.Ramp(1, 1.4f, now);
                voices.Play(v, now);
            }
            // The wet voice is not positional, so its distance gain and stereo pan are applied by
            // hand through Extra and panStereo.
            if (b.Wet != null) { b.Wet.Extra = b.Mod.Value; b.Wet.Src.panStereo = b.Pan.Value; }
            Played?.Invoke("current-near", "current-hum");
            // Each frame this moves the dry source to the bed's position and retargets Mod and Pan
            // over 0.25 s. Pan is stepped here, while Mod is stepped in Step.
            b.Upd = (bed, _t, _dt) =>
            {
                Vector3 pp = bed.Pos ?? CameraPos;
                if (bed.Dry != null && bed.Dry.Src) bed.Dry.Src.transform.position = pp;
                if (e != null)
                {
                    bed.Mod.Target(e.Gain(bed.Pos != null ? V(pp, e.Ref, e.Max) : 1), .25f);
                    bed.Pan.Target(bed.Pos != null ? Pan(pp) : 0, .25f);
                }
                bed.Pan.Step(_t, _dt);
                if (bed.Wet != null && bed.Wet.Src) { bed.Wet.Extra = bed.Mod.Value; bed.Wet.Src.panStereo = bed.Pan.Value; }
            };
        }
        /// <summary>
        /// A repeated current-enter only updates the id of the existing ride bed. A new ride lives
        /// at most 240 s. Its Upd scales all its voices from 0.8 to 1.0 with player speed, reaching
        /// full at 24 units/s; at 12 units/s, k = 0.5 gives 0.9.
        /// </summary>
        void RideStart(string id, double now)
        {
            Bed b;
            if (beds.TryGetValue("ride", out b)) { b.Id = id; return; }
            b = BedNew("ride", now); b.Id = id;
            b.FadeOut = .7f; b.Max = now + 240;
            Chain(b, "current-ride__start", "current-ride__loop", now);
            b.Upd = (bed, _t, _dt) =>
            {
                float k = Mathf.Min(1, Ctx.PlayerVel.magnitude / 24f);
                bed.Mod.Target(.8f + .2f * k, .3f);
                foreach (OceanAudioVoice v in bed.Voices) v.Extra = bed.Mod.Value;
            };
        }
        /// <summary>
        /// Turbo already running only has its hard lifetime pushed to now + 90.
        /// </summary>
        void TurboStart(double now)
        {
            Bed b;
            if (beds.TryGetValue("turbo", out b)) { b.Max = now + 90; return; }
            b = BedNew("turbo", now); b.FadeOut = .55f; b.Max = now + 90;
            // With no player or fish, speed defaults to 7, so k = min(1, 13.3/20) = 0.665 and
            // pitch = (80 + 9.31)/89.31 = 1.0. Once speed is about 10.53 or more, k = 1 and pitch
            // is about 1.0525.
            float k = Mathf.Min(1, (Ctx.Player?.Fish?.Speed ?? 7) * 1.9f / 20f);
            b.Pitch = (80f + 14 * k) / 89.31f;
            Chain(b, "turbo-engine__start", "turbo-engine__loop", now);
            // Ignores the requested fade and cuts every voice in 40 ms. It then plays a 2D release
            // tail at the bed's pitch and current duck, and its End comes from clip length divided
            // by pitch.
            b.OnStop = (bed, fade_, t) =>
            {
                foreach (OceanAudioVoice v in bed.Voices) voices.Stop(v, .04f, t);
                OceanAudioVoice g = Start2D("turbo", "turbo-engine__release", bed.Duck.Value, 0, fx);
                if (g != null) { g.Src.pitch = bed.Pitch; g.End = t + g.Src.clip.length / bed.Pitch + .05; }
            };
        }
        /// <summary>
        /// Clip names handed to OceanAudioBank.Warm at the end of Init.
        /// </summary>
        static readonly string[] Hot = {
            "amb__orbit", "amb__surface", "amb__underwater", "swim", "underwater__enter", "air-low",
            "treasure-open__chest", "treasure-open__safe", "relic-collected", "quest-update",
            "zone__district", "zone__open-ocean",
            "gull__1", "gull__2", "gull__3",
            "amb-bubbles__1", "amb-bubbles__2", "amb-bubbles__3", "amb-bubbles__4",
        };
        /// <summary>
        /// Live beds keyed by name.
        /// </summary>
        readonly Dictionary<string, Bed> beds = new Dictionary<string, Bed>();
        /// <summary>
        /// Active duck factors keyed by their source, for example "photo" or "bestiary".
        /// </summary>
        readonly Dictionary<string, float> bedDuck = new Dictionary<string, float>();

        /// <summary>
        /// Maps each event name to its wrapped handler, so Test can call a handler directly without
        /// going through the bus.
        /// </summary>
        readonly Dictionary<string, Action<object>> hooks = new Dictionary<string, Action<object>>();
        /// <summary>
        /// Invocation count per event name, set to 0 when the handler is registered.
        /// </summary>
        public readonly Dictionary<string, int> Hits = new Dictionary<string, int>();
        public Action<object> Hook(string name)
        {
            Action<object> f;
            return hooks.TryGetValue(name, out f) ? f : null;
        }
        public IEnumerable<string> HookedEvents { get { return hooks.Keys; } }
        /// <summary>
        /// The wrapper increments Hits before calling the handler. Registering a name again
        /// replaces its hooks entry and resets its count.
        /// </summary>
        void On(string name, Action<object> fn)
        {
            Action<object> wrap = d => { int c; Hits[name] = Hits.TryGetValue(name, out c) ? c + 1 : 1; fn(d); };
            hooks[name] = wrap;
            Hits[name] = 0;
            OceanBus.On(name, wrap);
        }
        /// <summary>
        /// Compares the payload's string field with value; Str's result for a missing field decides
        /// the outcome.
        /// </summary>
        static bool Is(object d, string field, string value) { return OceanAudioPayload.Str(d, field) == value; }
        /// <summary>
        /// True unless the field reads as false, so a payload with no "open" or "on" field counts
        /// as open or on.
        /// </summary>
        static bool NotFalse(object d, string field) { return OceanAudioPayload.Bool(d, field) != false; }
        string Stage { get { return Ctx.Stage; } }
        void Hooks()
        {
            // Payload is the stage name. Orbit and descent force the orbit zone at once, and any
            // stage other than "play" fades out all beds over 0.4 s.
            On("stage", d =>
            {
                string st = d as string;
                if (st == Orbit || st == "descent") SetZone(Orbit, Now);
                if (st != "play") StopBeds(.4f);
            });
            // Reacts only to a true bool, and only during the plunge or play stages. It is skipped
            // within 0.7 s of a jump landing. It records splashAt, which JumpLand reads to pick
            // the "soft" tier.
            On(UnderwaterZone, d =>
            {
                if (!(d is bool) || !(bool)d) return;
                if (Stage != "plunge" && Stage != "play") return;
                if (Now - landAt < .7) return;
                splashAt = Now;
                Play(UnderwaterZone, "underwater__enter");
            });
            On("treasure-open", d => Play("treasure-open", Is(d, "kind", "safe") ? "treasure-open__safe" : "treasure-open__chest"));
            On("relic-collected", d => Play("relic-collected", "relic-collected"));
            On("quest-update", d => Play("quest-update", "quest-update"));
            // Setting heartT to 0 makes WebUpdate play the first heartbeat on its next pass, then
            // every 0.95 s while airLow holds.
            On("air-low", d => { airLow = true; heartT = 0; });
            On("air-empty", d => { airLow = true; Play("air-empty", "air-low"); });
            On("air-ok", d => { airLow = false; });
            On("air-refilled", d => { airLow = false; });
            On("shark-near", d => Play("shark-near", "shark-near"));
            // The rate-limit key includes the turret index, so each turret is limited to one shot
            // per 0.15 s on its own.
            On("turret-fire", d => { if (Every("fire" + Idx(d, "i"), .15f)) PlayAt("turret-fire", Is(d, "kind", "charge") ? "turret-fire__charge" : "turret-fire__cannon", OceanAudioPayload.Pos(d)); });
            On("turret-splash", d => { if (Every("spl", .08f)) PlayAt("turret-splash", Is(d, "kind", "charge") ? "turret-splash__charge" : "turret-splash__shell", OceanAudioPayload.Pos(d)); });
            On("turret-hit", d => Play("turret-hit", "turret-hit"));
            On("fortress-zone", d =>
            {
                // Entering and leaving use separate keys: the entry sound plays at most every 4 s
                // and the exit sound at most every 2 s.
                if (OceanAudioPayload.Truthy(d, "inZone")) { if (Every("klax", 4f)) Play("fortress-zone", "fortress-zone__enter"); }
                else if (Every("clear", 2f)) Play("fortress-zone", "fortress-zone__exit");
            });
            // A missing or empty district id selects the open-ocean clip.
            On("zone", d => { if (Stage == "play" && Every("zone", 3f)) Play("zone", string.IsNullOrEmpty(OceanAudioPayload.Str(d, "id")) ? "zone__open-ocean" : "zone__district"); });
            On("whale-sing", d => { if (Every("whale", 2)) PlayAt("whale-sing", "whale-sing", OceanAudioPayload.Pos(d)); });
            On("diver-alert", d => { if (Every("diver", .8f)) PlayAt("diver-alert", "diver-alert", OceanAudioPayload.Pos(d)); });
            On("diver-net-fire", d => { if (Every("net" + Idx(d, "i"), .25f)) PlayAt("diver-net-fire", "diver-net-fire", OceanAudioPayload.Pos(d)); });
            On("diver-net-hit", d => { if (Every("nethit", .6f)) Play("diver-net-hit", "diver-net-hit"); });
            On("diver-lost", d => { if (Every("dlost", 3f)) Play("diver-lost", "diver-lost"); });
            On("shells", d =>
            {
                float delta = OceanAudioPayload.Num(d, "delta") ?? 0f;
                // One clip step per 8 shells, clamped to 1..6. A delta of 20 gives ceil(2.5) = 3,
                // so "shells__3"; a delta of 100 clamps to "shells__6". A delta of zero or less
                // plays nothing.
                if (delta > 0 && Every("shells", .12f)) Play("shells", "shells__" + Mathf.Clamp(Mathf.CeilToInt(delta / 8), 1, 6));
            });
            On("upgrade", d => { if (Every("upg", .8f)) Play("upgrade", "upgrade"); });
            // Any hub other than "home" selects the market ambience, while a missing hub selects
            // home.
            On("atoll-open", d => { string hub = OceanAudioPayload.Str(d, "hub"); SetAtoll(true, hub != null && hub != "home", Now); });
            // Passes the current market flag, but SetAtoll clears it because on is false.
            On("atoll-close", d => SetAtoll(false, atollMarket, Now));
            On("weather", d =>
            {
                // Accepts either a bare string or an object with a "state" field. Unknown or
                // unchanged states are ignored, and a change crossfades the weather beds over 4 s.
                string s = d as string ?? OceanAudioPayload.Str(d, "state");
                if (s == null || Array.IndexOf(Weathers, s) < 0 || s == weatherState) return;
                weatherState = s; ApplyWeather(4f, Now);
            });
            On("lightning", d =>
            {
                if (!Every("bolt", .3f)) return;
                Thunder(d);
            });
            // The random pan lies in [-0.3, 0.3).
            On("storm-warning", d => { if (Every("warn", 5)) Play("storm-warning", "storm-warning", 1, 0, Rand() * .6f - .3f); });
            On("dolphin-jump", d => { if (Every("djump", .3f)) PlayAt("dolphin-jump", "dolphin-jump", OceanAudioPayload.Pos(d)); });
            On("dolphin-click", d => { if (Every("dclick", .35f)) PlayAt("dolphin-click", "dolphin-click__" + (1 + rng.Next(3)), OceanAudioPayload.Pos(d)); });
            On("story-fragment", d => { if (Every("frag", 1)) Play("story-fragment", "story-fragment"); });
            On("story-chapter", d =>
            {
                // Chapters cycle through four clips: n = 5 gives "story-chapter__1" and n = 6
                // gives "__2". Values below 1 count as 1.
                int n = Mathf.Max(1, (int)(OceanAudioPayload.Num(d, "n") ?? 1));
                if (Every("chap", 2)) Play("story-chapter", "story-chapter__" + ((n - 1) % 4 + 1));
            });
            On("story-finale", d =>
            {
                // At most once per 30 s. finaleUntil = now + 28.05 makes WebUpdate duck the fx bus
                // until that time.
                if (!Every("finale", 30)) return;
                Play("story-finale", "story-finale");
                finaleUntil = Now + .05 + 28;
            });
            On("ability", d =>
            {
                string id = OceanAudioPayload.Str(d, "id");
                if (id == "dash")
                {
                    // Builds the clip name from parts: variant shield with freed true gives
                    // "ability__dash-shield-freed".
                    if (Every("n:dash", .25f)) Play("ability", "ability__dash" + (Is(d, "variant", "shield") ? "-shield" : "") + (OceanAudioPayload.Truthy(d, "freed") ? "-freed" : ""));
                }
                else if (id == "echo")
                {
                    // A radius of 90 or more selects the larger echo clip, and a missing radius
                    // counts as 60.
                    if (Every("n:echo", .5f)) Play("ability", (OceanAudioPayload.Num(d, "radius") ?? 60) >= 90 ? "ability__echo-r90" : "ability__echo-r60");
                }
                else if (id == "glow")
                {
                    if (Every("n:glow", .2f)) Play("ability", OceanAudioPayload.Truthy(d, "on") ? "ability__glow-on" : "ability__glow-off");
                }
                else if (id == "jump")
                {
                    // Recorded even when the sound is rate-limited, because JumpLand uses it for
                    // hang time.
                    jumpAt = Now;
                    // Volume runs from 0.7 to 1.0 with speed relative to 1.1 × fish speed. With
                    // speed 9 and the default fish speed 8, 9/8.8 caps at 1, giving 1.0.
                    if (Every("n:jump", .3f)) Play("ability", Is(d, "variant", "glide") ? "ability__glide" : "ability__jump",
                        .7f + .3f * Mathf.Min(1f,
                            (OceanAudioPayload.Num(d, "speed") ?? 0) / ((Ctx.Player?.Fish?.Speed ?? 8) * 1.1f)));
                }
            });
            On("echo-ping", d => { if (Every("n:eping", .5f)) EchoBlips(d); });
            On("jump-flip", d => { if (Every("n:flip", .3f)) Play("jump-flip", "jump-flip"); });
            On("jump-land", d => { if (Every("n:land", .25f)) JumpLand(d); });
            // volK = min(1, 0.5 + n/60), and small gains are divided by 0.817. n = 25 uses the big
            // clip at about 0.917, while n = 10 uses the small clip at 0.667/0.817 ≈ 0.816. A
            // missing n counts as 1, and n ≤ 0 plays nothing.
            On("xp", d =>
            {
                float n = OceanAudioPayload.Num(d, "n") ?? 1;
                if (n > 0 && Every("n:xp", 1.4f))
                {
                    bool big = n >= 20;
                    Play("xp", big ? "xp__big" : "xp__small",
                        Mathf.Min(1f, .5f + n / 60f) /
                        (big ? 1f : .817f));
                }
            });
            On("level-up", d => { if (Every("n:lvl", 2.5f)) { lvlAt = Now; Play("level-up", "level-up"); } });
            // When level-up played within the last 2.4 s, the rider sound waits 2.3 s so the two
            // do not overlap.
            On("rider-level", d => { if (Every("n:rider", 2)) Play("rider-level", "rider-level", 1, Now - lvlAt < 2.4 ? 2.3f : 0); });
            On("skills-panel", d => { if (Every("n:skills", .12f)) Play("skills-panel", NotFalse(d, "open") ? "skills-panel__open" : "skills-panel__close"); });
            // Turbo actions are ignored here. The click is deferred to LateTick and plays only if
            // playSeq is unchanged by then, that is if nothing else played or started a bed after
            // this handler.
            On("action", d =>
            {
                if (Is(d, "id", "turbo")) return;
                int seq = playSeq;
                afterHandlers.Add(() => { if (playSeq == seq && Every("n:act", .06f)) Play("action", "action__tick"); });
            });
            On("race-open", d => { if (Every("n:ropen", .5f)) Play("race-open", "race-open"); });
            // The key includes the count, so 3, 2 and 1 do not suppress each other. Any n ≤ 0,
            // including a missing n, plays the go sound.
            On("race-countdown", d => { float n = OceanAudioPayload.Num(d, "n") ?? 0; if (Every("n:cd" + Fmt(n), .5f)) Play("race-countdown", n > 0 ? "race-countdown__tick" : "race-countdown__go"); });
            On("race-start", d => { if (Every("n:rstart", 1)) Play("race-start", "race-start"); });
            On("race-gate", d => { if (Every("n:gate", .08f)) Play("race-gate", GateClip(d)); });
            On("race-miss", d => { if (Every("n:miss", .8f)) Play("race-miss", "race-miss"); });
            On("race-finish", d =>
            {
                // Unknown or missing medals become "none", and a record appends "-record", so gold
                // with a record gives "race-finish__gold-record".
                if (!Every("n:fin", 1.5f)) return;
                string md = OceanAudioPayload.Str(d, "medal");
                if (md != "gold" && md != "silver" && md != "bronze") md = "none";
                Play("race-finish", "race-finish__" + md + (OceanAudioPayload.Truthy(d, "record") ? "-record" : ""));
            });
            On("race-abort", d => { if (Every("n:abort", 1)) Play("race-abort", "race-abort"); });
            On("photo-mode", d =>
            {
                bool open = NotFalse(d, "on");
                // Photo mode ducks beds to 0.6, and turning it off removes that duck.
                DuckBeds("photo", open ? (float?).6f : null);
                if (Every("n:pmode", .2f)) Play("photo-mode", open ? "photo-mode__on" : "photo-mode__off");
            });
            On("photo-shutter", d => { if (Every("n:shut", .12f)) Play("photo-shutter", "photo-shutter"); });
            On("photo", d =>
            {
                if (!Every("n:photo", .3f)) return;
                // Star count falls back to "quality" and then 1, clamped to 1..3. isNew takes
                // priority over isBest for the suffix.
                int stars = Mathf.Clamp((int)(OceanAudioPayload.Num(d, "stars") ?? OceanAudioPayload.Num(d, "quality") ?? 1), 1, 3);
                Play("photo", "photo__" + stars + (OceanAudioPayload.Truthy(d, "isNew") ? "-new" : OceanAudioPayload.Truthy(d, "isBest") ? "-best" : ""));
            });
            On("bestiary-open", d =>
            {
                bool open = NotFalse(d, "on");
                // The bestiary ducks beds much harder, to 0.25.
                DuckBeds("bestiary", open ? (float?).25f : null);
                if (Every("n:book", .15f)) Play("bestiary-open", open ? "bestiary-open__on" : "bestiary-open__off");
            });
            // Plays 0.9 s after the event.
            On("bestiary-milestone", d => { if (Every("n:ms", 2)) Play("bestiary-milestone", "bestiary-milestone", 1, .9f); });
            On("hub-arrive", d =>
            {
                string hub = OceanAudioPayload.Str(d, "hub");
                // Arriving at a market hub switches the atoll into market mode when it is not
                // already, but arriving home never switches it back.
                bool hubMarket = hub != null && hub != "home";
                if (hubMarket && !atollMarket) SetAtoll(true, true, Now);
                if (OceanAudioPayload.Truthy(d, "first") && Every("n:welcome", 3)) Play("hub-arrive", hubMarket ? "hub-arrive__market" : "hub-arrive__home");
            });
            On("contract-accept", d => { if (Every("n:cacc", .3f)) Play("contract-accept", "contract-accept"); });
            On("contract-done", d => { if (Every("n:cdone", .8f)) Play("contract-done", "contract-done"); });
            On("contract-cancel", d => { if (Every("n:ccan", .3f)) Play("contract-cancel", "contract-cancel"); });
            On("cargo-hook", d => { if (Every("n:hook", .6f)) Play("cargo-hook", "cargo-hook"); });
            On("cargo-drop", d => { if (Every("n:drop", .5f)) PlayAt("cargo-drop", "cargo-drop", OceanAudioPayload.Pos(d)); });
            On("photo-sold", d => { if (Every("n:psold", .3f)) Play("photo-sold", "photo-sold"); });
            On("net-ward", d => { if (Every("n:ward", 1)) Play("net-ward", "net-ward"); });
            // skinBuyAt suppresses the skin-change sound that arrives within 0.5 s after a
            // purchase.
            On("skin-bought", d =>
            {
                skinBuyAt = Now;
                if (Every("n:sbuy", .3f)) Play("skin-bought", "skin-bought");
            });
            On("skin-change", d => { if (Now - skinBuyAt > .5 && Every("n:skin", .15f)) Play("skin-change", "skin-change"); });
            // The hum starts only when unmuted, in play, and not already riding a current.
            On("current-near", d => { if (!muted && Stage == "play" && !beds.ContainsKey("ride")) HumStart(OceanAudioPayload.Pos(d), OceanAudioPayload.Str(d, "id"), Now); });
            // The discovery chime waits until LateTick and is dropped if a current-enter arrives
            // first and bumps enterSeq.
            On("current-discover", d => { int seq = enterSeq; afterHandlers.Add(() => { if (enterSeq == seq && Every("n:disc", 2)) Play("current-discover", "current-discover"); }); });
            On("current-enter", d =>
            {
                // enterSeq is bumped and the hum stopped even when muted, so a pending discovery
                // chime is cancelled either way.
                enterSeq++; BedStop("hum", .3f);
                if (muted || Stage != "play") return;
                // The enter sting plays only when no ride bed exists, so re-entering mid-ride is
                // silent.
                if (!beds.ContainsKey("ride") && Every("n:cin", .4f)) Play("current-enter", "current-enter");
                RideStart(OceanAudioPayload.Str(d, "id"), Now);
            });
            // The ride bed is stopped whatever the rate limit, and only the sting is rate-limited.
            On("current-exit", d => { BedStop("ride", .7f); if (Every("n:cout", .4f)) Play("current-exit", OceanAudioPayload.Truthy(d, "early") ? "current-exit__early" : "current-exit__normal"); });
            On("turbo", d =>
            {
                // Turning on plays the start sting only when turbo was not already running.
                // Turning off stops the bed through its OnStop release, and plays the off sting
                // only if a bed existed.
                if (OceanAudioPayload.Truthy(d, "on"))
                {
                    if (muted || Stage != "play") return;
                    if (!beds.ContainsKey("turbo") && Every("n:turbo", .15f)) Play("turbo", "turbo__on");
                    TurboStart(Now);
                }
                else
                {
                    bool was = beds.ContainsKey("turbo");
                    BedStop("turbo", .55f);
                    if (was) Play("turbo", "turbo__off");
                }
            });
            On("dolphin-escort", d => { if (Every("n:esc", 2)) Play("dolphin-escort", NotFalse(d, "on") ? "dolphin-escort__on" : "dolphin-escort__off"); });
            On("met-barry", d => { if (Every("n:barry", 20)) Play("met-barry", "met-barry"); });
            On("story-journal", d => { if (Every("n:jr", .15f)) Play("story-journal", NotFalse(d, "open") ? "story-journal__open" : "story-journal__close"); });
            // A bool payload sets the mute state, and any other payload toggles it.
            On("mute-toggle", d => { if (d is bool) SetMuted((bool)d); else ToggleMute(); });
        }
        /// <summary>
        /// Raised with the event name and clip name for each sound started. Chain raises it with
        /// the bed name and head clip, and a new hum raises it with "current-near".
        /// </summary>
        public event Action<string, string> Played;
        /// <summary>
        /// The invariant culture keeps rate-limit keys the same on every locale, for example "0.5"
        /// and never "0,5".
        /// </summary>
        static string Fmt(float n) { return n.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        static string Idx(object d, string field) { return Fmt(OceanAudioPayload.Num(d, field) ?? 0); }
        /// <summary>
        /// A zero position with no positive "dist" is treated as no position. Distance prefers
        /// "dist", then the distance from the camera, then 800. The delay is dist/340 capped at 6
        /// s, so 680 gives a 2 s delay with the mid clip. Distances below 350 are near, below 900
        /// mid, and the rest far.
        /// </summary>
        void Thunder(object d)
        {
            Vector3? pos = OceanAudioPayload.Pos(d);
            float? raw = OceanAudioPayload.Num(d, "dist");
            if (pos != null && pos.Value == Vector3.zero && !(raw > 0)) pos = null;
            float dist = raw > 0 ? raw.Value : (pos != null ? Vector3.Distance(pos.Value, CameraPos) : 800);
            float lag = Mathf.Min(6f, Mathf.Max(0, dist / 340f));
            string name = dist < 350 ? "lightning__near" : dist < 900 ? "lightning__mid" : "lightning__far";
            Play("lightning", name, 1, lag, pos != null ? .6f * Pan(pos.Value) : 0);
        }
        /// <summary>
        /// Adds up to 6 blips per kind in the order treasure, fragment, relic, creature. It pads
        /// with "other" up to min(6, count), then plays at most 6 in total. The sample payload
        /// gives 5 blips, delayed from 0.35 + 1.3·√(1/6) ≈ 0.88 s up to 0.35 + 1.3·√(5/6) ≈ 1.54 s.
        /// </summary>
        void EchoBlips(object d)
        {
            object kinds = OceanAudioPayload.Get(d, "kinds");
            var beeps = new List<string>();
            foreach (string k in new[] { "treasure", "fragment", "relic", "creature" })
            {
                int n = Mathf.Min(6, (int)(kinds != null ? OceanAudioPayload.Num(kinds, k) ?? 0 : 0));
                for (int x = 0; x < n; x++) beeps.Add(k);
            }
            int shown = (int)(OceanAudioPayload.Num(d, "count") ?? 0);
            while (beeps.Count < Mathf.Min(6, shown)) beeps.Add("other");
            int total = Mathf.Min(6, beeps.Count);
            for (int i = 0; i < total; i++)
                Play("echo-ping", "echo-ping__" + beeps[i], 1, .35f + 1.3f * Mathf.Sqrt((i + 1f) / (total + 1)));
        }
        /// <summary>
        /// Hold is the time since the jump, capped at 2.5 s, or 0.8 when the jump was more than 6 s
        /// ago. Speed comes from the payload or the horizontal velocity. score = 0.3 + 0.25·hold +
        /// 0.35·min(1.2, spd/maxv), clamped to 0.35..1.2 and scaled by 0.75 when gliding. With hold
        /// 1 and spd = maxv, score 0.9 gives "medium" at volK 0.9/0.8 = 1.125.
        /// </summary>
        void JumpLand(object d)
        {
            double now = Now;
            Vector3 vel = Ctx.PlayerVel;
            float spd = OceanAudioPayload.Num(d, "speed") ?? new Vector2(vel.x, vel.z).magnitude;
            float maxv = (Ctx.Player?.Fish?.Speed ?? 8) * 1.2f;
            float hold = now - jumpAt < 6 ? Mathf.Min(2.5f, (float)(now - jumpAt)) : .8f;
            float score = Mathf.Clamp(.3f + .25f * hold + .35f * Mathf.Min(1.2f, spd / maxv), .35f, 1.2f);
            if (OceanAudioPayload.Truthy(d, "glide")) score *= .75f;
            // Blocks the underwater__enter sound for the next 0.7 s.
            landAt = now;
            // A splash within the last 0.5 s overrides the score and selects "soft".
            string tier = now - splashAt < .5 ? "soft" :
                score < .6f ? "light" : score < 1f ? "medium" :
                "heavy";
            float rel = tier == "light" ? .45f : tier == "heavy" ? 1.2f : .8f;
            PlayAt("jump-land", "jump-land__" + tier, OceanAudioPayload.Pos(d),
                score / rel);
        }
        /// <summary>
        /// Maps progress i/(n−1) onto steps 0..8, rounding to nearest. For i = 3 and n = 8, 3/7·8 =
        /// 3.43 rounds to 3, and delta −0.4 gives "race-gate__3-ahead". A delta of 0 counts as
        /// ahead, no delta adds no suffix, and n ≤ 1 gives step 8.
        /// </summary>
        static string GateClip(object d)
        {
            float i = OceanAudioPayload.Num(d, "i") ?? 0;
            float n = OceanAudioPayload.Num(d, "n") ?? 1;
            float? delta = OceanAudioPayload.Num(d, "delta");
            int step = (int)Math.Floor(Mathf.Clamp01(n > 1 ? i / (n - 1) : 1) * 8f + .5);
            return "race-gate__" + step + (delta != null ? (delta > 0 ? "-behind" : "-ahead") : "");
        }
        /// <summary>
        /// Registers the system with OceanSystems during subsystem registration, before the first
        /// scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() { OceanSystems.Register<OceanAudio>(900); }
        float Rand() { return (float)rng.NextDouble(); }
        static Sample S(string name, string ev, Func<OceanAudio, object> payload)
        { return new Sample { Name = name, Event = ev, Payload = payload }; }
        /// <summary>
        /// A fixed payload is wrapped in a function that returns the same object on every call.
        /// </summary>
        static Sample S(string name, string ev, object payload = null)
        { return new Sample { Name = name, Event = ev, Payload = _ => payload }; }
        /// <summary>
        /// Point d units in front of and side units to the right of the camera, or of the listener
        /// when there is no camera. It is the origin when neither exists.
        /// </summary>
        public Vector3 Ahead(float d = 12, float side = 0)
        {
            Transform t = CameraTransform;
            return t != null ? t.position + t.forward * d + t.right * side : Vector3.zero;
        }
        public sealed class Sample
        {
            public string Name;
            public string Event;
            public Func<OceanAudio, object> Payload;
        }
        public static IEnumerable<string> TestNames
        { get { foreach (Sample s in Samples) yield return s.Name; } }
        /// <summary>
        /// Looks for an exact name first, then for the first sample starting with "name:", so
        /// "photo-mode" finds "photo-mode:on". Unknown names are sent as raw events. All rate
        /// limits are cleared first so the sound cannot be suppressed. A registered hook is called
        /// directly, otherwise the event is emitted on the bus. Returns the event name used.
        /// </summary>
        public string Test(string name, object payload = null)
        {
            Sample sample = null;
            foreach (Sample s in Samples) if (s.Name == name) { sample = s; break; }
            if (sample == null) foreach (Sample s in Samples) if (s.Name.StartsWith(name + ":", StringComparison.Ordinal)) { sample = s; break; }
            string ev = sample != null ? sample.Event : name;
            object data = payload ?? (sample != null ? sample.Payload(this) : null);
            ResetRateLimits();
            Action<object> fn = Hook(ev);
            if (fn != null) fn(data);
            else OceanBus.Emit(ev, data);
            return ev;
        }
        public float MuffleHz { get { return muffle.Value; } }
        public float FxGain { get { return fx.Gain.Value; } }
        public float MuteGainValue { get { return muteGain.Value; } }
        public float AtollGain { get { return atollBus.Gain.Value; } }
        /// <summary>
        /// 0 for a zone name that has no layer bus.
        /// </summary>
        public float LayerGain(string z) { OceanAudioBus b; return layers.TryGetValue(z, out b) ? b.Gain.Value : 0; }
        /// <summary>
        /// Envelope of the named weather bed, or 0 when its clip was missing at Init.
        /// </summary>
        public float WeatherGain(string bed) { OceanAudioVoice v; return weatherBeds.TryGetValue(bed, out v) ? v.Env.Value : 0; }
        public float SwimVolume { get { return swim != null ? swim.Volume : 0; } }
        /// <summary>
        /// 0 before Init has created the voice pool.
        /// </summary>
        public int VoiceCount { get { return voices != null ? voices.Active.Count : 0; } }
        public IReadOnlyList<OceanAudioVoice> Voices { get { return voices.Active; } }
        public OceanAudioMaster Master { get { return masterFx; } }
        public AudioLowPassFilter Muffle { get { return lowpass; } }
        public int PlaySeq { get { return playSeq; } }
        OceanAudioVoices voices;
        /// <summary>
        /// fx, atollBus and the three layer buses are all children of master.
        /// </summary>
        OceanAudioBus master, fx, atollBus;
        readonly Dictionary<string, OceanAudioBus> layers = new Dictionary<string, OceanAudioBus>();
        AudioListener listener;
        AudioLowPassFilter lowpass;
        OceanAudioMaster masterFx;
        static readonly string[] Zones =  { Orbit, SurfaceZone, UnderwaterZone };
        static readonly string[] Weathers = { "calm", "breeze", "rain", "storm" };
        /// <summary>
        /// The part after "__" is what ApplyWeather matches against the weather state.
        /// </summary>
        static readonly string[] WeatherBedNames = { "weather-wind__breeze", "weather-wind__rain", "weather-wind__storm", "weather-rain__rain", "weather-rain__storm" };
        /// <summary>
        /// muffle is the low-pass cutoff in Hz, and 18000 leaves it effectively open. muteGain
        /// ramps between 0 and 1.
        /// </summary>
        readonly OceanAudioParam muffle = new OceanAudioParam(18000), muteGain = new OceanAudioParam(1);
        /// <summary>
        /// atollMk crossfades from the home ambience at 0 to the market one at 1. swimFreq becomes
        /// the swim bed's pitch in Step.
        /// </summary>
        readonly OceanAudioParam atollMk = new OceanAudioParam(0), swimGain = new OceanAudioParam(0), swimFreq = new OceanAudioParam(400);
        readonly Dictionary<string, OceanAudioVoice> layerBeds = new Dictionary<string, OceanAudioVoice>();
        readonly Dictionary<string, OceanAudioVoice> weatherBeds = new Dictionary<string, OceanAudioVoice>();
        /// <summary>
        /// zone is the active zone, and cand is the candidate that must hold for 0.25 s before
        /// SetZone applies it.
        /// </summary>
        string zone, cand;
        float candT, heartT;
        /// <summary>
        /// duck records whether the finale fx duck is currently applied.
        /// </summary>
        bool airLow, atollOn, atollMarket, duck, muted;
        double finaleUntil;
        int playSeq, enterSeq;
        /// <summary>
        /// When set, Tick returns at once, freezing every parameter and scheduler.
        /// </summary>
        public bool QaFreeze;
        /// <summary>
        /// Starting far in the past keeps Fading false until the first zone change.
        /// </summary>
        double zoneAt = -99;
        /// <summary>
        /// Countdowns in seconds for the randomly timed ambience one-shots in WebUpdate.
        /// </summary>
        float bubbleT = 1, gullT = 8, creakT = 1.5f, chimeT = 1;
        string weatherState = "calm";
        /// <summary>
        /// Far-past timestamps make every "within the last N seconds" check false at start.
        /// </summary>
        double jumpAt = -99, landAt = -99, splashAt = -99, lvlAt = -99, skinBuyAt = -99;

        float masterVolume = 1;
        /// <summary>
        /// Clamped to 0..1 and applied through OutputGain on the next Step.
        /// </summary>
        public float MasterVolume
        {
            get { return masterVolume; }
            set { masterVolume = Mathf.Clamp01(value); }
        }
        /// <summary>
        /// Last time each rate-limit key fired, on the Now clock.
        /// </summary>
        readonly Dictionary<string, double> last = new Dictionary<string, double>();
        /// <summary>
        /// Unordered list of (due time, action) pairs, scanned in full by RunLater each Tick.
        /// </summary>
        readonly List<KeyValuePair<double, Action>> later = new List<KeyValuePair<double, Action>>();
        /// <summary>
        /// Actions queued by handlers and run in LateTick.
        /// </summary>
        readonly List<Action> afterHandlers = new List<Action>();
        readonly System.Random rng = new System.Random();
        /// <summary>
        /// Real time since startup, unaffected by timeScale, so rate limits and ramps keep running
        /// while the game is paused.
        /// </summary>
        static double Now { get { return Time.realtimeSinceStartupAsDouble; } }

        /// <summary>
        /// The bank must load before any Bed2D call, and the buses must exist before the beds that
        /// use them. Hooks comes after all beds are built, so no handler can run against a
        /// half-built system.
        /// </summary>
        public override void Init()
        {
            OceanAudioBank.Load();
            // An unset preference reads as "0", meaning unmuted.
            muted = PlayerPrefs.GetString(OceanSave.PrefKey(MuteKey), "0") == "1";
            muteGain.Set(muted ? 0 : 1);
            Ctx.AudioMuted = muted;
            voices = new OceanAudioVoices(Ctx.World.transform);
            master = new OceanAudioBus("master", 1, null);
            fx = new OceanAudioBus("fx", 1, master);
            atollBus = new OceanAudioBus("atoll", 0, master);
            foreach (string z in Zones) layers[z] = new OceanAudioBus("layer-" + z, 0, master);
            AttachListener();
            double now = Now;
            // Each zone's ambience sits on a layer bus whose gain starts at 0, so it stays silent
            // until SetZone ramps it up.
            foreach (string z in Zones) layerBeds[z] = Bed2D("amb__" + z, layers[z], now);
            foreach (string name in WeatherBedNames)
            {
                // Weather beds sit on the surface layer with their envelope at 0, so they are
                // heard only at the surface and only for matching weather.
                OceanAudioVoice v = Bed2D(name, layers[SurfaceZone], now);
                if (v != null) { v.Env.Set(0); weatherBeds[name] = v; }
            }
            atollHome = Bed2D("atoll__home", master, now);
            atollMarketBed = Bed2D("atoll__market", master, now);
            swim = Bed2D("swim", master, now);
            // Adopts the world's current weather when it is one of the known states, then settles
            // the beds over 0.1 s.
            if (Ctx.Weather != null && Array.IndexOf(Weathers, Ctx.Weather.State) >= 0) weatherState = Ctx.Weather.State;
            ApplyWeather(.1f, now);
            Hooks();
            OceanAudioBank.Warm(Hot);
        }
        /// <summary>
        /// Prefers the camera's listener and falls back to any listener in the scene. The low-pass
        /// filter and OceanAudioMaster are added to its GameObject when missing. Without a listener
        /// both stay null, and Step skips them.
        /// </summary>
        void AttachListener()
        {
            listener = Ctx.Camera ? Ctx.Camera.GetComponent<AudioListener>() : null;
            if (!listener) listener = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
            if (!listener) { Debug.LogWarning("[OceanAudio] no AudioListener — muffle/compressor not attached"); return; }
            GameObject go = listener.gameObject;
            lowpass = go.GetComponent<AudioLowPassFilter>(); if (!lowpass) lowpass = go.AddComponent<AudioLowPassFilter>();
            lowpass.cutoffFrequency = 18000; lowpass.lowpassResonanceQ = 1;
            masterFx = go.GetComponent<OceanAudioMaster>(); if (!masterFx) masterFx = go.AddComponent<OceanAudioMaster>();
            masterFx.OutputGain = OutputGain();
        }
        /// <summary>
        /// Makes a looping, auto-pausing voice tagged "ambience" without calling voices.Play.
        /// Returns null when the clip is missing.
        /// </summary>
        OceanAudioVoice Bed2D(string name, OceanAudioBus bus, double now)
        {
            OceanAudioEntry entry = OceanAudioBank.Get(name); AudioClip clip = OceanAudioBank.Clip(name);
            if (entry == null || !clip) return null;
            OceanAudioVoice v = voices.Make(entry, clip, bus, null, now);
            v.AutoPause = true; v.Tag = "ambience"; v.Src.loop = true;
            return v;
        }
        public override void Dispose()
        {
            if (voices != null) voices.Destroy();
            if (masterFx) UnityEngine.Object.Destroy(masterFx);
            if (lowpass) UnityEngine.Object.Destroy(lowpass);
        }
        /// <summary>
        /// Batch mode together with isolated QA forces the output gain to 0.
        /// </summary>
        public static bool QaSilent = Application.isBatchMode && OceanSave.IsolatedQa;
        /// <summary>
        /// Output gain is the mute ramp times master volume, times 0 under QaSilent.
        /// </summary>
        float OutputGain() { return muteGain.Value * masterVolume * (QaSilent ? 0 : 1); }
        /// <summary>
        /// Step's real delta is capped at 0.25 s so a long frame cannot jump the ramps. While
        /// paused, WebUpdate uses the real delta so ambience keeps moving. WebUpdate is skipped in
        /// orbit and descent. The order is delayed plays, then ambience, then bed expiry, then
        /// parameter stepping.
        /// </summary>
        public override void Tick(float dt)
        {
            if (voices == null || QaFreeze) return;
            double now = Now;
            float real = Mathf.Clamp(Time.unscaledDeltaTime, 0, .25f);
            RunLater(now);
            string stage = Ctx.Stage;
            float wdt = Ctx.Paused ? Ctx.RealDt : dt;
            if (stage != Orbit && stage != "descent") WebUpdate(wdt, now, stage);
            WatchBeds(now, stage);
            Step(now, real);
        }
        /// <summary>
        /// Deferred handler checks run here, after all events of the frame have been handled.
        /// </summary>
        public override void LateTick(float dt) { FlushAfterHandlers(); }
        /// <summary>
        /// Copies and clears the list first, so actions queued while it runs wait for the next
        /// LateTick. An exception is logged and does not stop the remaining actions.
        /// </summary>
        void FlushAfterHandlers()
        {
            if (afterHandlers.Count == 0) return;
            Action[] run = afterHandlers.ToArray();
            afterHandlers.Clear();
            foreach (Action a in run) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
        }
        /// <summary>
        /// The i-- after RemoveAt keeps the index on the next entry. Actions added while running
        /// are appended and can run in the same pass if already due.
        /// </summary>
        void RunLater(double now)
        {
            for (int i = 0; i < later.Count; i++)
                if (later[i].Key <= now)
                {
                    Action act = later[i].Value; later.RemoveAt(i--);
                    try { act(); } catch (Exception e) { Debug.LogException(e); }
                }
        }
        /// <summary>
        /// A new zone must persist for 0.25 s before SetZone applies it, except when no zone is set
        /// yet. Swim k is speed over fish speed × SpeedFactor, capped at 1. k = 0.5 gives a gain of
        /// 0.05 and 800 Hz.
        /// </summary>
        void WebUpdate(float dt, double now, string stage)
        {
            string z = ZoneOf(stage);
            if (z != cand) { cand = z; candT = 0; }
            else if ((candT += dt) > .25f || zone == null) SetZone(z, now);
            float spd = stage == "play" && zone == UnderwaterZone ? Ctx.PlayerVel.magnitude : 0;
            float k = Mathf.Min(1f, spd / Mathf.Max(.01f, (Ctx.Player?.Fish?.Speed ?? 8) * SpeedFactor()));
            swimGain.Target(k * k * .2f, .15f);
            swimFreq.Target(250f + k * 1100f, .15f);
            bool under = zone == UnderwaterZone;
            float depth = under ? Mathf.Max(0, OceanWorld.Surface - CameraPos.y) : 0;
            // Underwater, the cutoff is 520 + 900·e^(−depth/6): 1420 Hz at the surface and about
            // 851 Hz at depth 6. Above water it is retargeted only when no ramp is running, so the
            // 0.6 s ramp from SetZone finishes.
            if (under || !muffle.Ramping(now))
                muffle.Target(under ? 520f + 900f * Mathf.Exp(-depth / 6f) : 18000f,
                    under ? .25f : .4f);
            // Underwater, the surface layer fades linearly to 0 at depth 5, so depth 2.5 gives
            // 0.225. This is held off during the 1.25 s crossfade window.
            if (under && !Fading(now)) layers[SurfaceZone].Gain.Target(.45f * Mathf.Max(0, 1 - depth / 5f), .4f);
            // Bubbles come every 0.4 to 2.6 s underwater.
            if (zone == UnderwaterZone && (bubbleT -= dt) < 0)
            { bubbleT = .4f + Rand() * 2.2f; PlayVariant("(update)", "amb-bubbles__", 4, layers[UnderwaterZone]); }
            // Gulls come every 12 to 32 s at the surface.
            if (zone == SurfaceZone && stage != Orbit && (gullT -= dt) < 0)
            { gullT = 12f + Rand() * 20f; Gull(); }
            if (airLow && stage == "play" && (heartT -= dt) < 0) { heartT = .95f; Play("air-low", "air-low"); }
            // The atoll ambience closes itself once the stage is no longer "atoll".
            if (atollOn && stage != "atoll") SetAtoll(false, atollMarket, now);
            // Creaks come every 2.5 to 7.5 s, each with a 30% chance of a gull as well.
            if (atollOn && (creakT -= dt) < 0)
                { creakT = 2.5f + Rand() * 5f; PlayVariant("(update)", "atoll-creak__", 4, atollBus); if (Rand() < .3f) Gull(); }
            // Chimes come every 0.8 to 3.8 s, only in market mode.
            if (atollOn && atollMarket && (chimeT -= dt) < 0)
                { chimeT = .8f + Rand() * 3f; PlayVariant("(update)", "market-chime__", 4, atollBus); }
            foreach (Bed b in beds.Values) if (b.Upd != null) b.Upd(b, now, dt);
            bool finale = now < finaleUntil;
            // Ramps fx to 0.6 over 1.5 s when the finale window opens and back to 1 when it ends,
            // acting only on a change.
            if (duck != finale) { duck = finale; fx.Gain.Ramp(duck ? .6f : 1, 1.5f, now); }
            // Leaving underwater play clears airLow, which stops the heartbeat.
            if (stage != "play" || zone != UnderwaterZone) airLow = false;
        }
        /// <summary>
        /// All parameters advance on real time. The cutoff is clamped to 10..22000 Hz. Atoll bed
        /// gains are divided by the bus's full level: at bus 0.75 with market 1, the market bed
        /// gets 1 and the home bed 0.
        /// </summary>
        void Step(double now, float dt)
        {
            muffle.Step(now, dt); muteGain.Step(now, dt); atollMk.Step(now, dt);
            swimGain.Step(now, dt); swimFreq.Step(now, dt);
            master.Gain.Step(now, dt); fx.Gain.Step(now, dt); atollBus.Gain.Step(now, dt);
            foreach (OceanAudioBus l in layers.Values) l.Gain.Step(now, dt);
            foreach (Bed b in beds.Values) b.Mod.Step(now, dt);
            if (lowpass) lowpass.cutoffFrequency = Mathf.Clamp(muffle.Value, 10f, 22000f);
            if (masterFx) masterFx.OutputGain = OutputGain();
            float ab = atollBus.Gain.Value, amk = atollMk.Value;
            if (atollHome != null) atollHome.Extra = (ab / .55f) * (1 - amk);
            if (atollMarketBed != null) atollMarketBed.Extra = (ab / .75f) * amk;
            if (swim != null)
            {
                // Pitch is frequency/800 with a floor of 0.05, so 800 Hz plays at pitch 1. Gain is
                // scaled by √pitch.
                float kp = Mathf.Max(.05f, swimFreq.Value / 800f);
                swim.Src.pitch = kp;
                swim.Extra = swimGain.Value * Mathf.Sqrt(kp) * Mono2DGain;
            }
            // Voices update last, after every parameter they read has stepped.
            voices.Update(now, dt);
        }
        /// <summary>
        /// Orbit and descent map to the orbit zone, and otherwise the player's underwater flag
        /// picks the zone.
        /// </summary>
        string ZoneOf(string stage)
        {
            if (stage == Orbit || stage == "descent") return Orbit;
            return !Ctx.Underwater ? SurfaceZone : UnderwaterZone;
        }
        /// <summary>
        /// True within 1.25 s of the last zone change, which just covers the 1.2 s layer crossfade.
        /// </summary>
        bool Fading(double now) { return now - zoneAt < 1.25; }
        /// <summary>
        /// Ignores the zone that is already active. Crossfades the layers over Fade seconds, and
        /// any zone other than underwater also opens the muffle over 0.6 s.
        /// </summary>
        void SetZone(string z, double now)
        {
            if (z == zone) return; zone = z; zoneAt = now;
            if (z != UnderwaterZone) muffle.Ramp(18000f, .6f, now);
            foreach (string l in Zones) layers[l].Gain.Ramp(l == z ? 1 : 0, Fade, now);
        }
        public string CurrentZone { get { return zone; } }
        public string WeatherState { get { return weatherState; } }
        public bool AtollOn { get { return atollOn; } }
        public bool AtollMarket { get { return atollMarket; } }
        public bool Muted { get { return muted; } }
        public bool AirLow { get { return airLow; } }
        public bool FinaleDuck { get { return duck; } }
        /// <summary>
        /// Falls back to the listener's position, then to the origin.
        /// </summary>
        Vector3 CameraPos
        {
            get { return Ctx.Camera ? Ctx.Camera.transform.position : (listener ? listener.transform.position : Vector3.zero); }
        }
        Transform CameraTransform { get { return Ctx.Camera ? Ctx.Camera.transform : (listener ? listener.transform : null); } }
        OceanAudioVoice atollHome, atollMarketBed, swim;

        /// <summary>
        /// Looked up once by reflection: a field named SpeedFactor on OceanContext, else a property
        /// of that name, else null.
        /// </summary>
        static readonly System.Reflection.MemberInfo speedFactor = typeof(OceanContext).GetField("SpeedFactor")
            ?? (System.Reflection.MemberInfo)typeof(OceanContext).GetProperty("SpeedFactor");

        /// <summary>
        /// Returns the context's value when it reads as a positive number, otherwise 1.
        /// </summary>
        float SpeedFactor()
        {
            object raw = speedFactor is System.Reflection.FieldInfo
                ? ((System.Reflection.FieldInfo)speedFactor).GetValue(Ctx)
                : speedFactor is System.Reflection.PropertyInfo
                    ? ((System.Reflection.PropertyInfo)speedFactor).GetValue(Ctx)
                    : null;
            float? v = OceanAudioPayload.ToNum(raw);
            return v > 0 ? v.Value : 1;
        }
        /// <summary>
        /// Calm silences every weather bed. Otherwise only beds whose names end in "__" plus the
        /// state rise to 1: storm raises both the wind and rain storm beds, while breeze raises
        /// only the breeze wind bed.
        /// </summary>
        void ApplyWeather(float dur, double now)
        {
            foreach (KeyValuePair<string, OceanAudioVoice> kv in weatherBeds)
                kv.Value.Env.Ramp(weatherState == "calm" ? 0 : kv.Key.EndsWith("__" + weatherState, StringComparison.Ordinal) ? 1 : 0, dur, now);
        }
        /// <summary>
        /// Market mode holds only while the atoll is on. The bus targets 0.75 for market, 0.55 for
        /// home and 0 when off, fading in over 1.5 s and out over 1 s. Resetting the timers makes
        /// the first creak and chime arrive quickly.
        /// </summary>
        void SetAtoll(bool on, bool market, double now)
        {
            atollOn = on; atollMarket = on && market;
            atollBus.Gain.Ramp(on ? (atollMarket ? .75f : .55f) : 0, on ? 1.5f : 1f, now);
            atollMk.Ramp(atollMarket ? 1 : 0, 1.5f, now);
            creakT = .6f; chimeT = .5f;
        }
        public void ToggleMute() { SetMuted(!muted); }
        /// <summary>
        /// Does nothing when the state is unchanged. Otherwise it saves the preference at once,
        /// ramps output over 0.15 s, stops beds when muting, and announces the change as
        /// "audio-mute".
        /// </summary>
        public void SetMuted(bool value)
        {
            if (value == muted) return;
            muted = value;
            PlayerPrefs.SetString(OceanSave.PrefKey(MuteKey), muted ? "1" : "0"); PlayerPrefs.Save();
            muteGain.Ramp(muted ? 0 : 1, .15f, Now);
            if (muted) StopBeds(.15f);
            Ctx.AudioMuted = muted;
            OceanBus.Emit("audio-mute", muted);
        }
        /// <summary>
        /// Returns true and stamps the time when the key is new or older than sec. A false result
        /// leaves the stamp untouched, so a burst does not extend the window: calls at 0, 0.1 and
        /// 0.3 with sec 0.25 give true, false, true.
        /// </summary>
        bool Every(string key, float sec)
        {
            double now = Now;
            if (last.TryGetValue(key, out double t) && now - t < sec) return false;
            last[key] = now; return true;
        }
        public void ResetRateLimits() { last.Clear(); }
        /// <summary>
        /// Any bus name not listed falls back to fx.
        /// </summary>
        OceanAudioBus BusOf(OceanAudioEntry e)
        {
            switch (e.Bus)
            {
                case "master": return master;
                case "atoll": return atollBus;
                case "layer-orbit": return layers[Orbit];
                case "layer-surface": return layers[SurfaceZone];
                case "layer-underwater": return layers[UnderwaterZone];
                default: return fx;
            }
        }
        void Later(float delay, Action act) { later.Add(new KeyValuePair<double, Action>(Now + delay, act)); }
        /// <summary>
        /// Bumps playSeq even when the clip turns out to be missing or the play is delayed. A
        /// delayed play returns null and starts from RunLater once due.
        /// </summary>
        OceanAudioVoice Play(string ev, string name, float volK = 1, float delay = 0, float pan = 0, OceanAudioBus bus = null)
        {
            playSeq++;
            if (delay > 0)
            {
                Later(delay, () => Start2D(ev, name, volK, pan, bus));
                return null;
            }
            return Start2D(ev, name, volK, pan, bus);
        }
        /// <summary>
        /// Uses the entry's own bus unless one is given. Base volume is the entry volume times
        /// volK, and pan is clamped to −1..1.
        /// </summary>
        OceanAudioVoice Start2D(string ev, string name, float volK, float pan, OceanAudioBus bus)
        {
            OceanAudioEntry entry = OceanAudioBank.Get(name); AudioClip clip = OceanAudioBank.Clip(name);
            if (entry == null || !clip) return null;
            double now = Now;
            OceanAudioVoice v = voices.Make(entry, clip, bus ?? BusOf(entry), null, now);
            v.Event = ev;
            v.Base = entry.Volume * volK;
            v.Src.panStereo = Mathf.Clamp(pan, -1, 1);
            voices.Play(v, now);
            if (Played != null) Played(ev, name);
            return v;
        }
        /// <summary>
        /// Picks a variant numbered 1 to count at random.
        /// </summary>
        void PlayVariant(string ev, string prefix, int count, OceanAudioBus bus)
        { Play(ev, prefix + (1 + rng.Next(count)), 1, 0, 0, bus); }
        void Gull()
        {
            PlayVariant("(update)", "gull__", 3, layers[SurfaceZone]);
        }
        /// <summary>
        /// With no position, or a non-positional entry, it plays 2D on fx; a positional entry then
        /// uses its gain at factor 1. A positional sound whose distance gain falls below SkipBelow
        /// is dropped. An entry's wet companion plays 2D on master.
        /// </summary>
        OceanAudioVoice PlayAt(string ev, string name, Vector3? pos, float volK = 1)
        {
            playSeq++;
            OceanAudioEntry entry = OceanAudioBank.Get(name); AudioClip clip = OceanAudioBank.Clip(name);
            if (entry == null || !clip) return null;
            double now = Now;
            if (pos == null || !entry.Positional)
            {
                OceanAudioVoice v2 = voices.Make(entry, clip, fx, null, now);
                v2.Event = ev;
                v2.Base = entry.Volume * volK * (entry.Positional ? entry.Gain(1) : 1);
                voices.Play(v2, now);
                if (Played != null) Played(ev, name);
                if (entry.Wet != null) Start2D(ev, entry.Wet, volK, 0, master);
                return v2;
            }
            float dist = Vector3.Distance(pos.Value, CameraPos);
            if (entry.V(dist) < entry.SkipBelow) return null;
            OceanAudioVoice v = voices.Make(entry, clip, fx, pos, now);
            v.Event = ev;
            v.Base = entry.Volume * volK;
            voices.Play(v, now);
            if (Played != null) Played(ev, name);
            if (entry.Wet != null) Start2D(ev, entry.Wet, volK, 0, master);
            return v;
        }
        /// <summary>
        /// Sideways share of the direction to pos, clamped to ±0.85: a point 45° to the right gives
        /// about 0.707. It returns 0 within 0.5 units or when there is no camera or listener.
        /// </summary>
        float Pan(Vector3 pos)
        {
            Transform l = CameraTransform;
            if (!l) return 0;
            Vector3 dd = pos - l.position;
            float m = dd.magnitude;
            return m > .5f ? Mathf.Clamp(Vector3.Dot(l.right, dd) / m, -.85f, .85f) : 0;
        }
        /// <summary>
        /// Spatial factor for pos, measured by its distance from the camera.
        /// </summary>
        float V(Vector3 pos, float r, float max) { return OceanAudioBank.Spatial(Vector3.Distance(pos, CameraPos), r, max); }
        /// <summary>
        /// Closes the finale window so the next WebUpdate lifts the fx duck, and fades any playing
        /// finale voices over 0.2 s.
        /// </summary>
        public void QaEndFinale()
        {
            finaleUntil = 0;
            foreach (OceanAudioVoice v in voices.Active)
                if (v.Entry.Name == "story-finale") voices.Stop(v, .2f, Now);
        }
        /// <summary>
        /// Zeroes every ambience countdown so each fires on its next eligible WebUpdate.
        /// </summary>
        public void QaForceSchedulers() { bubbleT = gullT = creakT = chimeT = 0; }
        /// <summary>
        /// One-line summary of zone, mute, weather, atoll, muffle, bus gains, beds, duck and voice
        /// counts.
        /// </summary>
        public string Stats()
        {
            var s = new System.Text.StringBuilder();
            s.Append("zone=").Append(zone).Append(" muted=").Append(muted).Append(" weather=").Append(weatherState)
             .Append(" atoll=").Append(atollOn).Append(atollMarket ? "(market)" : "")
             .Append(" muffle=").Append(Mathf.RoundToInt(muffle.Value)).Append(" fx=").Append(fx.Gain.Value.ToString("0.00"));
            foreach (string z in Zones) s.Append(' ').Append(z).Append('=').Append(layers[z].Gain.Value.ToString("0.00"));
            s.Append(" beds=[").Append(string.Join(",", new List<string>(beds.Keys).ToArray()))
             .Append("] duck=").Append(DuckK().ToString("0.00"));
            s.Append(" voices=").Append(voices.Active.Count)
             .Append(" clips=").Append(OceanAudioBank.LoadedClips);
            return s.ToString();
        }
    }
}
