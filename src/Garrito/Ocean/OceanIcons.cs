/*
 * Builds small UI sprites from vector icon definitions written in SVG path syntax on a 24-unit
 * viewbox. Fill, Stroke, Circle and RoundRect turn shapes into polylines held in Part objects, and
 * Register or the built-in set store arrays of parts by name in defs. Get bakes an icon the first
 * time it is asked for: Rasterize scales each part onto a 384-pixel boolean mask, FillPaths sets
 * mask cells by nonzero-winding scanlines, and 4x4 blocks are averaged and blended into a 96-pixel
 * texture. The defs, cache and defaults fields are static state shared by all callers, and
 * Register, Has, Names and Get load the built-in icons before using defs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Garrito.Ocean
{
    // Thalassa's icon set as vector graphics. Each icon is its SVG path data,
    // rasterised once on the CPU at 4x4 supersampled coverage into a 96px sprite.
    // Registering an icon again drops its cached sprite, so the next lookup re-bakes it.
    public static class OceanIcons
    {
        /// <summary>
        /// The mask is Size * SS = 384 cells square, and each output pixel averages 16 of them.
        /// </summary>
        const int Size = 96, SS = 4;
        /// <summary>
        /// defs holds the shape definitions by name, and cache holds the sprite baked from each,
        /// filled lazily by Get.
        /// </summary>
        static readonly Dictionary<string, Part[]> defs = new Dictionary<string, Part[]>();
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        static bool defaults;

        /// <summary>
        /// Closed flags are dropped because FillPaths closes every contour by joining its last
        /// point back to its first.
        /// </summary>
        public static Part Fill(string path)
        {
            return new Part { fill = Parse(path, out _) };
        }

        /// <summary>
        /// Width is in viewbox units. The round flag only decides whether the two open ends of each
        /// contour get a disc cap.
        /// </summary>
        public static Part Stroke(string path, float width, bool round = true)
        {
            List<bool> closed;
            var strokes = Parse(path, out closed);
            return new Part { stroke = strokes, width = width, round = round, closed = closed };
        }

        /// <summary>
        /// Approximates the circle with 48 points. As a stroke it is flagged closed, so the segment
        /// from the last point back to the first is drawn too.
        /// </summary>
        public static Part Circle(float cx, float cy, float r, bool fill = true, float width = 1.8f)
        {
            const int N = 48;
            var pts = new List<Vector2>(N);
            for (int i = 0; i < N; i++)
            {
                float a = i * Mathf.PI * 2f / N;
                pts.Add(new Vector2(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r));
            }
            return fill
                ? new Part { fill = new List<List<Vector2>> { pts } }
                : new Part { stroke = new List<List<Vector2>> { pts }, closed = new List<bool> { true }, width = width, round = true };
        }

        public static Part RoundRect(float x, float y, float w, float h, float r)
        {
            var pts = new List<Vector2>();
            // Adds 9 points per corner, stepping PI/16 for 8 steps, so each corner sweeps a
            // quarter turn from its start angle a0.
            void Corner(float cx, float cy, float a0)
            {
                for (int i = 0; i <= 8; i++)
                {
                    float a = a0 + i * Mathf.PI / 16f;
                    pts.Add(new Vector2(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r));
                }
            }
            // Corner is a closure, so it reads r when it is called, after this clamp. For example,
            // w=8, h=2.6, r=1.1 gives min(1.1, 1.3), so r stays 1.1.
            r = Mathf.Min(r, Mathf.Min(w, h) / 2f);
            // Corners run top-right, bottom-right, bottom-left, top-left in the y-down viewbox,
            // which makes one continuous outline.
            Corner(x + w - r, y + r, -Mathf.PI / 2);
            Corner(x + w - r, y + h - r, 0);
            Corner(x + r, y + h - r, Mathf.PI / 2);
            Corner(x + r, y + r, Mathf.PI);
            return new Part { fill = new List<List<Vector2>> { pts } };
        }

        /// <summary>
        /// A part may carry fill contours, stroke contours or both. Its colour alpha is multiplied
        /// by opacity when it is baked. Paint and Opacity return the same instance so calls can be
        /// chained.
        /// </summary>
        public sealed class Part
        {
            internal List<List<Vector2>> fill, stroke;
            internal List<bool> closed;
            internal float width;
            internal bool round;
            internal Color color = Color.white;
            internal float opacity = 1f;
            public Part Paint(Color c) { color = c; return this; }
            public Part Opacity(float o) { opacity = o; return this; }
        }

        public static void Register(string name, params Part[] parts)
        {
            // Defaults runs first because it writes its names without checking for existing
            // entries, and a later first run would overwrite this registration.
            Defaults();
            defs[name] = parts;
            // The implicit bool test skips a sprite that Unity has already destroyed. The texture
            // is destroyed along with the sprite because each baked sprite owns its own texture.
            if (cache.TryGetValue(name, out var old) && old) { UnityEngine.Object.Destroy(old.texture); UnityEngine.Object.Destroy(old); }
            cache.Remove(name);
        }

        public static bool Has(string name) { Defaults(); return defs.ContainsKey(name); }
        /// <summary>
        /// This returns the live key collection of defs, so it changes as icons are registered or
        /// missing names are added by Get.
        /// </summary>
        public static IEnumerable<string> Names { get { Defaults(); return defs.Keys; } }

        // An unknown icon is reported once and registered empty; empty icons
        // return null.
        public static Sprite Get(string name)
        {
            Defaults();
            // The truthiness check makes a destroyed cached sprite count as a miss, so the icon is
            // baked again.
            if (cache.TryGetValue(name, out var s) && s) return s;
            if (!defs.TryGetValue(name, out var parts))
            {
                Debug.LogWarning("Thalassa icon missing: " + name);
                // Registering the name with no parts means later calls find it in defs and return
                // null at the length check without logging the warning again.
                defs[name] = new Part[0];
                return null;
            }
            if (parts.Length == 0) return null;
            s = Rasterize(name, parts);
            cache[name] = s;
            return s;
        }

        static void Defaults()
        {
            if (defaults) return;
            defaults = true;
            var gold = OceanTheme.Gold;

            // Every coordinate below is in the 24x24 viewbox. Here M starts the contour and the
            // following bare pairs become implicit line segments, which Z closes.
            defs["arrow"] = new[] { Fill("M12 2 20 20 12 15.5 4 20Z") };
            // A hollow hub ring plus eight spokes. Each spoke starts with its own M, so each is a
            // separate open contour with flat ends.
            defs["gear"] = new[]
            {
                Circle(12, 12, 3.2f, false, 1.8f),
                Stroke("M12 2.8v2.4M12 18.8v2.4M21.2 12h-2.4M5.2 12H2.8M18.5 5.5l-1.7 1.7M7.2 16.8l-1.7 1.7M18.5 18.5l-1.7-1.7M7.2 7.2 5.5 5.5", 1.8f, false)
            };
            defs["book"] = new[]
            {
                Stroke("M3 5.5C5.5 4 8.5 4 12 6c3.5-2 6.5-2 9-.5V19c-2.5-1.5-5.5-1.5-9 .5-3.5-2-6.5-2-9-.5z", 1.8f),
                Stroke("M12 6v13.5", 1.8f),
                Stroke("m15.5 9.5 1.5 1.5 1.5-1.5M16 13l1 1", 1.8f)
            };
            // Three layers are composited in array order: the tinted body, the thin ribs at 55%
            // opacity over it, and then the base bar.
            defs["shell"] = new[]
            {
                Fill("M12 3C6.5 3 2.5 8 2.5 13.5c0 .6.4 1 1 1.1l2.2.3.4 2.4c.1.5.5.8 1 .8h9.8c.5 0 .9-.3 1-.8l.4-2.4 2.2-.3c.6-.1 1-.5 1-1.1C21.5 8 17.5 3 12 3z").Paint(gold).Opacity(.9f),
                Stroke("M12 4.5v12.4M8.2 5.6 9.6 17M15.8 5.6 14.4 17M5.3 8.3 7.3 17M18.7 8.3 16.7 17", 1f, false).Paint(OceanTheme.Hex("#7a4a10", 1f)).Opacity(.55f),
                RoundRect(8, 18.2f, 8, 2.6f, 1.1f).Paint(gold)
            };
            defs["shell-mono"] = new[] { Fill("M12 3C6.5 3 2.5 8 2.5 13.5c0 .6.4 1 1 1.1l2.2.3.4 2.4c.1.5.5.8 1 .8h9.8c.5 0 .9-.3 1-.8l.4-2.4 2.2-.3c.6-.1 1-.5 1-1.1C21.5 8 17.5 3 12 3z").Opacity(.9f),
                RoundRect(8, 18.2f, 8, 2.6f, 1.1f) };
            defs["sound"] = new[]
            {
                Fill("M3.5 9.2h3.8L12 5v14l-4.7-4.2H3.5z"),
                Stroke("M15.2 9c.9.8 1.4 1.8 1.4 3s-.5 2.2-1.4 3", 1.8f),
                Stroke("M17.8 6.3c1.7 1.5 2.7 3.5 2.7 5.7s-1 4.2-2.7 5.7", 1.8f)
            };
            defs["sound-off"] = new[] { Fill("M3.5 9.2h3.8L12 5v14l-4.7-4.2H3.5z"), Stroke("M15.5 9.5l5 5M20.5 9.5l-5 5", 1.8f) };
            defs["close"] = new[] { Stroke("M6.5 6.5l11 11M17.5 6.5l-11 11", 2f) };
            defs["back"] = new[] { Stroke("M19 12H5.5M11 6.2 5.2 12l5.8 5.8", 2f) };
            defs["chevron"] = new[] { Stroke("M9.5 6l6 6-6 6", 2f) };
            defs["check"] = new[] { Stroke("M5 12.5l4.5 4.5L19 7.5", 2.2f) };
            defs["diamond"] = new[] { Fill("M12 3 21 12 12 21 3 12z") };
            defs["sparkle"] = new[] { Fill("M12 2c.6 4.8 2.6 8.4 10 10-7.4 1.6-9.4 5.2-10 10-.6-4.8-2.6-8.4-10-10 7.4-1.6 9.4-5.2 10-10z") };
            defs["star"] = new[] { Fill("M12 2.5l2.9 6.1 6.6.8-4.9 4.5 1.3 6.6L12 17.2l-5.9 3.3 1.3-6.6-4.9-4.5 6.6-.8z") };
            defs["home"] = new[] { Fill("M12 4 3 11.2h2.6V19h12.8v-7.8H21z") };
            defs["map"] = new[] { Stroke("M3 6.5l6-2 6 2 6-2v13l-6 2-6-2-6 2z", 1.8f), Stroke("M9 4.5v13M15 6.5v13", 1.8f) };
            defs["up"] = new[] { Fill("M12 6 19.5 17.5h-15z") };
            defs["down"] = new[] { Fill("M12 18 4.5 6.5h15z") };
            // The shackle uses a relative arc command, which Arc turns into a half circle above
            // the lock body.
            defs["lock"] = new[] { RoundRect(5, 10.5f, 14, 10, 2), Stroke("M8 10.5V8a4 4 0 0 1 8 0v2.5", 1.8f) };
            defs["dot"] = new[] { Circle(12, 12, 6, true, 1.8f) };
            defs["ring"] = new[] { Circle(12, 12, 8, false, 2.4f) };
        }

        // ---- SVG path parsing: M L H V C S Q T A Z, lowercase relative, with the
        // SVG implicit repeat of a command's coordinates after the first pair.
        static List<List<Vector2>> Parse(string d, out List<bool> closedFlags)
        {
            var paths = new List<List<Vector2>>();
            var flags = new List<bool>();
            // The returned flags line up one-to-one with the contours. Each flag starts false when
            // its contour begins and is set by Z.
            closedFlags = flags;
            List<Vector2> cur = null;
            Vector2 p = Vector2.zero, start = Vector2.zero, lastCtrl = Vector2.zero;
            char prev = ' ';
            int i = 0;
            // Starting in M means a path that opens with a bare number begins a contour instead of
            // failing.
            char cmd = 'M';
            while (i < d.Length)
            {
                while (i < d.Length && (d[i] == ' ' || d[i] == ',')) i++;
                if (i >= d.Length) break;
                if (char.IsLetter(d[i])) cmd = d[i++];
                else { if (!Number(d, ref i, true)) { i++; continue; } /* repeat */ }
                bool rel = char.IsLower(cmd);
                char C = char.ToUpperInvariant(cmd);
                switch (C)
                {
                    case 'M':
                    {
                        p = ReadP(d, ref i, rel, p);
                        Begin(paths, flags, out cur, p, out start);
                        // This follows the SVG rule that extra coordinate pairs after a moveto are
                        // linetos, and it keeps the relative or absolute case of the M.
                        cmd = rel ? 'l' : 'L';
                        break;
                    }
                    case 'L':
                    {
                        p = ReadP(d, ref i, rel, p);
                        cur.Add(p);
                        break;
                    }
                    case 'H':
                    {
                        float x = Num(d, ref i);
                        p = new Vector2(rel ? p.x + x : x, p.y);
                        cur.Add(p);
                        break;
                    }
                    case 'V':
                    {
                        float y = Num(d, ref i);
                        p = new Vector2(p.x, rel ? p.y + y : y);
                        cur.Add(p);
                        break;
                    }
                    case 'C':
                    {
                        // All three points of a relative curve are offset from the same start
                        // point p, because p only moves inside Cubic.
                        var c1 = ReadP(d, ref i, rel, p);
                        var c2 = ReadP(d, ref i, rel, p);
                        var e = ReadP(d, ref i, rel, p);
                        Cubic(c1, c2, e, ref p, cur);
                        lastCtrl = c2;
                        break;
                    }
                    case 'S':
                    {
                        // If the previous command was C or S, the first control point is the last
                        // c2 mirrored about the current point. Otherwise it is the current point
                        // itself.
                        var c1 = "CcSs".IndexOf(prev) >= 0 ? 2 * p - lastCtrl : p;
                        var c2 = ReadP(d, ref i, rel, p);
                        var e = ReadP(d, ref i, rel, p);
                        Cubic(c1, c2, e, ref p, cur);
                        lastCtrl = c2;
                        break;
                    }
                    case 'Q':
                    {
                        var ctrl = ReadP(d, ref i, rel, p);
                        var e = ReadP(d, ref i, rel, p);
                        Quad(ctrl, e, ref p, cur);
                        lastCtrl = ctrl;
                        break;
                    }
                    case 'T':
                    {
                        // Storing the reflected point in lastCtrl lets a chain of T commands keep
                        // reflecting from each other.
                        var ctrl = "QqTt".IndexOf(prev) >= 0 ? 2 * p - lastCtrl : p;
                        var e = ReadP(d, ref i, rel, p);
                        Quad(ctrl, e, ref p, cur);
                        lastCtrl = ctrl;
                        break;
                    }
                    case 'A':
                    {
                        float rx = Num(d, ref i), ry = Num(d, ref i), rot = Num(d, ref i);
                        // The two flags are read as ordinary numbers, so they must be written as
                        // separate tokens.
                        bool large = Num(d, ref i) != 0, sweep = Num(d, ref i) != 0;
                        var e = ReadP(d, ref i, rel, p);
                        Arc(rx, ry, rot, large, sweep, e, ref p, cur);
                        break;
                    }
                    case 'Z':
                        // No point is added here. The flag alone lets FillPaths wrap and Rasterize
                        // draw the closing segment, and p returns to the contour start for
                        // whatever comes next.
                        if (cur != null) { flags[flags.Count - 1] = true; p = start; }
                        break;
                    default: i++; break;
                }
                prev = cmd;
                // A bare number after Z switches to an absolute L, so it draws from the contour
                // start.
                if (char.ToUpperInvariant(cmd) == 'Z' && i < d.Length && !char.IsLetter(d[i]))
                    cmd = 'L';
            }
            return paths;
        }

        static Vector2 ReadP(string d, ref int i, bool rel, Vector2 cur)
        {
            var v = new Vector2(Num(d, ref i), Num(d, ref i));
            // Relative pairs are offset from the current point, which callers pass as p.
            return rel ? v + cur : v;
        }

        // Each move command opens a new, initially open contour at its point.
        static void Begin(List<List<Vector2>> paths, List<bool> flags, out List<Vector2> cur, Vector2 at, out Vector2 start)
        {
            cur = new List<Vector2> { at };
            paths.Add(cur);
            flags.Add(false);
            start = at;
        }

        const int CubicSteps = 12, QuadSteps = 10;

        /// <summary>
        /// Samples 12 evenly spaced t values from 1/12 to 1 with the Bernstein form. The start
        /// point is already in the list, so it is not added again.
        /// </summary>
        static void Cubic(Vector2 c1, Vector2 c2, Vector2 e, ref Vector2 p, List<Vector2> pts)
        {
            var s = p;
            for (int i = 1; i <= CubicSteps; i++)
            {
                float t = i / (float)CubicSteps, u = 1 - t;
                pts.Add(u * u * u * s + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * e);
            }
            p = e;
        }

        /// <summary>
        /// Works the same way as Cubic, with 10 samples of the quadratic form.
        /// </summary>
        static void Quad(Vector2 c, Vector2 e, ref Vector2 p, List<Vector2> pts)
        {
            var s = p;
            for (int i = 1; i <= QuadSteps; i++)
            {
                float t = i / (float)QuadSteps, u = 1 - t;
                pts.Add(u * u * s + 2 * u * t * c + t * t * e);
            }
            p = e;
        }

        static void Arc(float rx, float ry, float rot, bool large, bool sweep, Vector2 e, ref Vector2 p, List<Vector2> pts)
        {
            // A zero radius turns the arc into a straight segment to its end point.
            if (rx == 0 || ry == 0) { pts.Add(e); p = e; return; }
            // mid is half the vector from the end point to the start point. The cos and sin names
            // hold its x and y. l above 1 means the radii cannot reach both points, so they are
            // scaled up by sqrt(l).
            var mid = (p - e) / 2f;
            float cos = mid.x, sin = mid.y;
            float l = cos * cos / (rx * rx) + sin * sin / (ry * ry);
            if (l > 1) { float k = Mathf.Sqrt(l); rx *= k; ry *= k; }
            // F.6.5 centre; the axis rotation is not applied.
            float den = rx * rx * ry * ry - rx * rx * sin * sin - ry * ry * cos * cos;
            float num = rx * rx * sin * sin + ry * ry * cos * cos;
            // The max calls keep the square root real and avoid a zero divisor. The sign is
            // negative when the large-arc and sweep flags are equal.
            float sq = Mathf.Sqrt(Mathf.Max(0, den / Mathf.Max(num, 1e-9f))) * (large == sweep ? -1 : 1);
            var cPrime = new Vector2(sq * rx * sin / ry, -sq * ry * cos / rx);
            var centre = cPrime + (p + e) / 2f;
            float a1 = Mathf.Atan2((p.y - centre.y) / ry, (p.x - centre.x) / rx);
            // For the lock shackle, p=(8,8), e=(16,8) and r=4 give centre (12,8), a1=PI and
            // da=-PI. Because sweep is set, da becomes +PI, so the arc runs through y=4 in about
            // 16 steps.
            float da = Mathf.Atan2((e.y - centre.y) / ry, (e.x - centre.x) / rx) - a1;
            if (sweep && da < 0) da += Mathf.PI * 2;
            if (!sweep && da > 0) da -= Mathf.PI * 2;
            // Uses at least 4 steps and about one step per PI/16 of sweep.
            int steps = Mathf.Max(4, Mathf.CeilToInt(Mathf.Abs(da) / (Mathf.PI / 16f)));
            for (int k = 1; k <= steps; k++)
            {
                float a = a1 + da * k / steps;
                pts.Add(new Vector2(centre.x + Mathf.Cos(a) * rx, centre.y + Mathf.Sin(a) * ry));
            }
            p = e;
        }

        /// <summary>
        /// Skips spaces, commas, newlines and tabs, then reads one number.
        /// </summary>
        static float Num(string d, ref int i) { while (i < d.Length && (d[i] == ' ' || d[i] == ',' || d[i] == '\n' || d[i] == '\t')) i++; return ReadF(d, ref i); }
        static bool Number(string d, ref int i, bool peek)
        {
            while (i < d.Length && (d[i] == ' ' || d[i] == ',' || d[i] == '\n' || d[i] == '\t')) i++;
            // Skips separators in place through the ref index and reports whether a sign, digit or
            // dot starts there. The peek argument is not read.
            return i < d.Length && (char.IsDigit(d[i]) || d[i] == '-' || d[i] == '+' || d[i] == '.');
        }
        static float ReadF(string d, ref int i)
        {
            int s0 = i;
            bool dot = false, exp = false;
            // Reads an optional sign, digits, a single dot and an exponent with its own sign. The
            // second dot in ".4.4" ends the first number, so compact SVG like this splits into 0.4
            // and 0.4.
            if (i < d.Length && (d[i] == '-' || d[i] == '+')) i++;
            while (i < d.Length)
            {
                char c = d[i];
                if (char.IsDigit(c)) { i++; continue; }
                if (c == '.' && !dot && !exp) { dot = true; i++; continue; }
                if ((c == 'e' || c == 'E') && !exp) { exp = true; i++; if (i < d.Length && (d[i] == '-' || d[i] == '+')) i++; continue; }
                break;
            }
            // If no characters were consumed, for example at a letter or at the end, the substring
            // is empty and float.Parse throws FormatException.
            return float.Parse(d.Substring(s0, i - s0), CultureInfo.InvariantCulture);
        }

        // ---- raster: nonzero-winding polygon coverage at 4x4 supersampling over the
        // 24-unit SVG viewbox, fills and disc-capped strokes, composited in part order.
        static Sprite Rasterize(string name, Part[] parts)
        {
            int W = Size * SS;
            // With W = 384, the scale is 16 mask cells per viewbox unit.
            float scale = W / 24f;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "Thalassa icon " + name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // Pixels start as transparent black, the default Color, so the first part composites
            // onto nothing.
            var pixels = new Color[Size * Size];
            var mask = new bool[W * W];
            foreach (var part in parts)
            {
                // The mask is cleared for each part, so a part is coloured as one unit. Overlaps
                // within a part do not add up, because cells are only set to true.
                Array.Clear(mask, 0, mask.Length);
                if (part.fill != null) FillPaths(mask, W, Scale(part.fill, scale));
                if (part.stroke != null)
                {
                    // Half is in mask cells. For example, width 1.8 gives 1.8 * 16 / 2 = 14.4
                    // cells, about 3.6 output pixels on each side.
                    float half = part.width * scale / 2f;
                    for (int si = 0; si < part.stroke.Count; si++)
                    {
                        var pts = Scale(part.stroke[si], scale);
                        bool closed = part.closed != null && si < part.closed.Count && part.closed[si];
                        // A closed contour also draws the segment from its last point back to its
                        // first. An open one has one segment fewer than it has points.
                        int n = closed ? pts.Count : pts.Count - 1;
                        for (int k = 0; k < n; k++)
                        {
                            var a = pts[k]; var b = pts[(k + 1) % pts.Count];
                            var dir = b - a;
                            // Zero-length segments are skipped because normalising them would
                            // leave no usable direction.
                            if (dir.sqrMagnitude < 1e-6f) continue;
                            dir.Normalize();
                            var nrm = new Vector2(-dir.y, dir.x) * half;
                            // Each segment is a quad plus a disc at each end; a disc is
                            // left off only at the open ends of a stroke without round caps.
                            bool capA = part.round || k > 0 || closed, capB = part.round || k < n - 1 || closed;
                            FillPaths(mask, W, new List<List<Vector2>> { new List<Vector2> { a + nrm, b + nrm, b - nrm, a - nrm } });
                            if (capA) FillPaths(mask, W, new List<List<Vector2>> { Disc(a, half) });
                            if (capB) FillPaths(mask, W, new List<List<Vector2>> { Disc(b, half) });
                        }
                    }
                }
                var c = part.color;
                float op = part.opacity;
                for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    int cov = 0;
                    for (int sy = 0; sy < SS; sy++)
                    for (int sx = 0; sx < SS; sx++)
                        if (mask[(y * SS + sy) * W + (x * SS + sx)]) cov++;
                    if (cov == 0) continue;
                    // Alpha is coverage times opacity times colour alpha. For example, 8 of 16
                    // samples with opacity 0.55 and alpha 1 give 0.275.
                    float a = (cov / (float)(SS * SS)) * op * c.a;
                    // Rows are flipped because texture row 0 is at the bottom while viewbox y
                    // grows downward.
                    int di = (Size - 1 - y) * Size + x;
                    var dst = pixels[di];
                    // Source-over blending with straight alpha. The colours are weighted by their
                    // alphas, summed and divided by the result alpha, and the guard avoids
                    // dividing by zero.
                    float outA = a + dst.a * (1f - a);
                    var outC = outA <= 0 ? Vector3.zero
                        : (new Vector3(c.r, c.g, c.b) * a + new Vector3(dst.r, dst.g, dst.b) * dst.a * (1f - a)) / outA;
                    pixels[di] = new Color(outC.x, outC.y, outC.z, outA);
                }
            }
            tex.SetPixels(pixels);
            // The texture is uploaded without mipmaps and stays readable on the CPU.
            tex.Apply(false, false);
            // At 16 pixels per unit, the 96-pixel sprite is 6 world units wide, with its pivot at
            // the centre.
            var s = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 16f);
            s.name = "Thalassa icon " + name;
            return s;
        }

        static List<List<Vector2>> Scale(List<List<Vector2>> paths, float k)
        {
            var o = new List<List<Vector2>>(paths.Count);
            foreach (var path in paths)
            {
                var q = new List<Vector2>(path.Count);
                foreach (var v in path) q.Add(v * k);
                o.Add(q);
            }
            return o;
        }

        static List<Vector2> Scale(List<Vector2> p, float k)
        {
            var o = new List<Vector2>(p.Count);
            foreach (var v in p) o.Add(v * k);
            return o;
        }

        const int DiscSteps = 20;

        /// <summary>
        /// Approximates a circle with 20 points. It is used for stroke caps and for the rounded
        /// joins between segments.
        /// </summary>
        static List<Vector2> Disc(Vector2 c, float r)
        {
            var pts = new List<Vector2>(DiscSteps);
            for (int k = 0; k < DiscSteps; k++)
            {
                float a = k * Mathf.PI * 2f / DiscSteps;
                pts.Add(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
            }
            return pts;
        }

        /// <summary>
        /// Scratch list for edge crossings. It is reused and cleared on each scanline so that no
        /// new list is allocated.
        /// </summary>
        static readonly List<(float x, int dir)> xs = new List<(float, int)>(64);
        static void FillPaths(bool[] mask, int W, List<List<Vector2>> paths)
        {
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (var path in paths)
            foreach (var v in path)
            {
                if (v.y < minY) minY = v.y;
                if (v.y > maxY) maxY = v.y;
            }
            // Rows are limited to the shape's bounding box and clamped to the mask, so geometry
            // outside the 24-unit viewbox is cut off.
            int y0 = Mathf.Max(0, Mathf.FloorToInt(minY)), y1 = Mathf.Min(W - 1, Mathf.CeilToInt(maxY));
            for (int y = y0; y <= y1; y++)
            {
                float cy = y + 0.5f;
                xs.Clear();
                foreach (var path in paths)
                {
                    int n = path.Count;
                    if (n < 2) continue;
                    for (int k = 0; k < n; k++)
                    {
                        var a = path[k]; var b = path[(k + 1) % n];
                        // The half-open test counts a vertex that lies exactly on the row centre
                        // once, not twice. Every contour is treated as closed through the wrapped
                        // index.
                        if ((a.y <= cy && b.y > cy) || (b.y <= cy && a.y > cy))
                            xs.Add((a.x + (cy - a.y) / (b.y - a.y) * (b.x - a.x), b.y > a.y ? 1 : -1));
                    }
                }
                if (xs.Count < 2) continue;
                xs.Sort((u, v) => u.x.CompareTo(v.x));
                int wind = 0;
                for (int k = 0; k < xs.Count - 1; k++)
                {
                    wind += xs[k].dir;
                    // Nonzero winding: a span is filled unless the directions of the crossings to
                    // its left cancel out. Overlapping contours in the same direction therefore
                    // stay filled, and opposite ones cut holes.
                    if (wind == 0) continue;
                    // Marks the cells whose centre x+0.5 lies between the two crossings. For
                    // example, crossings at 10.3 and 14.6 fill cells 10 through 14.
                    int xfrom = Mathf.Max(0, Mathf.CeilToInt(xs[k].x - 0.5f));
                    int xto = Mathf.Min(W - 1, Mathf.FloorToInt(xs[k + 1].x - 0.5f));
                    for (int x = xfrom; x <= xto; x++) mask[y * W + x] = true;
                }
            }
        }
    }
}
