/*
 * Reads the audio bank, plays each clip on its own AudioSource and keeps voice volumes up to date.
 * OceanAudioBank.Load fills the entries once, and Clip loads a clip or builds a silent one.
 * OceanAudioVoices.Make wraps that clip in a voice. Update, called every frame, steps each voice's
 * envelope and duck and multiplies its gains with its bus chain into AudioSource.volume. It also
 * starts or pauses ambience voices and destroys voices whose end time has passed.
 * OceanAudioPayload reads event payloads, whether dictionaries or typed objects.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Garrito.Ocean
{
    // A smoothed value: set at once, ramped linearly over a time, or eased towards a target.
    public sealed class OceanAudioParam
    {
        /// <summary>
        /// tc below zero means no easing is in progress, and dur of zero means no ramp is in
        /// progress.
        /// </summary>
        float value, from, to, tc = -1;
        double t0, dur;
        public OceanAudioParam(float initial) { value = to = initial; }
        public float Value => value;
        /// <summary>
        /// Cancels any ramp or easing, so the next Step leaves the value alone.
        /// </summary>
        public void Set(float v) { value = to = v; dur = 0; tc = -1; }
        /// <summary>
        /// The ramp starts from the current value, and the 1e-4 floor keeps Step from dividing by
        /// zero. For example, from 1, Ramp(0, 0.5, 10) gives 0.5 when stepped at now = 10.25.
        /// </summary>
        public void Ramp(float target, float duration, double now) { from = value; to = target; t0 = now; dur = Math.Max(1e-4, duration); tc = -1; }
        /// <summary>
        /// Each Step closes 1 - e^(-dt/tc) of the gap to the target: with tc = 0.1 and dt = 0.1,
        /// about 63%. Setting dur to 0 cancels any running ramp.
        /// </summary>
        public void Target(float target, float timeConstant) { to = target; tc = Mathf.Max(1e-4f, timeConstant); dur = 0; }
        public bool Ramping(double now) => dur > 0 && now < t0 + dur;
        public void Step(double now, float dt)
        {
            // A ramp takes precedence over easing. Lerp clamps its fraction, so a late step lands
            // exactly on the target, and the ramp is then switched off.
            if (dur > 0) { value = Mathf.Lerp(from, to, (float)((now - t0) / dur)); if (now >= t0 + dur) dur = 0; }
            else if (tc > 0) value += (to - value) * (1f - Mathf.Exp(-dt / tc));
        }
    }

    public sealed class OceanAudioBus
    {
        /// <summary>
        /// Level multiplies gains up the parent chain: an fx gain of 0.5 under a master gain of 0.8
        /// plays at 0.4.
        /// </summary>
        public readonly string Name; public readonly OceanAudioBus Parent;
        public readonly OceanAudioParam Gain;
        public OceanAudioBus(string name, float gain, OceanAudioBus parent) { Name = name; Parent = parent; Gain = new OceanAudioParam(gain); }
        public float Level => Gain.Value * (Parent?.Level ?? 1f);
    }

    // One record of the bank: its bus, volume and distance model.
    public sealed class OceanAudioEntry
    {
        /// <summary>
        /// Wet stays null unless Load finds an entry named after this one plus ".wet".
        /// </summary>
        public string Name, Bus = "fx", Wet;
        public float Volume = 1f, Ref = 6f, Max = 120f, SkipBelow = 0.02f, Length = 1f;
        public bool Positional;
        public float Gain(float v) => Mathf.Clamp01(v);
        /// <summary>
        /// Distance attenuation, using this entry's Ref and Max.
        /// </summary>
        public float V(float dist) => OceanAudioBank.Spatial(dist, Ref, Max);
    }

    // The sound bank of Resources/Ocean/audio: the clip names with their settings. The clips are art:
    // one missing from Resources/Ocean/Audio stands as a silent clip of its length.
    public static class OceanAudioBank
    {
        static readonly Dictionary<string, OceanAudioEntry> entries = new Dictionary<string, OceanAudioEntry>();
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        public static int LoadedClips => clips.Count;
        public static void Load()
        {
            // Runs only once: after the first load, entries is non-empty and every later call
            // returns here.
            if (entries.Count > 0) return;
            var bank = OceanData.Load("audio");
            var def = bank["default"];
            // Each group's name becomes the bus of its items. An item is read as [name, volume,
            // positional, length], and a missing volume or length falls back to the "default"
            // record. A name repeated in a later group overwrites the earlier entry.
            foreach (var group in new[] { "fx", "master", "atoll", "layer-orbit", "layer-surface", "layer-underwater" })
                foreach (var n in bank[group].Items)
                {
                    var e = new OceanAudioEntry { Name = n[0].Str(""), Bus = group, Volume = n[1].Num(def["volume"].Num(1)), Positional = n[2].Bool(false), Length = n[3].Num(def["length"].Num(1)) };
                    // Ref and Max come only from the default record, never from the item.
                    e.Ref = def["ref"].Num(6); e.Max = def["max"].Num(120);
                    entries[e.Name] = e;
                }
            foreach (var e in entries.Values) if (entries.ContainsKey(e.Name + ".wet")) e.Wet = e.Name + ".wet";
        }
        /// <summary>
        /// A null or unknown name gives null.
        /// </summary>
        public static OceanAudioEntry Get(string name) => name != null && entries.TryGetValue(name, out var e) ? e : null;
        public static AudioClip Clip(string name)
        {
            // The Unity bool check fails for a destroyed clip, so that clip is loaded again.
            if (clips.TryGetValue(name, out var c) && c) return c;
            var e = Get(name); if (e == null) return null;
            // With no asset in Resources, a silent mono clip at 44100 Hz stands in: a Length of
            // 1.5 gives 66150 samples.
            c = Resources.Load<AudioClip>("Ocean/Audio/" + name) ?? AudioClip.Create(name, Mathf.RoundToInt(44100 * e.Length), 1, 44100, false);
            return clips[name] = c;
        }
        public static void Warm(string[] names) { foreach (var n in names) Clip(n); }
        // Full gain within r, none past max, linear between.
        public static float Spatial(float dist, float r, float max) => dist <= r ? 1f : dist >= max ? 0f : 1f - (dist - r) / (max - r);
    }

    // One playing clip on its own AudioSource; its volume is the product of its gains and its bus.
    public sealed class OceanAudioVoice
    {
        public AudioSource Src; public OceanAudioEntry Entry; public OceanAudioBus Bus;
        public string Tag, Event;
        /// <summary>
        /// Duck has a setter, so a voice can be given a different OceanAudioParam object to fade
        /// it.
        /// </summary>
        public OceanAudioParam Duck { get; set; } = new OceanAudioParam(1);
        public readonly OceanAudioParam Env = new OceanAudioParam(1);
        public float Base = 1f;
        public float Extra { get; set; } = 1f;
        public bool Started, AutoPause;
        /// <summary>
        /// End stays at MaxValue until Play or Stop sets it.
        /// </summary>
        public double Start, End = double.MaxValue;
        public float Volume => Base * Env.Value * Duck.Value * Extra * Bus.Level;
    }

    // The pool: makes voices, plays and stops them, starts and pauses the ambience (AutoPause)
    // voices by their volume, and retires the ones that ended.
    public sealed class OceanAudioVoices
    {
        readonly Transform root;
        readonly List<OceanAudioVoice> all = new List<OceanAudioVoice>(), active = new List<OceanAudioVoice>();
        public IReadOnlyList<OceanAudioVoice> Active => active;
        /// <summary>
        /// All voice objects are parented under this root, so Destroy removes them together.
        /// </summary>
        public OceanAudioVoices(Transform parent) { root = new GameObject("Ocean audio voices").transform; root.SetParent(parent, false); }
        /// <summary>
        /// The voice is added to the pool unstarted. Update leaves it silent until Play starts it,
        /// or AutoPause does once its volume rises. With no position it plays as 2D.
        /// </summary>
        public OceanAudioVoice Make(OceanAudioEntry e, AudioClip clip, OceanAudioBus bus, Vector3? pos, double now)
        {
            var go = new GameObject(e.Name, typeof(AudioSource));
            go.transform.SetParent(root, false);
            if (pos != null) go.transform.position = pos.Value;
            var src = go.GetComponent<AudioSource>(); src.clip = clip; src.playOnAwake = false; src.spatialBlend = pos != null ? 1f : 0f;
            var v = new OceanAudioVoice { Src = src, Entry = e, Bus = bus, Base = e.Volume };
            all.Add(v);
            return v;
        }
        public void Play(OceanAudioVoice v, double now)
        {
            // The volume is set before Play so the first output is already at the right level. A
            // looping clip never ends by time. Otherwise the end is the clip length over the
            // pitch: a 2 s clip at pitch 2 ends 1 s later.
            v.Src.volume = Mathf.Clamp01(v.Volume); v.Src.Play();
            v.Started = true; v.Start = now;
            v.End = v.Src.loop ? double.MaxValue : now + v.Src.clip.length / Mathf.Max(0.01f, v.Src.pitch);
        }
        /// <summary>
        /// Clearing AutoPause lets Update retire the voice by End instead of pausing it. With fade
        /// 0.5 at now = 10, End becomes at most 10.5 while the envelope ramps to 0.
        /// </summary>
        public void Stop(OceanAudioVoice v, float fade, double now) { v.AutoPause = false; v.Env.Ramp(0, fade, now); v.End = Math.Min(v.End, now + fade); }
        public void Update(double now, float dt)
        {
            active.Clear();
            // The loop walks backwards so RemoveAt does not skip the next voice. Active is rebuilt
            // on every pass.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var v = all[i];
                v.Env.Step(now, dt); v.Duck.Step(now, dt);
                if (!v.Src) { all.RemoveAt(i); continue; }
                if (v.AutoPause)
                {
                    // AutoPause voices run while their volume is above 1e-3 and are never retired
                    // by End.
                    bool want = v.Volume > 1e-3f;
                    if (want && !v.Started) { v.Src.Play(); v.Started = true; v.Start = now; }
                    else if (!want && v.Started) { v.Src.Pause(); v.Started = false; }
                }
                else if (v.Started && now >= v.End) { v.Src.Stop(); UnityEngine.Object.Destroy(v.Src.gameObject); all.RemoveAt(i); continue; }
                // Only started voices get their clamped volume applied and appear in Active.
                if (v.Started) { v.Src.volume = Mathf.Clamp01(v.Volume); active.Add(v); }
            }
        }
        public void Destroy() { if (root) UnityEngine.Object.Destroy(root.gameObject); all.Clear(); active.Clear(); }
    }

    // The listener's last stage: the output gain over the mixed samples.
    public sealed class OceanAudioMaster : MonoBehaviour
    {
        public float OutputGain { get; set; } = 1f;
        /// <summary>
        /// Runs on the audio thread and scales every interleaved sample alike, whatever the channel
        /// count.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels) { for (int i = 0; i < data.Length; i++) data[i] *= OutputGain; }
    }

    // Reads an event's payload by field name: a dictionary's key, or a typed payload's field or
    // property of that name in any case ("pos" also finds Position).
    public static class OceanAudioPayload
    {
        /// <summary>
        /// Dictionary keys must match exactly, while fields and properties match in any case. A
        /// field is looked up before a property.
        /// </summary>
        public static object Get(object d, string field)
        {
            if (d == null || field == null) return null;
            if (d is IDictionary<string, object> map) return map.TryGetValue(field, out var v) ? v : null;
            const BindingFlags any = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            var t = d.GetType();
            var f = t.GetField(field, any); if (f != null) return f.GetValue(d);
            var p = t.GetProperty(field, any); return p != null ? p.GetValue(d) : null;
        }
        public static string Str(object d, string field) => Get(d, field) as string;
        public static bool? Bool(object d, string field) => Get(d, field) is bool b ? b : (bool?)null;
        public static bool Truthy(object d, string field)
        {
            var v = Get(d, field);
            // Bools count as themselves, strings when non-empty, and numbers when non-zero. Any
            // other non-null value counts as true, so 0 and "" are false and a Vector3 is true.
            return v is bool b ? b : v is string s ? s.Length > 0 : ToNum(v) is float n ? n != 0 : v != null;
        }
        /// <summary>
        /// Only float, double, int and long convert; any other type, such as short or decimal,
        /// gives null.
        /// </summary>
        public static float? ToNum(object raw) => raw switch { float f => f, double x => (float)x, int i => i, long l => l, _ => (float?)null };
        public static float? Num(object d, string field) => ToNum(Get(d, field));
        public static Vector3? Pos(object d)
        {
            // Tries "pos", then "position", then the payload itself, so a bare Vector3 payload
            // works too.
            var v = Get(d, "pos") ?? Get(d, "position") ?? d;
            return v is Vector3 p ? p : (Vector3?)null;
        }
    }
}
