/*
 * Collects rendering helpers. OceanGameplayFx builds point lights, URP materials and quad, cone
 * and sphere meshes; OceanMaterials moves glTF colour properties onto a URP shader; OceanCanvas2D
 * is a software rasteriser. The canvas keeps premultiplied pixels in Px, a list of subpaths with a
 * parallel list of closed flags, an optional circular clip and a dash pattern. Path calls build
 * polylines, then Fill and Stroke hand polygons to one scanline routine, and every painted pixel
 * passes through BlendPremul, which applies the clip. ToTexture writes the result out as a
 * straight-alpha Texture2D.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Garrito.Ocean
{
    // Small meshes, lights and colours for the gameplay effects.
    public static class OceanGameplayFx
    {
        public enum Mode { Halo, Flat, Lit }
        /// <summary>
        /// A single static block is reused by each SetColor call, which reads, changes and writes
        /// it at once.
        /// </summary>
        static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public static Light PointLight(string name, Transform parent, Color color, float intensity, float range)
        {
            var go = new GameObject(name, typeof(Light));
            go.transform.SetParent(parent, false);
            var l = go.GetComponent<Light>(); l.type = LightType.Point; l.color = color; l.intensity = intensity; l.range = range;
            return l;
        }
        public static Color Hex(int rgb) => Hex(rgb, 1f);
        /// <summary>
        /// Unpacks 0xRRGGBB into channels: 0xFF8000 gives (1, 0.502, 0, alpha).
        /// </summary>
        public static Color Hex(int rgb, float alpha) => new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, alpha);
        // A renderer of the mesh; additive halos and flat colours are unlit, without shadows.
        public static MeshRenderer Make(string name, Mesh mesh, Transform parent, Mode mode, Color color, bool transparent, bool doubleSided, bool shadows)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.GetComponent<MeshRenderer>();
            // Transparent materials take render queue 3000, and opaque ones take 2000.
            var m = new Material(Shader.Find(mode == Mode.Lit ? "Universal Render Pipeline/Lit" : "Universal Render Pipeline/Unlit")) { name = name, renderQueue = transparent ? 3000 : 2000 };
            m.SetColor("_BaseColor", color);
            // URP's _Cull uses 0 for no culling and 2 for back-face culling.
            m.SetFloat("_Cull", doubleSided ? 0 : 2);
            if (transparent)     // URP transparent surface; halos add their light
            {
                // _Surface 1 selects transparent, and _Blend 2 is URP's additive mode, 0 its alpha
                // mode; depth writes are off.
                m.SetFloat("_Surface", 1); m.SetFloat("_Blend", mode == Mode.Halo ? 2 : 0); m.SetFloat("_ZWrite", 0);
                m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                // Halos blend SrcAlpha plus One (additive); others use standard alpha blending.
                m.SetFloat("_DstBlend", (float)(mode == Mode.Halo ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); m.SetOverrideTag("RenderType", "Transparent");
            }
            r.sharedMaterial = m;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = shadows;
            return r;
        }
        public static void SetColor(Renderer r, Color c)
        {
            if (!r) return;
            // A property block gives a renderer its own colour without creating a new material.
            r.GetPropertyBlock(block); block.SetColor("_BaseColor", c); r.SetPropertyBlock(block);
        }
        public static void Billboard(Transform t, Camera cam) { if (t && cam) t.rotation = cam.transform.rotation; }
        // The web build's light units to Unity's.
        public static float LightIntensity(float web) => web / 4f;
        static Mesh quad;
        public static Mesh Quad()
        {
            // The mesh is built once and the same instance is shared by every caller.
            if (quad) return quad;
            quad = new Mesh { name = "Thalassa quad", vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) }, triangles = new[] { 0, 2, 1, 0, 3, 2 } };
            quad.RecalculateBounds();
            return quad;
        }
        // A cone along +z from its tip, of radius 1 at z = 1 (r is the tip radius).
        public static Mesh Cone(int segments, float r)
        {
            var v = new List<Vector3>(); var tri = new List<int>();
            for (int i = 0; i < segments; i++)
            {
                float a = i * Mathf.PI * 2 / segments;
                // Each segment adds two vertices: one on the tip ring at z = 0 with radius r, one
                // on the base ring at z = 1 with radius 1.
                v.Add(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0)); v.Add(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 1));
                // The last segment wraps around to the first.
                int n = (i + 1) % segments;
                // Only the side wall is built, as two triangles per segment.
                tri.AddRange(new[] { i * 2, n * 2, i * 2 + 1, n * 2, n * 2 + 1, i * 2 + 1 });
            }
            var m = new Mesh { name = "Thalassa cone", vertices = v.ToArray(), triangles = tri.ToArray() };
            m.RecalculateBounds();
            return m;
        }
        public static Mesh Sphere(int lon, int lat)
        {
            var v = new List<Vector3>(); var tri = new List<int>();
            for (int y = 0; y <= lat; y++)
                for (int x = 0; x <= lon; x++)
                {
                    // th is the angle from +y and ph the angle around the y axis.
                    float th = y * Mathf.PI / lat, ph = x * Mathf.PI * 2 / lon;
                    // The sphere has radius 0.5, so it is one unit across; the seam column is
                    // repeated, giving (lon + 1) × (lat + 1) vertices.
                    v.Add(new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * .5f);
                    if (x < lon && y < lat) { int a = y * (lon + 1) + x, b = a + lon + 1; tri.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 }); }
                }
            var m = new Mesh { name = "Thalassa sphere", vertices = v.ToArray(), triangles = tri.ToArray() };
            m.RecalculateBounds();
            return m;
        }
    }

    // While the screen overlay is up, glow materials draw in its queue.
    public static class OceanOverlayBridge
    {
        public static bool Active { get; set; }
        /// <summary>
        /// Overlay uses queue 4000, drawing after the usual transparent queue of 3000.
        /// </summary>
        public static void Route(Material m, bool overlay) { if (m) m.renderQueue = overlay ? 4000 : 3000; }
        public static void Hold(ref bool held, bool want) => held = want;
    }

    public static class OceanEmissiveStrength
    {
        public static readonly int PropertyId = Shader.PropertyToID("emissiveStrength");
    }

    // glTF materials onto the URP shader: colour and emission carried across.
    public static class OceanMaterials
    {
        public static Material Remap(Material m, Shader target)
        {
            if (!m) return m;
            // The glTF values are read before the shader changes, because HasProperty checks the
            // material's current shader.
            var baseColor = m.HasProperty("baseColorFactor") ? m.GetColor("baseColorFactor") : (Color?)null;
            var emissive = m.HasProperty("emissiveFactor") ? m.GetColor("emissiveFactor") : (Color?)null;
            // A null target keeps the shader but still copies the colours.
            if (target) m.shader = target;
            if (baseColor != null) m.SetColor("_BaseColor", baseColor.Value);
            if (emissive != null) { m.SetColor("_EmissionColor", emissive.Value); m.EnableKeyword("_EMISSION"); }
            return m;
        }
    }

    // A CPU canvas in the manner of HTML's 2D context: y down, premultiplied colour pixels, paths of
    // lines, curves and arcs, filled (nonzero) or stroked (with dashes), and a circular clip.
    public sealed class OceanCanvas2D
    {
        public readonly int W, H;
        public readonly Color[] Px;
        readonly List<List<Vector2>> path = new List<List<Vector2>>();
        readonly List<bool> closed = new List<bool>();
        Vector3? clip;
        public float[] Dash { get; set; }
        public OceanCanvas2D(int w, int h) { W = w; H = h; Px = new Color[w * h]; }

        public static Color Premul(Color c) => new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
        /// <summary>
        /// A near-zero alpha becomes transparent black instead of dividing by almost nothing.
        /// </summary>
        public static Color Unpremul(Color c) => c.a > 1e-5f ? new Color(c.r / c.a, c.g / c.a, c.b / c.a, c.a) : new Color(0, 0, 0, 0);
        public void BlendPremul(int i, Color p, float coverage)
        {
            if (coverage <= 0) return;
            // The clip is tested at the pixel centre, and pixels outside the radius are dropped
            // whole, giving a hard edge.
            if (clip != null) { float x = i % W + .5f - clip.Value.x, y = i / W + .5f - clip.Value.y; if (x * x + y * y > clip.Value.z * clip.Value.z) return; }
            float k = Mathf.Min(1f, coverage), a = p.a * k; var d = Px[i];
            // Source-over with premultiplied colour: 50% white, (0.5, 0.5, 0.5, 0.5), at full
            // coverage over opaque black gives (0.5, 0.5, 0.5, 1).
            Px[i] = new Color(p.r * k + d.r * (1 - a), p.g * k + d.g * (1 - a), p.b * k + d.b * (1 - a), a + d.a * (1 - a));
        }
        public void FillAll(Color c) { var p = Premul(c); for (int i = 0; i < Px.Length; i++) Px[i] = p; }
        public void FillRect(float x, float y, float w, float h, Color c)
        {
            var p = Premul(c);
            for (int py = Mathf.Max(0, Mathf.FloorToInt(y)); py < Mathf.Min(H, Mathf.CeilToInt(y + h)); py++)
            {
                // Partial rows get fractional coverage: y = 0.25 and h = 1 give row 0 a value of
                // 0.75 and row 1 a value of 0.25; columns work the same way.
                float cy = Mathf.Clamp01(Mathf.Min(y + h, py + 1) - Mathf.Max(y, py));
                for (int px = Mathf.Max(0, Mathf.FloorToInt(x)); px < Mathf.Min(W, Mathf.CeilToInt(x + w)); px++)
                    BlendPremul(py * W + px, p, cy * Mathf.Clamp01(Mathf.Min(x + w, px + 1) - Mathf.Max(x, px)));
            }
        }
        // Bilinear, premultiplied, clamped at the edges.
        public Color Sample(float x, float y)
        {
            // Pixel centres lie at +0.5, so coordinates shift before taking the integer part.
            float fx = Mathf.Clamp(x - .5f, 0, W - 1), fy = Mathf.Clamp(y - .5f, 0, H - 1);
            int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, W - 1), y1 = Math.Min(y0 + 1, H - 1);
            float tx = fx - x0, ty = fy - y0;
            return Color.Lerp(Color.Lerp(Px[y0 * W + x0], Px[y0 * W + x1], tx), Color.Lerp(Px[y1 * W + x0], Px[y1 * W + x1], tx), ty);
        }
        // Row 0 of a texture is the bottom: the canvas is flipped into it, colours un-premultiplied.
        public Texture2D ToTexture(Texture2D reuse, bool flipY, string name)
        {
            // The old texture is reused only when its size matches.
            var tex = reuse && reuse.width == W && reuse.height == H ? reuse : new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.name = name; tex.wrapMode = TextureWrapMode.Clamp;
            var o = new Color[W * H];
            // With flipY, canvas row y is written to texture row H - 1 - y.
            for (int y = 0; y < H; y++) for (int x = 0; x < W; x++) o[(flipY ? H - 1 - y : y) * W + x] = Unpremul(Px[y * W + x]);
            // No mipmaps are generated.
            tex.SetPixels(o); tex.Apply(false);
            return tex;
        }

        // --- paths ---
        List<Vector2> Cur => path.Count > 0 ? path[path.Count - 1] : null;
        /// <summary>
        /// With no current point, this is the origin, so a curve drawn on an empty path starts at
        /// (0, 0).
        /// </summary>
        Vector2 Last => Cur != null && Cur.Count > 0 ? Cur[Cur.Count - 1] : Vector2.zero;
        public void BeginPath() { path.Clear(); closed.Clear(); }
        public void MoveTo(float x, float y) { path.Add(new List<Vector2> { new Vector2(x, y) }); closed.Add(false); }
        /// <summary>
        /// A LineTo with no subpath starts one at that point.
        /// </summary>
        public void LineTo(float x, float y) { if (Cur == null) MoveTo(x, y); else Cur.Add(new Vector2(x, y)); }
        /// <summary>
        /// Closing marks the current subpath closed, then starts a new open subpath at its first
        /// point, so later lines continue from there.
        /// </summary>
        public void ClosePath() { if (closed.Count > 0) { closed[closed.Count - 1] = true; if (Cur.Count > 0) MoveTo(Cur[0].x, Cur[0].y); closed[closed.Count - 1] = false; } }
        public void QuadTo(float cx, float cy, float x, float y)
        {
            var a = Last; var c = new Vector2(cx, cy); var b = new Vector2(x, y);
            // The quadratic curve is flattened into 16 lines; BezierTo uses 20.
            for (int i = 1; i <= 16; i++) { float t = i / 16f, u = 1 - t; var p = a * (u * u) + c * (2 * u * t) + b * (t * t); LineTo(p.x, p.y); }
        }
        public void BezierTo(float c1x, float c1y, float c2x, float c2y, float x, float y)
        {
            var a = Last; var c1 = new Vector2(c1x, c1y); var c2 = new Vector2(c2x, c2y); var b = new Vector2(x, y);
            for (int i = 1; i <= 20; i++) { float t = i / 20f, u = 1 - t; var p = a * (u * u * u) + c1 * (3 * u * u * t) + c2 * (3 * u * t * t) + b * (t * t * t); LineTo(p.x, p.y); }
        }
        /// <summary>
        /// The rectangle's subpath stays current while closed, so a later LineTo adds to it.
        /// </summary>
        public void Rect(float x, float y, float w, float h) { MoveTo(x, y); LineTo(x + w, y); LineTo(x + w, y + h); LineTo(x, y + h); closed[closed.Count - 1] = true; }
        public void Arc(float x, float y, float r, float a0, float a1, bool ccw = false) => Ellipse(x, y, r, r, 0, a0, a1, ccw);
        public void Ellipse(float x, float y, float rx, float ry, float rot, float a0 = 0, float a1 = Mathf.PI * 2, bool ccw = false)
        {
            float span = ccw ? a0 - a1 : a1 - a0;
            // A negative span wraps by 2π and one of 2π or more becomes a full turn: drawing
            // clockwise from 0 to -π/2 gives 3π/2.
            if (span >= Mathf.PI * 2 || span < 0) span = span >= Mathf.PI * 2 ? Mathf.PI * 2 : span + Mathf.PI * 2;
            // About one vertex per 2 units of arc, with at least 8: a full circle of radius 40
            // gets 126.
            int n = Mathf.Max(8, Mathf.CeilToInt(span * Mathf.Max(rx, ry) / 2f));
            float cr = Mathf.Cos(rot), sr = Mathf.Sin(rot);
            // An arc continues the current subpath, so a line joins it from the previous end
            // point.
            bool start = Cur == null;
            for (int i = 0; i <= n; i++)
            {
                float a = a0 + (ccw ? -1 : 1) * span * i / n, ex = Mathf.Cos(a) * rx, ey = Mathf.Sin(a) * ry;
                float px = x + ex * cr - ey * sr, py = y + ex * sr + ey * cr;
                if (i == 0 && start) MoveTo(px, py); else LineTo(px, py);
            }
            // A full ellipse is marked closed.
            if (span >= Mathf.PI * 2 - 1e-3f) closed[closed.Count - 1] = true;
        }
        public void ClipCircle(float x, float y, float r) => clip = new Vector3(x, y, r);
        public void ResetClip() => clip = null;

        public void Fill(Color c) { var p = Premul(c); Scan(path, (x, y) => p); }
        public void Fill(Func<float, float, Color> shader) => Scan(path, (x, y) => Premul(shader(x, y)));
        // Each segment of the path (dashed if asked) as a quad with round joins.
        public void Stroke(Color c, float width)
        {
            var p = Premul(c); float h = width / 2;
            var polys = new List<List<Vector2>>();
            for (int s = 0; s < path.Count; s++)
            {
                var pts = new List<Vector2>(path[s]); if (closed[s] && pts.Count > 1) pts.Add(pts[0]);
                // left is the length still to go in the current dash entry; with no dash pattern
                // it never runs out.
                float along = 0; int di = 0; float left = Dash != null ? Dash[0] : float.MaxValue; bool on = true;
                for (int k = 0; k + 1 < pts.Count; k++)
                {
                    Vector2 a = pts[k], b = pts[k + 1]; float len = (b - a).magnitude; if (len < 1e-4f) continue;
                    var dir = (b - a) / len; float t = 0;
                    while (t < len)
                    {
                        float step = Mathf.Min(left, len - t);
                        if (on) polys.Add(Segment(a + dir * t, a + dir * (t + step), h));
                        t += step; left -= step; along += step;
                        // Even dash entries draw and odd ones skip; dash state carries across a
                        // subpath's segments but restarts for each subpath.
                        if (left <= 1e-4f && Dash != null) { di = (di + 1) % Dash.Length; left = Dash[di]; on = di % 2 == 0; }
                    }
                    // A disc at each drawn segment end rounds the join when the half-width is over
                    // 0.75 pixels.
                    if (on && h > 0.75f) polys.Add(Disc(b, h));
                }
            }
            Scan(polys, (x, y) => p);     // one pass, so overlaps at the joins are painted once
        }
        static List<Vector2> Segment(Vector2 a, Vector2 b, float h)
        {
            // o is the perpendicular offset of half the width on each side.
            var n = (b - a).normalized; var o = new Vector2(-n.y, n.x) * h;
            return new List<Vector2> { a + o, b + o, b - o, a - o };
        }
        static List<Vector2> Disc(Vector2 c, float r)
        {
            var l = new List<Vector2>();
            for (int i = 0; i < 12; i++) l.Add(c + new Vector2(Mathf.Cos(i * Mathf.PI / 6), -Mathf.Sin(i * Mathf.PI / 6)) * r);   // wound as the segments are
            return l;
        }
        // Nonzero-winding scanlines at four sub-rows a pixel, exact horizontal coverage per span.
        void Scan(List<List<Vector2>> polys, Func<float, float, Color> color)
        {
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (var poly in polys) foreach (var v in poly) { minY = Mathf.Min(minY, v.y); maxY = Mathf.Max(maxY, v.y); }
            // No vertices means nothing to draw.
            if (minY > maxY) return;
            int y0 = Mathf.Max(0, Mathf.FloorToInt(minY)), y1 = Mathf.Min(H - 1, Mathf.CeilToInt(maxY));
            var cov = new float[W]; var xs = new List<(float x, int d)>();
            for (int y = y0; y <= y1; y++)
            {
                Array.Clear(cov, 0, W); int lo = W, hi = -1;
                for (int sub = 0; sub < 4; sub++)
                {
                    // Four sample rows per pixel, at offsets 0.125, 0.375, 0.625 and 0.875.
                    float cy = y + (sub + .5f) / 4f; xs.Clear();
                    foreach (var poly in polys)
                        for (int k = 0; k < poly.Count; k++)
                        {
                            var a = poly[k]; var b = poly[(k + 1) % poly.Count];
                            // The half-open test counts a vertex shared by two edges only once;
                            // the direction is +1 for edges heading down in y and -1 for those
                            // heading up.
                            if ((a.y <= cy && b.y > cy) || (b.y <= cy && a.y > cy)) xs.Add((a.x + (cy - a.y) / (b.y - a.y) * (b.x - a.x), b.y > a.y ? 1 : -1));
                        }
                    if (xs.Count < 2) continue;
                    xs.Sort((u, v) => u.x.CompareTo(v.x));
                    int wind = 0;
                    for (int k = 0; k + 1 < xs.Count; k++)
                    {
                        // Nonzero rule: the span after crossing k is filled when the running
                        // winding is not zero.
                        wind += xs[k].d; if (wind == 0) continue;
                        float xa = Mathf.Max(0, xs[k].x), xb = Mathf.Min(W, xs[k + 1].x);
                        // Each sample row adds its horizontal overlap divided by 4, so a pixel
                        // covered on all four rows reaches 1; lo and hi bound the columns touched.
                        for (int px = (int)xa; px < W && px < xb; px++) { cov[px] += (Mathf.Min(xb, px + 1) - Mathf.Max(xa, px)) / 4f; lo = Math.Min(lo, px); hi = Math.Max(hi, px); }
                    }
                }
                // Colour is evaluated at the pixel centre, and BlendPremul caps coverage at 1.
                for (int px = lo; px <= hi; px++) if (cov[px] > 0) BlendPremul(y * W + px, color(px + .5f, y + .5f), cov[px]);
            }
        }
    }
}
