/*
 * Holds the shared state of one scene run, and provides the plumbing its systems use to reach each
 * other. OceanContext keeps the service references, the stage and clock values, the time scales
 * and freezes, and hooks set by other systems. MakeCurrent exposes it statically. OceanSystems
 * creates the registered systems in order, sets Ctx before each Init, and runs Tick, LateTick and
 * Dispose over a snapshot, logging each exception rather than stopping. OceanBus, OceanEsc and
 * OceanFreeze carry events, the Escape order and control holds. The smaller helpers map web
 * coordinates to Unity, ease values, time code blocks and format text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garrito.Ocean
{
    // The per-run context: every service of the Thalassa scene reaches the others through it.
    public sealed class OceanContext
    {
        public static OceanContext Current { get; private set; }
        /// <summary>
        /// Physics is the only service created here; the rest are assigned by their systems, as
        /// OceanBestiary.Init does for Bestiary.
        /// </summary>
        public OceanContext(OceanWorld world, bool mobile) { World = world; Mobile = mobile; Physics = new OceanPhysics(); }
        public void MakeCurrent() => Current = this;
        /// <summary>
        /// Clears Current only if no other context has made itself current since.
        /// </summary>
        public void Release() { if (Current == this) Current = null; }

        public readonly OceanWorld World;
        public readonly bool Mobile;
        public Camera Camera;
        public OceanData Data;
        public OceanQuests Quests;
        public OceanPhysics Physics;
        public Transform WorldRoot, City, Ui;
        public OceanHud Hud;
        public OceanMap Map;
        public OceanToasts Toasts;
        public OceanStages Stages;
        public OceanStory Story;
        public OceanInput Input;
        public OceanPlayer Player;
        public OceanCamera ChaseCamera;
        public OceanOrbit Orbit;
        public OceanTreasures Treasures;
        public OceanAdventure Adventure;
        public OceanAtoll Atoll;
        public OceanDivers Divers;
        public OceanFauna Fauna;
        public OceanWhale Whale;
        public OceanDolphins Dolphins;
        public OceanWeather Weather;
        public OceanSky Sky;
        public OceanAtmosphere Atmosphere;
        public OceanQuality Quality;
        public OceanCaustics Caustics;
        public OceanWater Water;
        public OceanVisuals Visuals;
        public OceanWeatherFx WeatherFx;
        public OceanGulls Gulls;
        public OceanSurfaceLife SurfaceLife;
        public OceanStreaming Stream;
        public OceanPhoto Photo;
        public OceanBestiary Bestiary;
        public IOceanActions Actions;
        public readonly List<OceanSystem> Systems = new List<OceanSystem>();

        // --- clock and stage ---
        public string Stage { get; private set; } = "loading";
        /// <summary>
        /// Every stage change is announced on the bus as "stage", with the stage string as payload.
        /// </summary>
        public void SetStage(string stage) { Stage = stage; OceanBus.Emit("stage", stage); }
        public float T, Dt, RealDt;
        public Func<float, float> DtOverride;
        readonly Dictionary<string, float> scales = new Dictionary<string, float>();
        /// <summary>
        /// A HashSet, so holding the same key twice counts once.
        /// </summary>
        internal readonly HashSet<string> Freezes = new HashSet<string>();
        /// <summary>
        /// A null scale removes the key.
        /// </summary>
        public void SetTimeScale(string key, float? scale) { if (scale == null) scales.Remove(key); else scales[key] = scale.Value; }
        /// <summary>
        /// The result is the product of all scales: "photo" at 0.5 and another key at 0.2 give 0.1,
        /// and no scales give 1.
        /// </summary>
        public float StepTimeScale(float realDt) { float k = 1f; foreach (var s in scales.Values) k *= s; return k; }
        // The journal is modal: the world holds still under it.
        public bool Paused => Stage == "journal";
        public bool OrbitView => Stage == "orbit" || Stage == "descent";
        public int QualityLevel = 2;

        // --- places ---
        public Vector3 Start;
        public readonly Dictionary<string, List<Transform>> Spawns = new Dictionary<string, List<Transform>>();
        /// <summary>
        /// The fallback is used when the kind is missing, the index is past the list, or the
        /// transform has been destroyed.
        /// </summary>
        public Vector3 SpawnPoint(string kind, int index, Vector3 fallback) =>
            Spawns.TryGetValue(kind, out var list) && index < list.Count && list[index] ? list[index].position : fallback;
        public Func<Vector3, float> FloorAt;
        /// <summary>
        /// Without a FloorAt hook the floor is at 0.
        /// </summary>
        public float Floor(Vector3 p) => FloorAt != null ? FloorAt(p) : 0f;
        // The floor under a point, looked for from a height downwards.
        public float FloorFrom(Vector3 p, float fromY)
        {
            float floor = Floor(p);
            // Casts from fromY down to the base floor; a collider above that floor raises it. With
            // a floor of -30, fromY = 10 and a hit at -12, the result is -12. If fromY is below
            // the floor, the cast length is 0.
            if (UnityEngine.Physics.Raycast(new Vector3(p.x, fromY, p.z), Vector3.down, out var hit, Mathf.Max(0, fromY - floor)) && hit.point.y > floor) floor = hit.point.y;
            return floor;
        }
        public Func<Vector3, Vector3, Vector3> ResolveMove;
        public string ZoneId, ZoneTitle;

        // --- player ---
        public Transform PlayerTransform => Player?.Transform;
        /// <summary>
        /// Falls back to Start when there is no player or its transform has been destroyed.
        /// </summary>
        public Vector3 PlayerPos => Player != null && Player.Transform ? Player.Position : Start;
        public Vector3 PlayerVel => Player?.Velocity ?? Vector3.zero;

        // --- sky and weather ---
        public float Hour => Sky?.Hour ?? 12f;
        public Action<float> SetHour;
        public Action<bool?> SetRain;
        public bool IsNight => Sky != null && Sky.IsNight;
        public float DaylightTrue => Sky?.Daylight ?? 1f;
        public Color SkyFogColorWeb = new Color(0.62f, 0.8f, 0.9f);
        public float SkyFogNear = 40f, SkyFogFar = 900f;
        /// <summary>
        /// With no camera this is false.
        /// </summary>
        public bool Underwater => Camera && Camera.transform.position.y < OceanWorld.Surface;
        public float StormFactor => Weather?.Storm ?? 0f;

        // --- camera tuning ---
        public float FovBase = 60f, FovKick, FovKickRate = 4f, CameraJolt, LastTeleport = -1f;

        // --- HUD bridges ---
        public void Toast(string text) { if (!string.IsNullOrEmpty(text)) Toasts?.Message(text); }
        public bool HudJournalUnread, QuestTargetHidden, AudioMuted;
        public int HudLevel;
        public float HudLevelProgress;
        public Action HudLevelClick;
        public Func<IEnumerable<Vector3>> HudAirPockets;
        public string QuestId => Quests?.Active?.Id;
        public string QuestTitle => Quests?.Active?.Title;
        public string QuestStepText => Quests?.Active?.StepText;
        /// <summary>
        /// Step is zero-based; the HUD shows it from 1.
        /// </summary>
        public int QuestProgress => Quests?.Active != null ? Quests.Active.Step + 1 : 0;
        public int QuestProgressMax => Quests?.Active?.Steps ?? 0;
        public Vector3? QuestTarget => Quests?.Target();
        public Action<string, OceanMapMarker> MapAddMarker;
        public Action<string> MapRemoveMarker;
    }

    // Casts against the scene's colliders for the camera arm and the photo drone.
    public sealed class OceanPhysics
    {
        // The arm from the pivot towards the wanted eye, cut short where a collider stands between.
        public OceanCameraBoom CastCamera(Vector3 pivot, Vector3 desired)
        {
            var d = desired - pivot; float len = d.magnitude;
            // When desired is at the pivot, Dir defaults to back and Len is about 0.
            var boom = new OceanCameraBoom { Pivot = pivot, Dir = len > 1e-5f ? d / len : Vector3.back, Len = len, Dist = len };
            // A hit pulls the eye 0.2 short of the collider, never below 0: an 8 m arm hit at 5 m
            // gives Dist 4.8.
            if (len > 1e-5f && UnityEngine.Physics.Raycast(pivot, boom.Dir, out var hit, len)) boom.Dist = Mathf.Max(0, hit.distance - 0.2f);
            return boom;
        }
        // The free fraction of the segment a→b (1 = clear).
        public float SegCast(Vector3 a, Vector3 b, int radius)
        {
            var d = b - a; float len = d.magnitude;
            // A hit at 3 m on a 12 m segment gives 0.25.
            return len > 1e-5f && UnityEngine.Physics.Raycast(a, d / len, out var hit, len) ? hit.distance / len : 1f;
        }
    }

    public abstract class OceanSystem
    {
        /// <summary>
        /// CreateAll sets Ctx before calling Init.
        /// </summary>
        public OceanContext Ctx { get; internal set; }
        public virtual void Init() { }
        public virtual void Tick(float dt) { }
        public virtual void LateTick(float dt) { }
        public virtual void Dispose() { }
    }

    // Feature objects register their type once; each scene run creates, ticks and disposes them in order.
    public static class OceanSystems
    {
        static readonly List<(Type type, int order)> kinds = new List<(Type, int)>();
        public static void Register<T>(int order) where T : OceanSystem, new()
        {
            // Registering the same type again replaces its order. List.Sort is not stable, so
            // systems with equal orders may run in either order.
            kinds.RemoveAll(k => k.type == typeof(T));
            kinds.Add((typeof(T), order));
            kinds.Sort((a, b) => a.order.CompareTo(b.order));
        }
        public static void CreateAll(OceanContext ctx)
        {
            foreach (var k in kinds)
            {
                var s = (OceanSystem)Activator.CreateInstance(k.type);
                s.Ctx = ctx;
                ctx.Systems.Add(s);
                // A system whose Init throws is still kept and ticked.
                try { s.Init(); } catch (Exception e) { Debug.LogException(e); }
            }
        }
        static void Each(OceanContext ctx, Action<OceanSystem> act)
        {
            // Iterates a snapshot, so systems can be added or removed during a pass, and one
            // failure does not stop the others.
            foreach (var s in ctx.Systems.ToArray())
                try { act(s); } catch (Exception e) { Debug.LogException(e); }
        }
        public static void TickAll(OceanContext ctx, float dt) => Each(ctx, s => s.Tick(dt));
        public static void LateTickAll(OceanContext ctx, float dt) => Each(ctx, s => s.LateTick(dt));
        /// <summary>
        /// Disposal follows creation order, and the list is then emptied.
        /// </summary>
        public static void DisposeAll(OceanContext ctx) { Each(ctx, s => s.Dispose()); ctx.Systems.Clear(); }
    }

    // A string-keyed event bus; Count is how often an event was sent, Listeners how many hear it.
    public static class OceanBus
    {
        static readonly Dictionary<string, List<Action<object>>> handlers = new Dictionary<string, List<Action<object>>>();
        /// <summary>
        /// Counts sends even for events nobody listens to.
        /// </summary>
        static readonly Dictionary<string, int> sent = new Dictionary<string, int>();
        public static void On(string evt, Action<object> handler)
        {
            if (!handlers.TryGetValue(evt, out var list)) handlers[evt] = list = new List<Action<object>>();
            list.Add(handler);
        }
        /// <summary>
        /// A payload of another type skips the typed handler silently.
        /// </summary>
        public static void On<T>(string evt, Action<T> handler) => On(evt, o => { if (o == null || o is T) handler((T)o); });
        public static void Emit(string evt, object payload)
        {
            // The count is raised before delivery, so a handler already sees its own event
            // counted.
            sent[evt] = Count(evt) + 1;
            if (!handlers.TryGetValue(evt, out var list)) return;
            // A snapshot lets handlers subscribe during delivery; an exception in one handler is
            // logged and the rest still run.
            foreach (var h in list.ToArray())
                try { h(payload); } catch (Exception e) { Debug.LogException(e); }
        }
        public static int Count(string evt) => sent.TryGetValue(evt, out var n) ? n : 0;
        public static int Listeners(string evt) => handlers.TryGetValue(evt, out var list) ? list.Count : 0;
        public static void Reset() { handlers.Clear(); sent.Clear(); }
    }

    public static class OceanEvents
    {
        public sealed class QuestUpdateInfo { public string Id; public string State; public int Step; }
        public sealed class QuestRewardInfo { public string Id; }
        public sealed class EscapeInfo { public bool Handled { get; set; } public string Stage; }
        public sealed class StoryInfo { public int N; }
        public sealed class JournalInfo { public bool Open; }
        public sealed class ZoneInfo { public string Id; public string Title; }
        public sealed class DistrictInfo { public string Id; public Transform Root; }
        public sealed class TreasureInfo { public string Kind; public Vector3 Position; }
        public sealed class DolphinInfo { public bool On; }
        public sealed class WhaleInfo { public Vector3 Position; public float Duration; }
        public sealed class PhotoModeInfo { public bool On; }
        public sealed class PhotoShutterInfo { }
        public sealed class PhotoInfo { public string Id, Behaviour; public int Quality, Stars; public bool IsNew, IsBest, Place; }
        public sealed class PhotoNewInfo { public string Id; }
    }

    public static class OceanSave
    {
        public static string Key(string name) => "thalassa:" + name;
        public static string PrefKey(string name) => "thalassa.pref:" + name;
        // A QA run that must stay silent (the -isolatedQa flag).
        public static bool IsolatedQa => Array.IndexOf(Environment.GetCommandLineArgs(), "-isolatedQa") >= 0;
    }

    // Escape closes the newest owner first.
    public static class OceanEsc
    {
        static readonly List<(object owner, Action act)> stack = new List<(object, Action)>();
        /// <summary>
        /// Pushing an owner again moves it to the top instead of adding a second entry.
        /// </summary>
        public static void Push(object owner, Action onEscape) { Remove(owner); stack.Add((owner, onEscape)); }
        public static void Remove(object owner) => stack.RemoveAll(e => e.owner == owner);
        public static bool Pop()
        {
            if (stack.Count == 0) return false;
            // The entry is removed before its action runs, so a Close that calls Remove finds
            // nothing left. Pop returns true even when the action is null.
            var top = stack[stack.Count - 1]; stack.RemoveAt(stack.Count - 1);
            top.act?.Invoke();
            return true;
        }
    }

    // Holds the diver's controls while any key is held.
    public static class OceanFreeze
    {
        public static void Hold(OceanContext ctx, string key) => ctx.Freezes.Add(key);
        /// <summary>
        /// One Release frees a key however many times it was held.
        /// </summary>
        public static void Release(OceanContext ctx, string key) => ctx.Freezes.Remove(key);
    }

    // The web build's frame (three.js, right-handed) and Unity's: z is mirrored.
    public static class OceanCoords
    {
        public static Vector3 FromWeb(float x, float y, float z) => new Vector3(x, y, -z);
        public static Vector3 FromWeb(Vector3 web) => new Vector3(web.x, web.y, -web.z);
        public static Vector3 FromWebXZ(float webX, float webZ, float y) => new Vector3(webX, y, -webZ);
        public static Vector3 ToWeb(Vector3 unity) => new Vector3(unity.x, unity.y, -unity.z);
        /// <summary>
        /// Negating z mirrors the frame, which flips the quaternion's x and y components and keeps
        /// z and w.
        /// </summary>
        public static Quaternion RotFromWeb(Quaternion q) => new Quaternion(-q.x, -q.y, q.z, q.w);
        /// <summary>
        /// rotY is in radians and turns the other way: π/2 gives -90°.
        /// </summary>
        public static Quaternion YawRotationFromWeb(float rotY) => Quaternion.Euler(0, -rotY * Mathf.Rad2Deg, 0);
        // The Unity yaw, in degrees, that faces along (dx, dz).
        public static float Heading(float dx, float dz) => Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
    }

    public static class OceanMath
    {
        /// <summary>
        /// Cubic ease-in-out on a clamped t: 0.25 gives 0.0625 and 0.75 gives 0.9375.
        /// </summary>
        public static float Ease(float t) { t = Mathf.Clamp01(t); return t < 0.5f ? 4 * t * t * t : 1 - Mathf.Pow(-2 * t + 2, 3) / 2; }
    }

    // Time spent per named block of the frame, in milliseconds.
    public static class OceanPerf
    {
        /// <summary>
        /// Totals add up across every scope with the same name and are not reset here.
        /// </summary>
        public static readonly Dictionary<string, double> Millis = new Dictionary<string, double>();
        public static Scope Sample(string name) => new Scope(name);
        public readonly struct Scope : IDisposable
        {
            readonly string name; readonly long start;
            public Scope(string name) { this.name = name; start = System.Diagnostics.Stopwatch.GetTimestamp(); }
            public void Dispose()
            {
                // Stopwatch ticks are turned into milliseconds, and the result is added when the
                // scope is disposed, as with a using block.
                double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                Millis[name] = (Millis.TryGetValue(name, out var m) ? m : 0) + ms;
            }
        }
    }

    public sealed class OceanCardButton
    {
        public readonly string Label; public readonly Action Act; public readonly OceanButtonStyle Style;
        public OceanCardButton(string label, Action act, OceanButtonStyle style) { Label = label; Act = act; Style = style; }
    }
    public sealed class OceanMapMarker { public string Id, Label, Shape; public Vector3 Position; public Color Color; }
    public sealed class OceanStoryCard { public string Cls, Title, Desc; public bool[] Pips; public OceanCardButton[] Buttons; }
    public sealed class OceanStoryCardUi { public Action<OceanStoryCard> Card; public Action<string, string> Sec; public Action<string> Say; }

    // The game's words: keys to Russian formats, read from Resources/Ocean/text.
    public static class OceanText
    {
        /// <summary>
        /// Loaded on first use. If the data is not a dictionary, table stays null, every key comes
        /// back unchanged, and the load is tried again on the next call.
        /// </summary>
        static Dictionary<string, object> table;
        public static string Get(string key, params object[] args)
        {
            table ??= OceanData.Obj(OceanData.Load("text").Raw) as Dictionary<string, object>;
            // A missing key returns the key itself. Arguments are formatted in invariant culture,
            // so a format with {0} and {1} given 3 and 12 fills in those numbers.
            var f = table != null && table.TryGetValue(key, out var v) ? v as string : key;
            return args == null || args.Length == 0 ? f : string.Format(System.Globalization.CultureInfo.InvariantCulture, f, args);
        }
    }
}
