/*
 * Holds the world's environment systems, most of which register themselves on the shared
 * OceanContext in their constructors. OceanSky advances the hour from ctx.Dt and writes fog colour
 * and reach into the context. OceanAtmosphere, OceanWater and OceanCaustics read daylight, that
 * fog colour and the weather to set the sun, the ambient light and shader properties. OceanWeather
 * keeps a named state and an eased storm factor, which wave height, fog reach and screen effects
 * read. Gulls and buoys are built from the world data's surface sites and moved on each tick.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garrito.Ocean
{
    // Sun light and the ambient colour that follows the sky and the depth.
    public sealed class OceanAtmosphere
    {
        readonly OceanContext ctx; readonly Transform parent;
        public Light Sun { get; private set; }
        public OceanAtmosphere(OceanContext ctx, Transform parent) { this.ctx = ctx; this.parent = parent; ctx.Atmosphere = this; }
        public void CreateSun()
        {
            var go = new GameObject("Thalassa sun", typeof(Light));
            go.transform.SetParent(parent, false);
            go.transform.rotation = Quaternion.Euler(50, -30, 0);
            Sun = go.GetComponent<Light>(); Sun.type = LightType.Directional;
        }
        public void Apply()
        {
            // Depth is 0 at or above the surface and reaches 1 forty units below it: 20 units down
            // gives 0.5, which cuts the sun's intensity by 35%.
            float day = ctx.DaylightTrue, depth = Mathf.Clamp01((OceanWorld.Surface - ctx.Camera.transform.position.y) / 40f);
            if (Sun) Sun.intensity = Mathf.Lerp(0.05f, 1.2f, day) * (1f - 0.7f * depth);
            // Ambient light blends from the fog colour towards deep blue with depth, then dims to
            // a quarter of that at full night.
            RenderSettings.ambientLight = Color.Lerp(ctx.SkyFogColorWeb, new Color(0.02f, 0.18f, 0.3f), depth) * Mathf.Lerp(0.25f, 1f, day);
        }
    }

    // Graphics quality: 0 low, 1 medium, 2 high, kept in PlayerPrefs.
    public sealed class OceanQuality
    {
        readonly OceanContext ctx;
        /// <summary>
        /// With nothing saved, the default is 1 on mobile and 2 elsewhere; vSync is only applied
        /// once Set runs.
        /// </summary>
        public OceanQuality(OceanContext ctx) { this.ctx = ctx; ctx.Quality = this; ctx.QualityLevel = PlayerPrefs.GetInt(OceanSave.PrefKey("quality"), ctx.Mobile ? 1 : 2); }
        public void Set(int level, bool save)
        {
            ctx.QualityLevel = Mathf.Clamp(level, 0, 2);
            // Low quality turns vSync off, and medium or high sync to every frame.
            QualitySettings.vSyncCount = ctx.QualityLevel > 0 ? 1 : 0;
            if (save) { PlayerPrefs.SetInt(OceanSave.PrefKey("quality"), ctx.QualityLevel); PlayerPrefs.Save(); }
            // The HUD may not exist yet; the label text comes from the keys "quality.0" to
            // "quality.2".
            ctx.Hud?.SetQualityLabel(OceanText.Get("quality." + ctx.QualityLevel));
        }
    }

    // The clock of the day: a full day lasts twenty minutes; fog colour and reach follow the light.
    public sealed class OceanSky
    {
        readonly OceanContext ctx;
        public float Hour = 10f;
        public const float DayMinutes = 20f;
        /// <summary>
        /// SetHour wraps any value into [0, 24): -1 becomes 23 and 25 becomes 1.
        /// </summary>
        public OceanSky(OceanContext ctx) { this.ctx = ctx; ctx.Sky = this; ctx.SetHour = h => Hour = (h % 24f + 24f) % 24f; }
        /// <summary>
        /// The sine is positive only between 6 and 18, so night gives 0; scaling it by 1.6 before
        /// clamping keeps full light through midday: at 7:00, sin(π/12) × 1.6 ≈ 0.41, and at noon
        /// it clamps to 1.
        /// </summary>
        public float Daylight => Mathf.Clamp01(Mathf.Sin((Hour - 6f) / 12f * Mathf.PI) * 1.6f);
        public bool IsNight => Hour < 5.5f || Hour > 20.5f;
        /// <summary>
        /// The clock jumps to 22:00 only when it is not already night.
        /// </summary>
        public void WaitUntilNight() { if (!IsNight) Hour = 22f; }
        public void Apply()
        {
            // A twenty-minute day advances the hour by 24 / 1200 = 0.02 per second of Dt.
            Hour = (Hour + ctx.Dt * 24f / (DayMinutes * 60f)) % 24f;
            float day = Daylight;
            ctx.SkyFogColorWeb = Color.Lerp(new Color(0.05f, 0.07f, 0.16f), new Color(0.62f, 0.8f, 0.9f), day);
            // Fog reach runs from 300 at night to 900 at full day, times the weather's visibility:
            // a full storm gives 0.45, so midday reach is 405.
            ctx.SkyFogNear = 40f; ctx.SkyFogFar = Mathf.Lerp(300f, 900f, day) * (ctx.Weather?.Visibility ?? 1f);
        }
    }

    // The light patterns on the floor: a material per district root, moved by the world's global _OceanTime.
    public sealed class OceanCaustics
    {
        static readonly int StrengthId = Shader.PropertyToID("_Strength");
        readonly OceanContext ctx;
        readonly List<Transform> roots = new List<Transform>();
        /// <summary>
        /// One material is shared by every attached district.
        /// </summary>
        public readonly Material Material = new Material(Shader.Find("Garrito/OceanCaustics")) { name = "Thalassa caustics" };
        public OceanCaustics(OceanContext ctx) { this.ctx = ctx; ctx.Caustics = this; }
        /// <summary>
        /// Null and already attached roots are ignored.
        /// </summary>
        public void Attach(Transform root) { if (root && !roots.Contains(root)) roots.Add(root); }
        public void OnDistrictLoaded(string id, Transform root) => Attach(root);
        public void Apply()
        {
            // Caustics are off above water; a full storm cuts them to 40% of the daylight value.
            Material.SetFloat(StrengthId, ctx.Underwater ? ctx.DaylightTrue * (1f - ctx.StormFactor * 0.6f) : 0f);
        }
    }

    public static class OceanFloor
    {
        /// <summary>
        /// Without a stream the seabed height is 0.
        /// </summary>
        public static float At(OceanContext ctx, Vector3 p) => ctx.Stream != null ? ctx.Stream.SeabedHeight(p) : 0f;
    }

    // Models are Resources prefabs under Ocean/ (the art is a blank placeholder); the nodes the game
    // looks up in a model come from the world data's "models" table, in the model's own web frame.
    public static class OceanModels
    {
        public static GameObject Spawn(string file, Vector3 pos, Transform parent)
        {
            // The .glb extension is dropped to form both the Resources path under Ocean/ and the
            // object's name.
            string name = file.Replace(".glb", "");
            var prefab = Resources.Load<GameObject>("Ocean/" + name);
            // A missing prefab throws instead of returning null.
            if (!prefab) throw new System.IO.FileNotFoundException("Thalassa model missing: " + file);
            var go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.name = name;
            go.transform.position = pos;
            // With no current context or data, the chain yields null and no nodes are added.
            var nodes = OceanContext.Current?.Data?.WorldNode["models"][name];
            // Only a dictionary entry adds nodes: each key becomes an empty child at the local
            // position stored for it.
            if (nodes.HasValue && nodes.Value.Raw is Dictionary<string, object> d)
                foreach (var n in d.Keys)
                {
                    var t = new GameObject(n).transform;
                    t.SetParent(go.transform, false);
                    t.localPosition = nodes.Value[n].Pos;
                }
            return go;
        }
        public static void Play(Animation anim, string clip, float speed, bool loop)
        {
            // A missing Animation or an unknown clip is ignored.
            if (!anim || anim[clip] == null) return;
            anim[clip].speed = speed;
            // A non-looping clip uses ClampForever, so it holds its last frame.
            anim[clip].wrapMode = loop ? WrapMode.Loop : WrapMode.ClampForever;
            anim.Play(clip);
        }
    }

    // The sea surface: a plane at sea level, its waves from the weather.
    public sealed class OceanWater
    {
        static readonly int WaveAId = Shader.PropertyToID("_WaveA"), WaveCId = Shader.PropertyToID("_WaveC"), TintId = Shader.PropertyToID("_Tint");
        readonly OceanContext ctx; readonly Transform plane;
        public readonly Material Material = new Material(Shader.Find("Garrito/OceanWater")) { name = "Thalassa water" };
        public OceanWater(OceanContext ctx)
        {
            this.ctx = ctx; ctx.Water = this;
            plane = new GameObject("Sea surface", typeof(MeshFilter), typeof(MeshRenderer)).transform;
            plane.SetParent(ctx.WorldRoot, false);
            // A grid for the shader's waves, as wide as the world on each side of the camera it follows.
            const int N = 128; float size = ctx.Data.HalfWorld * 4f;
            var v = new List<Vector3>(); var tri = new List<int>();
            for (int z = 0; z <= N; z++)
                for (int x = 0; x <= N; x++)
                {
                    v.Add(new Vector3((x / (float)N - 0.5f) * size, 0f, (z / (float)N - 0.5f) * size));
                    // Each cell makes two triangles; a is the cell's corner and b is the vertex
                    // one row up.
                    if (x < N && z < N) { int a = z * (N + 1) + x, b = a + N + 1; tri.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 }); }
                }
            plane.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "Thalassa sea", vertices = v.ToArray(), triangles = tri.ToArray() };
            plane.GetComponent<MeshRenderer>().sharedMaterial = Material;
        }
        public static void Amplitudes(OceanWeather w, out float waveA, out float waveC)
        {
            float storm = w?.Storm ?? 0f;
            // Calm water gives amplitudes 0.25 and 0.15, and a full storm gives 1.35 and 0.75.
            waveA = 0.25f + 1.1f * storm; waveC = 0.15f + 0.6f * storm;
        }
        /// <summary>
        /// The wave offset from sea level is two crossed long waves scaled by waveA plus a shorter
        /// diagonal wave scaled by waveC, so its size never exceeds waveA + waveC.
        /// </summary>
        public static float HeightAt(float webX, float webZ, float t, float waveA, float waveC) =>
            waveA * Mathf.Sin(webX * 0.045f + t * 0.9f) * Mathf.Cos(webZ * 0.038f + t * 0.7f) + waveC * Mathf.Sin((webX + webZ) * 0.11f + t * 1.7f);
        public void Tick()
        {
            var c = ctx.Camera.transform.position;
            // The plane follows the camera in x and z and stays at sea level, so the grid stays
            // centred on the view.
            plane.position = new Vector3(c.x, OceanWorld.Surface, c.z);
        }
        public void ApplyMaterial()
        {
            Amplitudes(ctx.Weather, out float a, out float c);
            Material.SetFloat(WaveAId, a); Material.SetFloat(WaveCId, c);
            // The tint runs from dark blue at night to a lighter blue at full daylight.
            Material.SetColor(TintId, Color.Lerp(new Color(0.02f, 0.1f, 0.2f), new Color(0.1f, 0.45f, 0.6f), ctx.DaylightTrue));
        }
    }

    // Post effects: underwater tint and storm grain, as values for the renderer.
    public sealed class OceanVisuals
    {
        public bool UnderwaterLook { get; private set; }
        public float Grain { get; private set; }
        public readonly bool Mobile;
        public OceanVisuals(Transform root, bool mobile) { Mobile = mobile; }
        public void Tick(Camera cam, bool nearOrBelowSurface, int quality, float storm)
        {
            UnderwaterLook = nearOrBelowSurface;
            // Low quality turns grain off; above that, a full storm gives 0.4.
            Grain = quality > 0 ? storm * 0.4f : 0f;
        }
    }

    // Rain and wind on screen follow the weather.
    public sealed class OceanWeatherFx
    {
        readonly OceanContext ctx;
        public float Rain { get; private set; }
        /// <summary>
        /// SetRain is forwarded to the weather when one exists.
        /// </summary>
        public OceanWeatherFx(OceanContext ctx) { this.ctx = ctx; ctx.WeatherFx = this; ctx.SetRain = on => ctx.Weather?.Rain(on); }
        public void Apply()
        {
            var s = ctx.Weather?.State;
            // No rain underwater; a storm gives full rain and rain gives half.
            Rain = ctx.Underwater ? 0f : s == "storm" ? 1f : s == "rain" ? 0.5f : 0f;
        }
    }

    // Calm, breeze, rain, storm: a new state every few minutes; storm and visibility ease towards it.
    public sealed class OceanWeather
    {
        static readonly string[] States = { "calm", "breeze", "rain", "storm" };
        readonly Action<string> notice;
        /// <summary>
        /// next is the number of seconds until the next random change, starting at 240; storm is
        /// the eased factor.
        /// </summary>
        float next = 240f, storm;
        /// <summary>
        /// own holds the state saved while Rain overrides the weather.
        /// </summary>
        string own;
        public string State { get; private set; } = "calm";
        public float Storm => storm;
        public float Visibility => 1f - 0.55f * storm;
        public OceanWeather(Action<string> notice) { this.notice = notice; }
        public void Set(string state, bool force)
        {
            // Unknown names are ignored, and so is the current state unless forced.
            if (Array.IndexOf(States, state) < 0 || (state == State && !force)) return;
            // Every change resets the timer to between 180 and 360 seconds.
            State = state; next = 180f + UnityEngine.Random.Range(0f, 180f);
            // Forcing snaps the storm factor to its target instead of easing towards it.
            if (force) storm = Target;
            OceanBus.Emit("weather", state);
            if (state == "storm") { notice?.Invoke(OceanText.Get("weather.storm")); OceanBus.Emit("storm-warning", null); }
        }
        float Target => State == "storm" ? 1f : State == "rain" ? 0.45f : State == "breeze" ? 0.15f : 0f;
        // Rain on (true), clear (false), or the weather's own state back (null).
        public void Rain(bool? on)
        {
            // Null restores the saved state with force and clears it; with no override active it
            // does nothing.
            if (on == null) { if (own != null) Set(own, true); own = null; return; }
            // The state is saved only on the first override, so repeated Rain calls still restore
            // the state that came before them.
            own ??= State;
            Set(on.Value ? "rain" : "calm", true);
        }
        public void Tick(float dt)
        {
            // The storm factor moves by 0.05 per second, so going from calm to a full storm takes
            // 20 seconds.
            storm = Mathf.MoveTowards(storm, Target, dt * 0.05f);
            // Random changes pause while an override is active.
            if (own != null || (next -= dt) > 0) return;
            // The draw may pick the current state, which Set ignores; the next line resets the
            // timer either way.
            Set(States[UnityEngine.Random.Range(0, States.Length)], false);
            next = 180f + UnityEngine.Random.Range(0f, 180f);
        }
    }

    // Gulls circling the surface sites; they hide when the camera is deep.
    public sealed class OceanGulls
    {
        readonly Transform flock;
        /// <summary>
        /// Each bird stores its transform, circle centre, radius and phase.
        /// </summary>
        readonly List<(Transform t, Vector3 c, float r, float ph)> birds = new List<(Transform, Vector3, float, float)>();
        public int Count => birds.Count;
        public OceanGulls(OceanData data, Transform root)
        {
            flock = new GameObject("Surface gulls").transform;
            flock.SetParent(root, false);
            int i = 0;
            foreach (var s in data.WorldNode["surfaceSites"].Items)
                for (int k = 0; k < 3; k++, i++)
                {
                    var t = new GameObject("gull").transform; t.SetParent(flock, false);
                    // Three birds per site circle at radii 8, 12 and 16, with phases 2.1 apart,
                    // counted across all birds.
                    birds.Add((t, s["pos"].Pos, 8f + 4f * k, i * 2.1f));
                }
        }
        public void Tick(float time, float cameraY, bool mobile)
        {
            // Gulls show only while the camera is less than 12 units below the surface.
            bool on = cameraY > OceanWorld.Surface - 12f;
            OceanLife.Show(flock.gameObject, on);
            if (!on) return;
            foreach (var (t, c, r, ph) in birds)
            {
                float a = time * 0.35f + ph;
                // Each bird circles at 0.35 rad per second, 9 units above the surface, bobbing 1.5
                // up and down.
                t.position = new Vector3(c.x + Mathf.Cos(a) * r, OceanWorld.Surface + 9f + Mathf.Sin(time + ph) * 1.5f, c.z + Mathf.Sin(a) * r);
                // The bird faces along the circle's tangent, which is (-sin a, cos a) for the
                // position (cos a, sin a).
                t.rotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a)));
            }
        }
    }

    // Floats and buoys at the surface sites, riding the waves.
    public sealed class OceanSurfaceLife
    {
        readonly OceanContext ctx;
        readonly List<Transform> floats = new List<Transform>();
        public OceanSurfaceLife(OceanContext ctx)
        {
            this.ctx = ctx; ctx.SurfaceLife = this;
            foreach (var s in ctx.Data.WorldNode["surfaceSites"].Items)
            {
                var t = new GameObject("buoy " + s["id"].Str("")).transform;
                // Each buoy sits 6 units from its site on both x and z.
                t.SetParent(ctx.WorldRoot, false); t.position = s["pos"].Pos + new Vector3(6, 0, 6);
                floats.Add(t);
            }
        }
        public void Tick(float dt)
        {
            foreach (var t in floats)
            {
                var w = OceanLife.Web(t.position);
                // Only y changes: it is set to OceanLife.WaveAt at the buoy's web-frame position
                // and the current time.
                t.position = new Vector3(t.position.x, OceanLife.WaveAt(ctx, w.x, w.z, ctx.T), t.position.z);
            }
        }
    }
}
