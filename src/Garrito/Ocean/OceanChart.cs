/*
 * Builds the piece-by-piece story chart and its icons in software on OceanCanvas2D buffers, then
 * hands them to Unity as textures, along with a list of text labels for the caller to draw. Masks
 * assigns every 2-pixel cell of the 1024-pixel chart to one of five pieces by warped nearest-seed
 * distance. Base paints the full parchment and records its label keys. Both are built once under
 * one lock, and Warm can start them in the background. Compose and Labels call Ready first, then
 * cut the base by the mask so only held pieces show. Piece icons, portraits and the whale icon are
 * cached after their first bake.
 */
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using UnityEngine;


namespace Garrito.Ocean
{
    // The story chart: a hand-drawn parchment map baked once into a fixed-size canvas and revealed
    // piece by piece over a sea grid, plus the round piece, whale and portrait icons.
    public static class OceanChart
    {
        /// <summary>
        /// Canvas edge in pixels and the margin kept inside it; the world square maps into the
        /// 884-pixel span between the margins.
        /// </summary>
        public const int Size = 1024, Pad = 70;
        /// <summary>
        /// Each mask cell covers Cell×Cell pixels, giving an N×N = 512×512 grid over the chart.
        /// </summary>
        public const int Cell = 2, N = Size / Cell;
        /// <summary>
        /// Guards the lazily built masks, base canvases, labels and warm-up task; C# locks are
        /// reentrant, so BaseAll can call Base while already holding it.
        /// </summary>
        static readonly object gate = new object();
        static readonly Color Ink = C("#4a2c10");
        /// <summary>
        /// Bitmask of held pieces that shadowBlur was computed for; -1 matches no real set, so the
        /// first Compose with any piece always blurs.
        /// </summary>
        static int shadowKey = -1;
        /// <summary>
        /// Piece id per mask cell, row-major, values 1 to 5; null until Masks runs.
        /// </summary>
        static byte[] m_masks;
        /// <summary>
        /// Full chart without the goal; assigned last inside Base, so a non-null value also means
        /// baseLabels is set.
        /// </summary>
        static OceanCanvas2D baseCanvas;
        /// <summary>
        /// Copy of the base with the goal and route drawn on, built on first use once all five
        /// pieces are held.
        /// </summary>
        static OceanCanvas2D baseAll;
        /// <summary>
        /// Label anchors in chart pixels whose Text still holds a text key; Labels resolves and
        /// filters them on each call.
        /// </summary>
        static List<ChartLabel> baseLabels;
        /// <summary>
        /// Background bake started by Warm; Ready waits on it.
        /// </summary>
        static Task warm;
        /// <summary>
        /// Blurred held-piece mask, reused while the held set stays equal to shadowKey.
        /// </summary>
        static float[] shadowBlur;
        /// <summary>
        /// Half-width of the world square; world x and z run from -World to +World.
        /// </summary>
        const float World = 750f;

        // Icons and portraits are baked once and cached.
        static readonly Dictionary<int, Texture2D> pieceIcons = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Keyed by the node's name, so two characters with the same name share one portrait.
        /// </summary>
        static readonly Dictionary<string, Texture2D> portraits = new Dictionary<string, Texture2D>();
        static Texture2D whale;

        /// <summary>
        /// Maps a world position to chart pixels linearly: -750 lands on 70, +750 on 954 and 0 on
        /// 512; for example x = 640 gives 70 + 1390/1500 × 884 ≈ 889.
        /// </summary>
        public static Vector2 ToPx(float x, float z)
        {
            return new Vector2(Pad + (x + World) / (World * 2f) * (Size - Pad * 2f), Pad + (z + World) / (World * 2f) * (Size - Pad * 2f));
        }

        /// <summary>
        /// Integer hash of a lattice point and seed to a double in [0, 1); equal inputs always give
        /// equal output, which keeps masks and outlines stable across runs.
        /// </summary>
        public static double Hash(long x, long y, long s)
        {
            // The products are summed as long and truncated to 32 bits, so overflow wraps rather
            // than throwing.
            int h = (int)(x * 374761393L + y * 668265263L + s * 982451653L);
            // Folds high bits down, multiplies in double, keeps the low 32 bits as unsigned, and a
            // final xor-shift mixes the top half in before scaling by 2^32.
            uint t = (uint)((long)((h ^ (int)((uint)h >> 13)) * 1274126177.0) & 0xFFFFFFFFL);
            return (t ^ (t >> 16)) / 4294967296.0;
        }

        /// <summary>
        /// Value noise: hashes the four lattice corners around (x, y) and blends them, giving a
        /// smooth field in [0, 1), independent for each seed s.
        /// </summary>
        static double VNoise(double x, double y, int s)
        {
            double fx = Math.Floor(x), fy = Math.Floor(y);
            long X = (long)fx, Y = (long)fy;
            // Smoothstep weights 3t² − 2t³ make the blend flat at each lattice point, so cell
            // edges leave no creases.
            double tx = x - fx, ty = y - fy, ux = tx * tx * (3 - 2 * tx), uy = ty * ty * (3 - 2 * ty);
            double a = Hash(X, Y, s), b = Hash(X + 1, Y, s), c = Hash(X, Y + 1, s), d = Hash(X + 1, Y + 1, s);
            // Expanded bilinear blend of the corners: at ux = uy = 0 it returns a, at ux = uy = 1
            // it returns d.
            return a + (b - a) * ux + (c - a) * uy + (a - b - c + d) * ux * uy;
        }

        // Centres of the five pieces: every mask cell belongs to the nearest seed under a noise warp.
        public static readonly Vector2[] Seeds = { new Vector2(330, -260), new Vector2(-300, 280), new Vector2(330, 420), new Vector2(60, -640), new Vector2(-640, -80) };

