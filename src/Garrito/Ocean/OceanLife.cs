using System;
using UnityEngine;

namespace Garrito.Ocean {
public static class OceanLife
{
    public const float SURFACE = 38f;

    /// <summary>
    /// For example, vx 0 and vz 1 give -π/2.
    /// </summary>
    public static float Heading(float vx, float vz) { return Mathf.Atan2(-vz, vx); }   // web(dx,dz) -> Unity(x,z)
    /// <summary>
    /// The difference is wrapped to [-π, π) so the blend turns the short way. For angles within ±π
    /// the sum stays non-negative, so C#'s sign-keeping % does not matter. Example: a 3.0 and b
    /// -3.0 step +0.283·k across π.
    /// </summary>
    public static float AngLerp(float a, float b, float k) { return a + ((b - a + 3 * Mathf.PI) % (2 * Mathf.PI) - Mathf.PI) * k; }
    /// <summary>
    /// Smoothstep: 0 at or below e0, 1 at or above e1, with an eased 3t²−2t³ in between.
    /// </summary>
    public static float Smooth(float e0, float e1, float x) { float t = Mathf.Clamp01((x - e0) / (e1 - e0)); return t * t * (3 - 2 * t); }

    // JS Math.round rounds halves toward +infinity (Math.round(-8.5) = -8); seeds derived from rounded
    // coordinates go through JsRound so they match the web build.
    public static double JsRound(double v) { return Math.Floor(v + 0.5); }

    // --- the site's own frames ---
    // Euler angles composed per rotation order as three.js does; the default is "XYZ".
    public static Quaternion WebEulerQ(float x, float y, float z, string order = "XYZ")
    {
        var rx = new Quaternion(Mathf.Sin(x * 0.5f), 0, 0, Mathf.Cos(x * 0.5f));       // roll
        var ry = new Quaternion(0, Mathf.Sin(y * 0.5f), 0, Mathf.Cos(y * 0.5f));       // heading
        var rz = new Quaternion(0, 0, Mathf.Sin(z * 0.5f), Mathf.Cos(z * 0.5f));       // pitch
        // The order string is the left-to-right order of the product. Any unrecognised order falls
        // back to XYZ.
        switch (order)
        {
            case "YXZ": return ry * rx * rz;
            case "YZX": return ry * rz * rx;
            case "ZXY": return rz * rx * ry;
            case "ZYX": return rz * ry * rx;
            case "XZY": return rx * rz * ry;
            default:    return rx * ry * rz;
        }
    }
    public static Quaternion WebEuler(float x, float y, float z, string order = "XYZ") { return OceanCoords.RotFromWeb(WebEulerQ(x, y, z, order)); }
    public static void Place(Transform t, Vector3 web, Quaternion webRotation) { t.SetPositionAndRotation(OceanCoords.FromWeb(web), OceanCoords.RotFromWeb(webRotation)); }

    // A Unity position in the site's frame.
    public static Vector3 Web(Vector3 unity) { return OceanCoords.ToWeb(unity); }

    // --- site math ---

    public static void Amplitudes(OceanContext ctx, out float waveA, out float waveC) { OceanWater.Amplitudes(ctx?.Weather, out waveA, out waveC); }
    public static float WaveH(float webX, float webZ, float t, float waveA, float waveC) { return OceanWater.HeightAt(webX, webZ, t, waveA, waveC); }
    // Unity-frame water height under a web position (swim/dive bob): SURFACE + the waves at the web x/z.
    public static float WaveAt(OceanContext ctx, float webX, float webZ, float t) { Amplitudes(ctx, out float a, out float c); return SURFACE + WaveH(webX, webZ, t, a, c); }
    /// <summary>
    /// The stronger of the weather storm and the context factor; a missing one counts as 0.
    /// </summary>
    public static float Storm(OceanContext ctx) { return Mathf.Max(ctx?.Weather?.Storm ?? 0f, ctx?.StormFactor ?? 0f); }
    public static bool StormState(OceanContext ctx) { return ctx?.Weather?.State == "storm"; }

    // Bathymetry under a web column.
    public static float SeabedAt(OceanContext ctx, float webX, float webZ)
    {
        // -20 stands in when there is no streaming; the same value is used for a missing context
        // in FloorAt.
        return ctx?.Stream == null ? -20f : ctx.Stream.SeabedHeight(OceanCoords.FromWebXZ(webX, webZ, 0f));
    }
    public static float FloorAt(OceanContext ctx, float webX, float webZ, float fromY)
    {
        return ctx == null ? -20f : ctx.FloorFrom(OceanCoords.FromWebXZ(webX, webZ, 0f), fromY);
    }

    public static Transform Model(string file, Transform parent, float scale = 1f, string clip = null, float speed = 1f)
    {
        var t = OceanModels.Spawn(file, Vector3.zero, parent).transform;
        t.localScale = Vector3.one * scale;
        if (clip != null) OceanModels.Play(t.GetComponentInChildren<Animation>(), clip, speed, true);
        return t;
    }

    // Animated sea life must animate while out of camera: crabs ride the floor and scroll off constantly.
    public static void NoCull(Transform root)
    {
        foreach (var rend in root.GetComponentsInChildren<SkinnedMeshRenderer>(true)) rend.updateWhenOffscreen = true;
    }

    // Visibility through the active flag, only touched when it changes.
    public static void Show(GameObject go, bool on) { if (go && go.activeSelf != on) go.SetActive(on); }

    // CrossFade restarts the named clip from 0.
    public static void CrossFade(Animation a, string clip, float fade, WrapMode wrap, float speed = 1f)
    {
        if (!a) return;
        var state = a[clip];
        if (state == null) return;
        state.wrapMode = wrap; state.speed = speed; state.time = 0f;
        if (fade <= 0f) a.Play(clip); else a.CrossFade(clip, fade);
    }

    // A kelp-shader material with the given color, no sway and optional vertex colors.
    public static Material Lit(Color srgb, bool vertexColors, bool doubleSided = true)
    {
        var m = OceanKelp.NewMaterial();
        m.SetColor(OceanKelp.BaseColor, srgb);
        m.SetFloat(OceanKelp.Roughness, 1f); m.SetFloat(OceanKelp.Metallic, 0f);
        // Span 1 with zero amplitude leaves the blades unswayed.
        m.SetVector(OceanKelp.KelpB, new Vector4(0f, 1f, 0f, 0f));
        m.SetFloat("_VertexColors", vertexColors ? 1 : 0);
        // 2 culls back faces.
        m.SetFloat("_Cull", doubleSided ? 0f : 2f);
        return m;
    }

    // Park-Miller PRNG seeded from a position, for deterministic choices.
    public sealed class Seeded
    {
        long s;
        /// <summary>
        /// The seed lands in [1, 2147483646] and is never 0, which would lock the generator at 0.
        /// For example, (1, 0) seeds 92822.
        /// </summary>
        public Seeded(double x, double z, int k = 0) { s = (long)Math.Abs(JsRound(x * 92821d + z * 68917d + k * 7919)) % 2147483646 + 1; }
        /// <summary>
        /// s stays below 2^31, so s·16807 stays below 2^46 and fits a long. Starting from 92822,
        /// the first value is 1560059354, which returns about 0.7265.
        /// </summary>
        public float Next() { s = s * 16807 % 2147483647; return (float)(s / 2147483647.0); }
    }
}
}