        // Bakes the piece masks and the chart base in the background.
        public static void Warm()
        {
            // At most one bake task starts: later calls see warm set, and none starts once the
            // masks exist.
            lock (gate)
            {
                if (warm == null && m_masks == null)
                    warm = Task.Run(() => { Masks(); Base(); });
            }
        }

        /// <summary>
        /// Makes sure masks, base canvas and base labels exist. Waiting on the task first lets a
        /// Warm bake finish, so the two calls below only return cached results; without a prior
        /// Warm they bake here synchronously.
        /// </summary>
        static void Ready()
        {
            Task w;
            lock (gate) w = warm;
            // Task.Wait rethrows a failed bake's exception wrapped in an AggregateException.
            w?.Wait();
            Masks();
            Base();
        }

        // Composes the chart for the pieces held: the sea grid, then each held piece's parchment with a
        // drop shadow and a soft rim, the full base with the goal once all five are held, and a seam
        // wherever two held pieces meet.
        public static Texture2D Compose(bool[] have, Texture2D tex)
        {
            // Needed because Compose reads m_masks and baseCanvas directly rather than through
            // Masks and Base.
            Ready();
            byte[] mask = m_masks;
            bool all = true, any = false;
            // Pieces are numbered 1 to 5 and read from have[n], so have needs at least six entries
            // for piece 5 to count; index 0 is never read.
            for (int n = 1; n <= 5; n++)
            {
                if (Has(have, n)) any = true;
                else all = false;
            }
            OceanCanvas2D chart = new OceanCanvas2D(Size, Size);
            // Sea colour and a 64-pixel grid form the backdrop wherever no held piece covers.
            chart.FillAll(C("#16303c"));
            Color grid = new Color(1, 1, 1, 0.05f);
            for (int s = 0; s < Size; s += 64)
            {
                // Lines are 1 pixel wide, offset half a pixel to straddle each multiple of 64.
                chart.FillRect(s - 0.5f, 0, 1, Size, grid);
                chart.FillRect(0, s - 0.5f, Size, 1, grid);
            }
            // Per-cell cut-out: 1 where the cell's piece is held, 0 elsewhere.
            float[] m = new float[N * N];
            for (int i = 0; i < m.Length; i++) m[i] = Has(have, mask[i]) ? 1 : 0;
            // Reads the cut-out with coordinates clamped to the grid, so edge cells extend
            // outward.
            float Cut(int x, int y) { return m[Mathf.Clamp(y, 0, N - 1) * N + Mathf.Clamp(x, 0, N - 1)]; }
            float Keep(float x, float y)
            {
                // Samples the cut-out bilinearly at a pixel position; subtracting 0.5 aligns cell
                // centres, so pixel centre x = 3.5 gives fx = 1.25, a quarter of the way from cell
                // 1 to cell 2. Piece edges soften over about one cell.
                float fx = x / Cell - 0.5f, fy = y / Cell - 0.5f;
                int ix = Mathf.FloorToInt(fx), iy = Mathf.FloorToInt(fy);
                float tx = fx - ix, ty = fy - iy;
                return Mathf.Lerp(Mathf.Lerp(Cut(ix, iy), Cut(ix + 1, iy), tx), Mathf.Lerp(Cut(ix, iy + 1), Cut(ix + 1, iy + 1), tx), ty);
            }
            // With no pieces held the chart stays plain sea and grid; the empty-chart text comes
            // from Labels.
            if (any)
            {
                // One bit per held piece, e.g. pieces 1 and 3 give 2 + 8 = 10; the blur is
                // recomputed only when this key changes.
                int key = 0;
                for (int n = 1; n <= 5; n++) if (Has(have, n)) key |= 1 << n;
                if (key != shadowKey)
                {
                    shadowBlur = Blur(m, 5);
                    shadowKey = key;
                }
                float[] sb = shadowBlur;
                float ShadeAt(int x, int y)
                {
                    // Unlike Cut, out-of-grid samples read 0, so the shadow fades at the chart
                    // edge.
                    if (x < 0 || y < 0 || x >= N || y >= N) return 0;
                    return sb[y * N + x];
                }
                float Shade(float x, float y)
                {
                    float fx = x / Cell - 0.5f, fy = y / Cell - 0.5f;
                    int ix = Mathf.FloorToInt(fx), iy = Mathf.FloorToInt(fy);
                    float tx = fx - ix, ty = fy - iy;
                    return Mathf.Lerp(Mathf.Lerp(ShadeAt(ix, iy), ShadeAt(ix + 1, iy), tx), Mathf.Lerp(ShadeAt(ix, iy + 1), ShadeAt(ix + 1, iy + 1), tx), ty);
                }
                Color dark = new Color(0, 0, 0, 0.6f), parch = C("#5a3614");
                Color dp = OceanCanvas2D.Premul(dark), pp = OceanCanvas2D.Premul(parch);
                Vector2[] step = new Vector2[8];
                // Eight directions 2.5 pixels out, used for the rim.
                for (int i = 0; i < 8; i++) { float q = i / 8f * Mathf.PI * 2; step[i] = new Vector2(Mathf.Cos(q) * 2.5f, Mathf.Sin(q) * 2.5f); }
                // The goal and route appear only once all five are held; BaseAll is built lazily
                // here.
                OceanCanvas2D under = all ? BaseAll() : baseCanvas;
                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        int i = y * Size + x;
                        float fx = x + 0.5f, fy = y + 0.5f;
                        // The shadow is sampled 7 pixels above, so it lies 7 pixels below each
                        // piece, at up to 60% black.
                        chart.BlendPremul(i, dp, Shade(fx, fy - 7));
                        chart.BlendPremul(i, pp, Keep(fx, fy));
                        // Dark parchment blended at the pixel and eight surrounding offsets
                        // spreads a few pixels past the cut line, forming the rim around the base
                        // image laid on next.
                        for (int v = 0; v < 8; v++) chart.BlendPremul(i, pp, Keep(fx - step[v].x, fy - step[v].y));
                        float keep = Keep(fx, fy);
                        // The base pixel is blended with the cut-out weight, so partly covered
                        // edge pixels show a faded base over the rim.
                        if (keep > 0) chart.BlendPremul(i, under.Px[i], keep);
                    }
                }
                Color hot = OceanCanvas2D.Premul(Rgba(90, 54, 20, 0.45f));
                // Seams between held pieces: each interior cell looks right, then down, for a
                // different piece id.
                for (int py = 1; py < N - 1; py++)
                    for (int px = 1; px < N - 1; px++)
                    {
                        int i = py * N + px, id = mask[i];
                        if (!Has(have, id)) continue;
                        // Only one neighbour is used per cell, the right one first; 0 means both
                        // neighbours share this cell's piece, and since ids start at 1, 0 never
                        // names a piece.
                        int other = mask[i + 1] != id ? mask[i + 1] : mask[i + N] != id ? mask[i + N] : 0;
                        if (other == 0 || !Has(have, other)) continue;
                        // Cell (px, py) covers pixels 2px to 2px+1 across and 2py to 2py+1 down,
                        // so the seam is painted over that 2×2 block.
                        for (int a = 0; a < 2; a++)
                            for (int b = 0; b < 2; b++)
                                chart.BlendPremul((py * 2 + a) * Size + px * 2 + b, hot, 1);
                    }
            }
            // The caller's tex and a texture name are handed to ToTexture with the finished
            // canvas.
            return chart.ToTexture(tex, true, "Thalassa story chart");
        }

        /// <summary>
        /// Builds the piece map once and returns the cached array afterwards; the array is shared,
        /// so callers must not write to it.
        /// </summary>
        public static byte[] Masks()
        {
            lock (gate)
            {
                if (m_masks != null) return m_masks;
                byte[] m = new byte[N * N];
                for (int py = 0; py < N; py++)
                    for (int px = 0; px < N; px++)
                    {
                        // Inverse of ToPx at the cell's top-left pixel: 884 is Size − 2·Pad, so
                        // pixel 512 (px = 256) maps to world 0 and pixel 70 to -750.
                        double wx = (px * Cell - Pad) / 884.0 * World * 2 - World, wz = (py * Cell - Pad) / 884.0 * World * 2 - World;
                        int best = -1;
                        double bd = 1e12;
                        for (int k = 0; k < Seeds.Length; k++)
                        {
                            // Three noise octaves, at 140, 24 and 6 pixels per lattice step, shift
                            // each seed's distance by up to ±110, ±22.5 and ±5 world units, giving
                            // ragged, seed-specific borders; offsets k + 9 and k + 19 keep the
                            // octaves on separate fields.
                            double warp = (VNoise(px / 70.0, py / 70.0, k) - 0.5) * 220 + (VNoise(px / 12.0, py / 12.0, k + 9) - 0.5) * 45 + (VNoise(px / 3.0, py / 3.0, k + 19) - 0.5) * 10;
                            double ex = wx - Seeds[k].x, ez = wz - Seeds[k].y, d = Math.Sqrt(ex * ex + ez * ez) + warp;
                            if (d < bd) { bd = d; best = k; }
                        }
                        // Stored one-based, so piece k + 1 owns the cell and 0 stays free to mean
                        // no piece.
                        m[py * N + px] = (byte)(best + 1);
                    }
                return m_masks = m;
            }
        }

        /// <summary>
        /// Piece id under a chart pixel; positions outside the chart clamp to the nearest edge
        /// cell, so the result is always 1 to 5.
        /// </summary>
        public static int PieceAt(float px, float py)
        {
            byte[] m = Masks();
            int x = Mathf.Clamp((int)(px / Cell), 0, N - 1), y = Mathf.Clamp((int)(py / Cell), 0, N - 1);
            return m[y * N + x];
        }

        /// <summary>
        /// Parses "#rrggbb" (the '#' is optional) into a colour with alpha a; text that isn't hex
        /// makes Convert.ToInt32 throw.
        /// </summary>
        static Color C(string hex, float a = 1)
        {
            int v = Convert.ToInt32(hex.TrimStart('#'), 16);
            return new Color(((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f, a);
        }
        /// <summary>
        /// Takes 0–255 colour channels but an alpha already in 0–1.
        /// </summary>
        static Color Rgba(float r, float g, float b, float a) { return new Color(r / 255f, g / 255f, b / 255f, a); }

        /// <summary>
        /// False for a null array, ids below 1 and ids past the end, so callers may pass any mask
        /// value.
        /// </summary>
        static bool Has(bool[] have, int n)
        {
            return have != null && n >= 1 && n < have.Length && have[n];
        }

        // Three passes of a separable box blur with radius r over the mask grid.
        static float[] Blur(float[] src, int r)
        {
            // Works on a copy, so the caller's cut-out is untouched; a holds the row input and
            // column output, b the row output.
            float[] a = (float[])src.Clone(), b = new float[a.Length];
            for (int pass = 0; pass < 3; pass++)
            {
                for (int y = 0; y < N; y++)
                {
                    float sum = 0;
                    // The window sum starts over [-r, r], treating cells outside the grid as 0, so
                    // values fade toward the border.
                    for (int k = -r; k <= r; k++) sum += k >= 0 && k < N ? a[y * N + k] : 0;
                    for (int x = 0; x < N; x++)
                    {
                        b[y * N + x] = sum / (2 * r + 1);
                        // Slides the window by dropping the cell at x − r and adding the one at x
                        // + r + 1, so each row costs O(N) whatever r is; with r = 5 every output
                        // averages 11 cells.
                        int lo = x - r, hi = x + r + 1;
                        if (lo >= 0) sum -= a[y * N + lo];
                        if (hi < N) sum += a[y * N + hi];
                    }
                }
                for (int x = 0; x < N; x++)
                {
                    float sum = 0;
                    for (int k = -r; k <= r; k++) sum += k >= 0 && k < N ? b[k * N + x] : 0;
                    for (int y = 0; y < N; y++)
                    {
                        a[y * N + x] = sum / (2 * r + 1);
                        int lo = y - r, hi = y + r + 1;
                        if (lo >= 0) sum -= b[lo * N + x];
                        if (hi < N) sum += b[hi * N + x];
                    }
                }
            }
            // Three box passes per axis approximate a Gaussian; values stay within [0, 1].
            return a;
        }

        /// <summary>
        /// A text item to draw on the chart, positioned in chart pixels.
        /// </summary>
        public struct ChartLabel
        {
            /// <summary>
            /// A text key in the base labels, the resolved string in labels returned by Labels, and
            /// literal text such as "?" for labels made there.
            /// </summary>
            public string Text;
            public float X, Y, Size;
            public bool Italic, Bold;
            public Color Color;
            /// <summary>
            /// Piece the label sits on, set by Labels for base labels; labels added directly there
            /// leave it 0.
            /// </summary>
            public int Piece;
        }

        /// <summary>
        /// Picks the labels for the held pieces: base labels on held pieces, the land label once
        /// all are held, a faint "?" at each missing seed, and a hint when none is held.
        /// </summary>
        public static List<ChartLabel> Labels(bool[] have)
        {
            // Ready ensures Base has filled baseLabels.
            Ready();
            List<ChartLabel> labels = new List<ChartLabel>();
            bool all = true, any = false;
            for (int n = 1; n <= 5; n++)
            {
                if (Has(have, n)) any = true;
                else all = false;
            }
            foreach (ChartLabel b in baseLabels)
            {
                ChartLabel l = b;
                l.Text = OceanText.Get(b.Text);
                // The piece is taken at a point 0.35 of the font size above the anchor, and the
                // label is kept only if that piece is held.
                l.Piece = PieceAt(b.X, b.Y - b.Size * 0.35f);
                if (Has(have, l.Piece)) labels.Add(l);
            }
            if (all)
            {
                // Same point as the fog rings and the goal, 38 pixels above it.
                Vector2 p = ToPx(640, 640);
                Label(labels, OceanText.Get("story.chart.land"), p.x, p.y - 38, 28, true, true);
            }
            for (int n = 0; n < Seeds.Length; n++)
                if (!Has(have, n + 1))
                {
                    // z is clamped to ±620 so the mark for the seed at z = -640 stays inside the
                    // border; z = -620 maps to pixel y ≈ 147.
                    Vector2 px = ToPx(Seeds[n].x, Mathf.Clamp(Seeds[n].y, -620, 620));
                    Label(labels, "?", px.x, px.y + 16, 46, false, true, Rgba(255, 216, 138, 0.28f));
                }
            if (!any)
            {
                Label(labels, OceanText.Get("story.chart.empty"), 512, 512, 30, true, false, Rgba(255, 216, 138, 0.55f));
            }
            return labels;
        }

        /// <summary>
        /// Appends a label; with no colour given it uses Ink, and other defaults are size 22 and
        /// italic.
        /// </summary>
        static void Label(List<ChartLabel> list, string text, float x, float y, float size = 22, bool italic = true, bool bold = false, Color? color = null)
        {
            list.Add(new ChartLabel { Text = text, X = x, Y = y, Size = size, Italic = italic, Bold = bold, Color = color ?? Ink });
        }

        /// <summary>
        /// Paints the full parchment chart and its label keys once under the lock; the returned
        /// canvas is shared, so additions must go on a copy, as BaseAll does.
        /// </summary>
        public static OceanCanvas2D Base()
        {
            lock (gate)
            {
                if (baseCanvas != null) return baseCanvas;
                OceanCanvas2D c = new OceanCanvas2D(Size, Size);
                List<ChartLabel> labels = new List<ChartLabel>();
                // A fixed seed makes the dust identical on every run.
                System.Random rnd = new System.Random(20260927);
                float R() { return (float)rnd.NextDouble(); }

                c.FillAll(C("#ead7ad"));

                // chart dust and a centre wash
                for (int i = 0; i < 2600; i++)
                {
                    // 2600 brown specks at up to 8% alpha, 1 to 4 pixels across.
                    Color d = Rgba((int)(120 + R() * 60), (int)(80 + R() * 40), 30, R() * 0.08f);
                    c.FillRect(R() * Size, R() * Size, 1 + R() * 3, 1 + R() * 3, d);
                }
                c.BeginPath();
                c.Rect(0, 0, Size, Size);
                c.Fill((x, y) =>
                {
                    // Darkening grows with distance from the centre: none within 300 pixels,
                    // rising to 35% alpha at 760.
                    float dc = Mathf.Clamp01((Mathf.Sqrt((x - 512) * (x - 512) + (y - 512) * (y - 512)) - 300) / 460f);
                    return Rgba(120, 70, 20, 0.35f * dc);
                });

                // a wobbly region outline
                void Sketch(float x, float y, float cs, int seed)
                {
                    c.BeginPath();
                    for (int s = 0; s <= 40; s++)
                    {
                        // 41 points round a circle, the last closing on the first angle, with the
                        // radius varied up to ±6% by the hash, seeded by region index so each
                        // outline is fixed.
                        float q = s / 40f * Mathf.PI * 2, r = cs * (1 + (((float)Hash(s, seed, 3) - 0.5f) * 0.12f));
                        float X = x + Mathf.Cos(q) * r, Y = y + Mathf.Sin(q) * r;
                        if (s > 0) c.LineTo(X, Y); else c.MoveTo(X, Y);
                    }
                    c.ClosePath();
                }
                Color w = Rgba(60, 90, 110, 0.28f);
                // Faint wave lines every 26 pixels between the margins, each wobbling ±3 pixels.
                for (int ry = 90; ry < Size - 70; ry += 26)
                {
                    c.BeginPath();
                    for (int rx = Pad; rx < Size - 70; rx += 8)
                    {
                        float q = ry + Mathf.Sin(rx * 0.05f + ry) * 3;
                        if (rx == Pad) c.MoveTo(rx, q); else c.LineTo(rx, q);
                    }
                    c.Stroke(w, 1.4f);
                }

                // double border
                Color outline = C("#5a3a1a");
                c.BeginPath();
                // Outer 3-pixel and inner 1-pixel frame, 8 pixels apart.
                c.Rect(56, 56, Size - 112, Size - 112);
                c.Stroke(outline, 3);
                c.BeginPath();
                c.Rect(64, 64, Size - 128, Size - 128);
                c.Stroke(outline, 1);

                // regions
                (string n, float x, float z, float r)[] regs = {
                    ("lowcity", 330, -260, 115), ("wrecks", -300, 280, 125), ("reef", 300, 330, 100),
                    ("trench", 60, -640, 130), ("kelpwood", -640, -80, 120), ("quarter",   0,    0, 80) };
                for (int k = 0; k < regs.Length; k++)
                {
                    Vector2 p = ToPx(regs[k].x, regs[k].z);
                    // World radius to pixels at ToPx's scale: 115 gives about 68 pixels.
                    float r = regs[k].r / (World * 2f) * (Size - Pad * 2);
                    Sketch(p.x, p.y, r, k);
                    c.Fill(Rgba(160, 120, 60, 0.16f));
                    // Dash is set only for this outline and then cleared, so later strokes stay
                    // solid.
                    c.Dash = new float[] { 6, 5 };
                    c.Stroke(Ink, 2);
                    c.Dash = null;
                    // Label key placed 24 pixels below the outline's bottom edge.
                    Label(labels, "story.chart." + regs[k].n, p.x, p.y + r + 24f, 21);
                }

                // hand-drawn symbols
                Vector2 tp = ToPx(60, -640);   // trench: danger stripes
                for (int i = -40; i < 40; i += 7)
                {
                    c.BeginPath();
                    c.MoveTo(tp.x + i, tp.y - 26);
                    c.LineTo(tp.x + i + 14, tp.y + 26);
                    c.Stroke(Rgba(40, 20, 10, 0.5f), 2);
                }
                Vector2 kp = ToPx(-640, -80);  // kelpwood wisps
                c.BeginPath();
                for (int i = 0; i < 9; i++)
                {
                    float x = kp.x - 40 + i * 10;
                    c.MoveTo(x, kp.y + 30);
                    c.BezierTo(x - 8, kp.y + 10, x + 8, kp.y - 10, x, kp.y - 30);
                }
                c.Stroke(C("#3f6a2a"), 2);
                Vector2 sp = ToPx(-654, -141);  // sword in the sea
                c.FillRect(sp.x - 4, sp.y - 22, 8, 22, Ink);
                c.BeginPath();
                c.MoveTo(sp.x - 7, sp.y - 22);
                c.LineTo(sp.x, sp.y - 32);
                c.LineTo(sp.x + 7, sp.y - 22);
                c.Fill(Ink);
                Vector2 wp = ToPx(-300, 280);   // wrecked ship
                c.BeginPath();
                c.MoveTo(wp.x - 30, wp.y + 10);
                c.QuadTo(wp.x, wp.y + 26, wp.x + 30, wp.y + 10);
                c.MoveTo(wp.x - 6, wp.y + 14);
                c.LineTo(wp.x - 12, wp.y - 28);
                c.MoveTo(wp.x + 10, wp.y + 14);
                c.LineTo(wp.x + 16, wp.y - 22);
                c.Stroke(Ink, 2.5f);
                Vector2 hp = ToPx(276, 326);    // a face by the reef
                c.BeginPath();
                // An end angle of 7 exceeds 2π, so the arc covers a full circle; other dots and
                // rings use the same range.
                c.Arc(hp.x, hp.y, 12, 0, 7);
                c.Stroke(Ink, 2.5f);
                c.BeginPath();
                c.Arc(hp.x - 4, hp.y - 3, 1.5f, 0, 7);
                c.Arc(hp.x + 4, hp.y - 3, 1.5f, 0, 7);
                c.Fill(Ink);
                Vector2 lc = ToPx(330, -260);   // house in the low city
                c.BeginPath();
                c.Rect(lc.x - 14, lc.y - 12, 28, 20);
                c.Stroke(Ink, 2.5f);
                c.BeginPath();
                c.MoveTo(lc.x - 18, lc.y - 12);
                c.LineTo(lc.x, lc.y - 26);
                c.LineTo(lc.x + 18, lc.y - 12);
                c.Stroke(Ink, 2.5f);
                // Red disc at the home point; BaseAll starts the route here.
                Vector2 qp = ToPx(-190, 90);    // home
                c.BeginPath();
                c.Arc(qp.x, qp.y, 11, 0, 7);
                c.Fill(C("#c0452e"));
                c.Stroke(Ink, 2.5f);
                Label(labels, "story.chart.home", qp.x, qp.y - 20, 20, false);
                Vector2 fp = ToPx(420, 60);     // fortress
                c.FillRect(fp.x - 9, fp.y - 9, 18, 18, Ink);
                Label(labels, "story.chart.fortress", fp.x, fp.y + 30, 17);
                // Blue figure at world (-420, -420) with its own label key.
                Vector2 bp = ToPx(-420, -420);
                Color blue = C("#2a4a6a");
                c.BeginPath();
                c.MoveTo(bp.x - 40, bp.y);
                c.QuadTo(bp.x - 10, bp.y - 30, bp.x + 30, bp.y - 6);
                c.QuadTo(bp.x + 10, bp.y + 16, bp.x - 40, bp.y);
                c.MoveTo(bp.x - 40, bp.y);
                c.LineTo(bp.x - 56, bp.y - 12);
                c.MoveTo(bp.x - 40, bp.y);
                c.LineTo(bp.x - 56, bp.y + 10);
                c.Stroke(blue, 3);
                c.BeginPath();
                c.MoveTo(bp.x + 18, bp.y - 22);
                c.QuadTo(bp.x + 14, bp.y - 40, bp.x + 6, bp.y - 46);
                c.MoveTo(bp.x + 18, bp.y - 22);
                c.QuadTo(bp.x + 24, bp.y - 40, bp.x + 32, bp.y - 46);
                c.Stroke(blue, 3);
                Label(labels, "story.chart.barry", bp.x, bp.y + 34, 18);

                // compass rose
                float cx = 140, cy = 146;
                // Eight spokes: even ones 50 long, odd ones 26; spokes 0 and 4 are filled and the
                // rest outlined.
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI / 4f - Mathf.PI / 2;
                    float r = i % 2 == 1 ? 26 : 50;
                    c.BeginPath();
                    c.MoveTo(cx, cy);
                    c.LineTo(cx + Mathf.Cos(a - 0.12f) * 10, cy + Mathf.Sin(a - 0.12f) * 10);
                    c.LineTo(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r);
                    c.LineTo(cx + Mathf.Cos(a + 0.12f) * 10, cy + Mathf.Sin(a + 0.12f) * 10);
                    c.ClosePath();
                    if (i % 4 == 0) c.Fill(Ink); else c.Stroke(Ink, 1.5f);
                }
                Label(labels, "story.chart.north", cx, cy - 58, 20, false);

                // the fog off the edge
                Vector2 fm = ToPx(640, 640);
                // Seven rings around the point where BaseAll later draws the goal.
                for (int i = 0; i < 7; i++)
                {
                    float a = i / 7f * Mathf.PI * 2;
                    float x = fm.x + Mathf.Cos(a) * 44, y = fm.y + Mathf.Sin(a) * 34;
                    c.BeginPath();
                    c.Arc(x, y, 22 + i % 3 * 5, 0, 7);
                    c.Stroke(Rgba(90, 90, 100, 0.55f), 2);
                }
                Label(labels, "story.chart.fog", fm.x, fm.y + 72, 20);

                Label(labels, "story.chart.title", Size / 2f, 110, 40);
                // baseLabels is assigned before baseCanvas, both under the lock, so a cached
                // canvas means the labels are ready.
                baseLabels = labels;
                return baseCanvas = c;
            }
        }

        /// <summary>
        /// Base plus the goal and route, built once on a copy so the shared base stays free of
        /// them.
        /// </summary>
        static OceanCanvas2D BaseAll()
        {
            lock (gate)
            {
                if (baseAll != null) return baseAll;
                OceanCanvas2D a = Base(), p = new OceanCanvas2D(Size, Size);
                // Copies the pixel array into the new canvas, leaving the base's own pixels
                // untouched.
                Array.Copy(a.Px, p.Px, a.Px.Length);
                // the goal marked in the fog, and the route to it from home
                Vector2 bp = ToPx(640, 640);
                p.BeginPath();
                p.Ellipse(bp.x, bp.y, 34, 24, -0.3f);
                p.Fill(C("#6f9a44"));
                p.Stroke(Ink, 2.5f);
                p.BeginPath();
                p.MoveTo(bp.x - 18, bp.y - 18);
                p.LineTo(bp.x + 18, bp.y + 18);
                p.MoveTo(bp.x + 18, bp.y - 18);
                p.LineTo(bp.x - 18, bp.y + 18);
                p.Stroke(C("#b8231a"), 7);
                Vector2 hp = ToPx(-190, 90);
                p.Dash = new float[] { 10, 9 };
                p.BeginPath();
                p.MoveTo(hp.x, hp.y);
                // Dashed curve from home to just short of the goal, bowed by a control point
                // offset +80 in x and -60 in y from the midpoint.
                p.QuadTo((hp.x + bp.x) / 2 + 80f, (hp.y + bp.y) / 2 - 60, bp.x - 30, bp.y - 20);
                p.Stroke(Rgba(184, 35, 26, 0.7f), 3);
                p.Dash = null;
                return baseAll = p;
            }
        }

        // A character's portrait medallion, drawn from its look and cached by name.
        public static Texture2D Portrait(OceanNode npc)
        {
            // Portraits are cached under this id; "?" is passed as the fallback name.
            string id = npc["name"].Str("?");
            Texture2D tex;
            // A destroyed cached texture tests false under Unity's conversion, so it is redrawn.
            if (portraits.TryGetValue(id, out tex) && tex) return tex;
            OceanCanvas2D c = new OceanCanvas2D(112, 112);
            // A fallback hex is passed for each colour; values must be "#rrggbb" for C to parse
            // them.
            Color hoodie = C(npc["color"].Str("#4fe9ff"));
            Color skin = C(npc["skin"].Str("#e0a878"));
            Color accent = C(npc["hatColor"].Str("#333333"));
            // the artwork is laid out in 100 units and drawn at 1.12 scale
            void Circle(float x, float y, float r) { c.Arc(x * 1.12f, y * 1.12f, r * 1.12f, 0, 7); }
            // Same 1.12 scaling as Circle; a0 and a1 default to a full turn.
            void Oval(float x, float y, float rx, float ry, float rot, float a0 = 0, float a1 = 7) { c.Ellipse(x * 1.12f, y * 1.12f, rx * 1.12f, ry * 1.12f, rot, a0, a1); }
            // Box scales both position and size.
            void Box(float x, float y, float w, float h, Color col) { c.FillRect(x * 1.12f, y * 1.12f, w * 1.12f, h * 1.12f, col); }
            c.BeginPath();
            Circle(50, 50, 50);
            Color bg0 = C("#1d5a6e"), bg1 = C("#06202c");
            c.Fill((x, y) =>
            {
                // Radial background gradient measured in 100-unit space from (50, 45).
                float d = Mathf.Sqrt((x / 1.12f - 50) * (x / 1.12f - 50) + (y / 1.12f - 45) * (y / 1.12f - 45));
                return Color.Lerp(bg0, bg1, Mathf.Clamp01((d - 5) / 55f));
            });   // marine ground
            // Clips later drawing to radius 49 units (54.88 pixels) so the body and hats stay
            // inside the medallion.
            c.ClipCircle(56, 56, 54.88f);
            c.BeginPath();
            Oval(50, 104, 38, 30, 0);
            c.Fill(hoodie);
            c.BeginPath();
            Oval(50, 80, 12, 6, 0);
            c.Fill(new Color(0, 0, 0, 0.18f));
            Box(43, 62, 14, 14, skin);   // neck
            c.BeginPath();
            Oval(50, 50, 18, 21, 0);
            c.Fill(skin);
            foreach (float ex in new float[] { 43, 57 })
            {
                c.BeginPath();
                Circle(ex, 49, 2.2f);
                c.Fill(C("#1a1a22"));
            }
            foreach (float clx in new float[] { 40, 60 })
            {
                c.BeginPath();
                Circle(clx, 56, 3.5f);
                c.Fill(Rgba(220, 90, 70, 0.28f));
            }
            c.BeginPath();
            // Mouth arc with coordinates already in pixels: (50, 56) and radius 6 times 1.12, from
            // π/4 to 3π/4.
            c.Arc(56, 62.72f, 6.7200003f, 0.7853982f, 2.3561945f, false);
            c.Stroke(C("#5a2a1a"), 2.016f);
            // A beard is drawn only when the beard field is a string, and that string is its
            // colour.
            if (npc["beard"].IsString)
            {
                c.BeginPath();
                // Pre-scaled coordinates: 36.96 and 58.24 are 33 and 52 units times 1.12.
                c.MoveTo(36.96f, 58.24f);
                c.QuadTo(56f, 96.32f, 75.04f, 58.24f);
                c.QuadTo(56f, 73.92f, 36.96f, 58.24f);
                c.Fill(C(npc["beard"].Str("")));
                c.BeginPath();
                c.MoveTo(50.4f, 67.2f);
                c.LineTo(61.6f, 67.2f);
                c.Stroke(C("#5a2a1a"), 2.016f);
            }
            string hat = npc["hat"].Str("");
            if (hat == "scarf")
            {
                c.BeginPath();
                // Angles π to 0 give a half ellipse for the scarf's crown.
                Oval(50, 38, 22, 16, 0, Mathf.PI, 0);
                c.Fill(accent);
                Box(28, 36, 44, 5, accent);
                c.BeginPath();
                c.MoveTo(76.16f, 44.8f);
                c.LineTo(89.6f, 58.24f);
                c.LineTo(80.64f, 61.6f);
                c.ClosePath();
                c.Fill(accent);
                foreach (Vector2 f in new[] { new Vector2(40, 30), new Vector2(52, 26), new Vector2(60, 33) })
                {
                    c.BeginPath();
                    Circle(f.x, f.y, 2f);
                    c.Fill(new Color(1, 1, 1, 0.35f));
                }
            }
            else if (hat == "cap")
            {
                c.BeginPath();
                Oval(50, 36, 21, 12, 0, Mathf.PI, 0);
                c.Fill(accent);
                Box(29, 34, 42, 5, accent);
                Box(24, 37, 26, 4, accent);
                c.BeginPath();
                Circle(50, 30, 3);
                c.Fill(C("#ffc24a"));
            }
            else if (hat == "goggles")
            {
                c.BeginPath();
                Oval(50, 38, 20, 15, 0, Mathf.PI, 0);
                c.Fill(accent);
                Box(30, 36, 40, 4, C("#6b4a2a"));
                foreach (float gx in new float[] { 42, 58 })
                {
                    c.BeginPath();
                    Circle(gx, 37, 6.5f);
                    c.Fill(C("#b07a3a"));
                    c.BeginPath();
                    Circle(gx, 37, 4.2f);
                    c.Fill(C("#7fe6ff"));
                }
            }
            else
            {
                // Any other or missing hat value falls here: a half-ellipse cap and seven small
                // tilted ovals along its edge.
                c.BeginPath();
                Oval(50, 36, 21, 15, 0, Mathf.PI, 0);
                c.Fill(accent);
                for (int i = 0; i < 7; i++)
                {
                    c.BeginPath();
                    Oval(32 + i * 6, 34 + i % 2 * 2, 4, 6, (i - 3) * 0.3f);
                    c.Fill(accent);
                }
            }
            // The clip is reset first because the 48.5-unit ring with its 2.8 stroke reaches past
            // the 49-unit clip.
            c.ResetClip();
            c.BeginPath();
            Circle(50, 50, 48.5f);
            c.Stroke(hoodie, 2.8f);
            // Passes no existing texture and stores the result under the id.
            return portraits[id] = c.ToTexture(null, true, "Thalassa portrait " + id);
        }

        // A torn piece of the chart base around seed n.
        public static OceanCanvas2D PieceCanvas(int n)
        {
            // n is one-based and indexes Seeds[n - 1], so 1 to 5 are valid.
            Ready();
            OceanCanvas2D src = baseCanvas, c = new OceanCanvas2D(256, 205);
            Vector2 center = ToPx(Seeds[n - 1].x, Seeds[n - 1].y);
            c.BeginPath();
            for (int s = 0; s <= 36; s++)
            {
                // 37 outline points on an ellipse of radii 124 and 98 around (128, 102), the
                // radius wobbling up to ±9%, seeded by n so each piece tears the same way every
                // time.
                float q = s / 36f * Mathf.PI * 2, r = 1 + ((float)Hash(s, n, 7) - 0.5f) * 0.18f;
                float X = 128 + Mathf.Cos(q) * 124 * r, Y = 102 + Mathf.Sin(q) * 98 * r;
                if (s > 0) c.LineTo(X, Y); else c.MoveTo(X, Y);
            }
            c.ClosePath();
            // Maps the 256×205 canvas onto a 340×272 window of the base centred on the seed's
            // pixel, shrinking it to about 0.75; x = 0 reads center.x − 170 and x = 256 reads
            // center.x + 170. Samples are unpremultiplied before Fill uses them.
            c.Fill((x, y) => OceanCanvas2D.Unpremul(src.Sample(center.x - 170 + x * 340f / 256, center.y - 136 + y * 272f / 205)));
            c.Stroke(Rgba(90, 50, 15, 0.8f), 3);
            return c;
        }

        /// <summary>
        /// Round icon showing torn piece n on a tilted card, cached per n.
        /// </summary>
        public static Texture2D PieceIcon(int n)
        {
            Texture2D tex;
            if (pieceIcons.TryGetValue(n, out tex) && tex) return tex;
            OceanCanvas2D c = Disc("#5a3a14", "#1a0e04", 53);
            OceanCanvas2D piece = PieceCanvas(n);
            float cs = Mathf.Cos(-0.18f), sn = Mathf.Sin(-0.18f);
            // Rotates a card-local point by -0.18 radians and moves it to (56, 58); the four
            // corners outline an 88×70 card.
            Vector2 L(float lx, float ly) { return new Vector2(56 + lx * cs - ly * sn, 58 + lx * sn + ly * cs); }
            c.BeginPath();
            c.MoveTo(L(-44, -35).x, L(-44, -35).y);
            c.LineTo(L(44, -35).x, L(44, -35).y);
            c.LineTo(L(44, 35).x, L(44, 35).y);
            c.LineTo(L(-44, 35).x, L(-44, 35).y);
            c.ClosePath();
            c.Fill(delegate (float gx, float gy)
            {
                float dx = gx - 56, dy = gy - 58;
                // Maps each canvas pixel back into card space; pixel (56, 58) gives (0, 0), which
                // reads the piece canvas at (128, 102.5), its centre.
                float sx = dx * cs + dy * sn, sy = -dx * sn + dy * cs;   // inverse rotation
                // Card x from -44 to 44 spans the piece's 256-pixel width, y from -35 to 35 its
                // 205-pixel height.
                return OceanCanvas2D.Unpremul(piece.Sample((sx + 44) / 88f * 256, (sy + 35) / 70f * 205));
            });
            return pieceIcons[n] = c.ToTexture(null, true, "Thalassa piece icon " + n);
        }

        /// <summary>
        /// Draws the whale medallion once and returns the cached texture after that.
        /// </summary>
        public static Texture2D WhaleIcon()
        {
            // Unity's bool conversion is false for null or a destroyed texture.
            if (whale) return whale;
            OceanCanvas2D c = Disc("#1d5a6e", "#06202c", 53);
            Color grey = C("#6f9fc0");
            c.BeginPath();
            c.MoveTo(18, 62);
            c.QuadTo(46, 30, 88, 54);
            c.QuadTo(70, 80, 18, 62);
            c.Fill(grey);
            c.BeginPath();
            c.MoveTo(18, 62);
            c.LineTo(8, 50);
            c.LineTo(12, 64);
            c.LineTo(6, 76);
            c.Fill(grey);
            c.BeginPath();
            c.Ellipse(58, 66, 22, 7, -0.1f);
            c.Fill(C("#dfefff"));
            c.BeginPath();
            c.Arc(74, 52, 2.6f, 0, 7);
            c.Fill(C("#10202a"));
            c.BeginPath();
            c.MoveTo(66, 38);
            c.QuadTo(62, 24, 54, 20);
            c.MoveTo(66, 38);
            c.QuadTo(72, 24, 80, 20);
            c.Stroke(C("#bfe8ff"), 2.5f);
            return whale = c.ToTexture(null, true, "Thalassa whale icon");
        }

        /// <summary>
        /// 112-pixel disc with a radial gradient centred at (56, cy0); both callers pass 53, so the
        /// light spot sits 3 pixels off centre.
        /// </summary>
        static OceanCanvas2D Disc(string inner, string outer, float cy0)
        {
            OceanCanvas2D c = new OceanCanvas2D(112, 112);
            c.BeginPath();
            c.Arc(56, 56, 56, 0, 7);
            Color a = C(inner), b = C(outer);
            c.Fill(delegate (float x, float y)
            {
                // Inner colour within 5 pixels of that point, fully outer from 60 pixels on.
                float dd = Mathf.Sqrt((x - 56f) * (x - 56f) + (y - cy0) * (y - cy0));
                return Color.Lerp(a, b, Mathf.Clamp01((dd - 5) / 55f));
            });
            return c;
        }
    }
}
