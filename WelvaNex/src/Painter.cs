using System;
using System.Collections.Generic;
using UnityEngine;

namespace WelvaNex
{
    internal sealed class Painter
    {
        // The pixel field every builder draws on: 1200x800 px. Shapes are given in
        // square coordinates (full height = 1), clip windows as fractions of the field.

        public const int W = 1200, H = 800;
        /// <summary>
        /// Width in square units: 1200/800 = 1.5. Field fractions times A give square u, and square
        /// lengths divided by A give field fractions.
        /// </summary>
        public const float A = W / (float)H;
        public readonly Color32[] Px = new Color32[W * H];

        /// <summary>
        /// Only the low 24 bits are read as RGB; any high byte is dropped and alpha is always 255.
        /// </summary>
        public static Color32 C(uint hex)
            => new Color32((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255);

        /// <summary>
        /// The end bounds are exclusive. The default window is the whole field until Clip changes
        /// it.
        /// </summary>
        int _x0, _y0, _x1 = W, _y1 = H;

        // Clip to a window given as fractions of the field.
        public void Clip(float x0, float y0, float x1, float y1)
        {
            _x0 = (int)(x0 * W);  _y0 = (int)(y0 * H);
            // The start is floored and the end is ceiled, so a window always covers every pixel it
            // touches, e.g. x1 = 0.5 gives column 600.
            _x1 = (int)MathF.Ceiling(x1 * W);  _y1 = (int)MathF.Ceiling(y1 * H);
        }
        public void NoClip() { _x0 = 0; _y0 = 0; _x1 = W; _y1 = H; }

        // `f` answers in SQUARE coordinates — distances and circles come out true.
        public void Shape(Func<float, float, bool> f, uint hex,
            float u0 = 0, float v0 = 0, float u1 = A, float v1 = 1)
        {
            var c = C(hex);
            // The bounding box is cut to the clip window and the field, so boxes that reach past
            // the edge, even negative ones, never index outside Px.
            int l = Math.Max(_x0, (int)(u0 * H)), r = Math.Min(_x1, (int)MathF.Ceiling(u1 * H));
            int lo = Math.Max(_y0, (int)(v0 * H)), hi = Math.Min(_y1, (int)MathF.Ceiling(v1 * H));
            for (int y = lo; y < hi; y++)
            {
                // Each pixel is sampled at its centre, so a shape edge falling exactly on a pixel
                // boundary is never hit twice.
                float v = (y + 0.5f) / H;
                // Pixel rows are stored bottom-up, as Unity textures expect, while v grows
                // downward: y = 0 (top of the flag) writes to buffer row H-1.
                int row = (H - 1 - y) * W;
                for (int x = l; x < r; x++)
                    if (f((x + 0.5f) / H, v)) Px[row + x] = c;
            }
        }

        public void Fill(uint c) => Shape((u, v) => true, c, 0, 0, A, 1);
        public void Rect(float x0, float y0, float x1, float y1, uint c)
            => Shape((u, v) => true, c, x0 * A, y0, x1 * A, y1);

        public void HBands(int[] w, params uint[] cs)
        {
            // The weights are normalised by their sum, so [1,2,1] gives bands of 0.25, 0.5 and
            // 0.25. Colours beyond w.Length throw, and extra weights only enlarge the total.
            float t = 0; foreach (int x in w) t += x;
            float y = 0;
            for (int i = 0; i < cs.Length; i++)
            { float h = w[i] / t; Rect(0, y, 1, y + h, cs[i]); y += h; }
        }
        public void VBands(int[] w, params uint[] cs)
        {
            float t = 0; foreach (int n in w) t += n;
            float x = 0;
            for (int i = 0; i < cs.Length; i++)
            { float wd = w[i] / t; Rect(x, 0, x + wd, 1, cs[i]); x += wd; }
        }
        public void HStripes(params uint[] cs) => HBands(Ones(cs.Length), cs);
        public void VStripes(params uint[] cs) => VBands(Ones(cs.Length), cs);
        static int[] Ones(int n) { var w = new int[n]; for (int i = 0; i < n; i++) w[i] = 1; return w; }

        public void Circle(float x, float y, float r, uint c)
        {
            float cu = x * A; // round in SQUARE units
            Shape((u, v) => (u - cu) * (u - cu) + (v - y) * (v - y) <= r * r, c,
                cu - r, y - r, cu + r, y + r);
        }
        public void Ring(float x, float y, float r0, float r1, uint c)
        {
            float cu = x * A;
            Shape((u, v) => { float d = (u - cu) * (u - cu) + (v - y) * (v - y);
                return d >= r0 * r0 && d <= r1 * r1; }, c, cu - r1, y - r1, cu + r1, y + r1);
        }
        public void Crescent(float x, float y, float r, float du, float dv, float r2, uint c)
        {
            float cu = x * A, iu = cu + du, iv = y + dv;
            Shape((u, v) => (u - cu) * (u - cu) + (v - y) * (v - y) <= r * r
                && (u - iu) * (u - iu) + (v - iv) * (v - iv) > r2 * r2, c,
                cu - r, y - r, cu + r, y + r);
        }
        // Circle scaled to rx x ry.
        public void Ellipse(float x, float y, float rx, float ry, uint c)
        {
            float cu = x * A;
            Shape((u, v) => { float du = (u - cu) / rx, dv = (v - y) / ry;
                return du * du + dv * dv <= 1; }, c, cu - rx, y - ry, cu + rx, y + ry);
        }

        // ---- polygons: an even-odd ray test in SQUARE units. ----

        public void Poly(Vector2[] p, uint c)
        {
            // An empty array leaves the box inverted (max < min), so Shape draws nothing.
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            var xs = new float[p.Length]; var ys = new float[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                xs[i] = p[i].x; ys[i] = p[i].y;
                x0 = Math.Min(x0, xs[i]); x1 = Math.Max(x1, xs[i]);
                y0 = Math.Min(y0, ys[i]); y1 = Math.Max(y1, ys[i]);
            }
            Shape((u, v) => Inside(xs, ys, u, v), c, x0, y0, x1, y1);
        }
        // Corners as flat x,y pairs, x as a fraction of the width: PolyF(c, 0,0, .9375f,.5f, 0,1).
        public void PolyF(uint c, params float[] xy)
        {
            var p = new Vector2[xy.Length / 2];
            // Only x is scaled by A; y is already a square unit. An odd trailing value is ignored.
            for (int i = 0; i < p.Length; i++) p[i] = new Vector2(xy[i * 2] * A, xy[i * 2 + 1]);
            Poly(p, c);
        }
        // Hoist triangle: (0,0), (depth,0.5), (0,1).
        public void Tri(float depth, uint c) => PolyF(c, 0, 0, depth, 0.5f, 0, 1);

        // ---- stars, pentagrams, triangles. ----

        public static Vector2[] StarPts(float cu, float cv, float r, float rotDeg, int n, float inner)
        {
            var p = new Vector2[n * 2];
            for (int i = 0; i < n * 2; i++)
            {
                // Point 0 sits at 90° plus rot, which is straight up because v is negated. Points
                // then alternate outer and inner every 180/n degrees.
                float a = (90 + rotDeg + i * 180f / n) * Mathf.Deg2Rad;
                float rr = i % 2 == 0 ? r : r * inner;
                p[i] = new Vector2(cu + MathF.Cos(a) * rr, cv - MathF.Sin(a) * rr);
            }
            return p;
        }
        // x,y as fractions of the field; x is converted to square units, r stays a
        // square LENGTH (aspect correct).
        public void Star(float x, float y, float r, uint c, float rot = 0,
            int n = 5, float inner = 0.382f) => Poly(StarPts(x * A, y, r, rot, n, inner), c);
        // A star turned so that one tip points toward (tx, ty).
        public void StarToward(float x, float y, float r, uint c, float tx, float ty)
        {
            // dv is negated to turn v's downward axis into the math convention, and dx is scaled
            // by A so the angle is measured in square space. The -90 then cancels StarPts'
            // built-in 90° tip offset.
            float a = MathF.Atan2(-(ty - y), (tx - x) * A) * Mathf.Rad2Deg;
            Star(x, y, r, c, a - 90);
        }

        // ---- lines. ----

        public void LineU(float au, float av, float bu, float bv, float t, uint c)
        {
            float h = t * 0.5f;
            Shape((u, v) => SegD2(u, v, au, av, bu, bv) <= h * h, c,
                Math.Min(au, bu) - h, Math.Min(av, bv) - h,
                Math.Max(au, bu) + h, Math.Max(av, bv) + h);
        }
        public void Line(float x0, float y0, float x1, float y1, float t, uint c)
            => LineU(x0 * A, y0, x1 * A, y1, t, c);

        // Five lines, each joining a tip to the tip two further on.
        public void Pentagram(float x, float y, float r, float t, uint c)
        {
            // With inner = 1, all ten points are at radius r. The tips are the even indices 0, 2,
            // 4, 6, 8.
            var p = StarPts(x * A, y, r, 0, 5, 1f);
            for (int i = 0; i < 5; i++)
            {
                // Stepping by 4 modulo 10 visits tips 0, 4, 8, 2, 6, so each line skips one tip
                // and closes on the fifth.
                var a = p[i * 4 % 10]; var b = p[(i + 1) * 4 % 10];
                LineU(a.x, a.y, b.x, b.y, t, c);
            }
        }
        public void TriOutline(float x, float y, float r, float rot, float t, uint c)
        {
            // Points 0, 2 and 4 are the three outer tips, 120° apart.
            var p = StarPts(x * A, y, r, rot, 3, 1f);
            LineU(p[0].x, p[0].y, p[2].x, p[2].y, t, c);
            LineU(p[2].x, p[2].y, p[4].x, p[4].y, t, c);
            LineU(p[4].x, p[4].y, p[0].x, p[0].y, t, c);
        }

        // A rotated rectangle in SQUARE units: len along, thick across, centred on
        // (cu, cv), angle in degrees.
        public void Bar(float cu, float cv, float len, float thick, float angDeg, uint c)
        {
            float ru = angDeg * Mathf.Deg2Rad, ca = MathF.Cos(ru), sa = MathF.Sin(ru);
            // hl + ht bounds the rectangle's half-diagonal, so the square box holds the bar at any
            // angle.
            float hl = len * 0.5f, ht = thick * 0.5f, b = hl + ht;
            Shape((u, v) => { float du = u - cu, dv = v - cv;
                return MathF.Abs(du * ca + dv * sa) <= hl && MathF.Abs(-du * sa + dv * ca) <= ht;
            }, c, cu - b, cv - b, cu + b, cv + b);
        }

        // The Nordic cross: a vertical bar at cx and a horizontal bar at mid height,
        // both t thick in square units.
        public void Nordic(float cx, float t, uint c)
        {
            // The thickness is halved and divided by A so the vertical arm matches the horizontal
            // one in pixels.
            Rect(cx - t * 0.5f / A, 0, cx + t * 0.5f / A, 1, c);
            Rect(0, 0.5f - t * 0.5f, 1, 0.5f + t * 0.5f, c);
        }

        // ---- The Union Jack clipped to its window: blue field, white then red
        // ---- saltire, white then red upright cross. ----

        public void UnionJack(float x0, float y0, float x1, float y1)
        {
            // The clip confines the saltire lines, which run corner to corner but have thick ends,
            // to the canton. The layer order matters: each red layer paints over its white one.
            Clip(x0, y0, x1, y1);
            float h = y1 - y0, mx = (x0 + x1) * 0.5f, my = (y0 + y1) * 0.5f;
            Rect(x0, y0, x1, y1, 0x012169);
            Line(x0, y0, x1, y1, h * .2f, 0xFFFFFF);
            Line(x0, y1, x1, y0, h * .2f, 0xFFFFFF);
            Line(x0, y0, x1, y1, h * .067f, 0xC8102E);
            Line(x0, y1, x1, y0, h * .067f, 0xC8102E);
            Rect(mx - h / 6 / A, y0, mx + h / 6 / A, y1, 0xFFFFFF);
            Rect(x0, my - h / 6, x1, my + h / 6, 0xFFFFFF);
            Rect(mx - h / 10 / A, y0, mx + h / 10 / A, y1, 0xC8102E);
            Rect(x0, my - h / 10, x1, my + h / 10, 0xC8102E);
            // The clip is reset so later shapes draw over the whole field again.
            NoClip();
        }

        // Field, then a white serrated band at the hoist: notches at xa, tips at xb.
        public void Serrated(uint field, uint white, int teeth, float xa, float xb)
        {
            Fill(field);
            // The outline runs top to bottom: from the hoist to the first notch, then tip and
            // notch in turn, then back to the bottom hoist corner. With 2 teeth, the tips sit at v
            // = 0.25 and 0.75.
            var p = new List<float> { 0, 0, xa, 0 };
            for (int i = 0; i < teeth; i++)
            { p.AddRange(new[] { xb, (i + .5f) / teeth, xa, (i + 1f) / teeth }); }
            p.AddRange(new float[] { 0, 1 });
            PolyF(white, p.ToArray());
        }

        static bool Inside(float[] xs, float[] ys, float u, float v)
        {
            bool hit = false;
            // j trails i by one, so the pair wraps from the last vertex to the first and the
            // polygon closes.
            for (int i = 0, j = xs.Length - 1; i < xs.Length; j = i++)
                if ((ys[i] > v) != (ys[j] > v) && u < (xs[j] - xs[i]) * (v - ys[i]) / (ys[j] - ys[i]) + xs[i]) hit = !hit;
            return hit;
        }
        static float SegD2(float u, float v, float au, float av, float bu, float bv)
        {
            float dx = bu - au, dy = bv - av, l2 = dx * dx + dy * dy;
            // A zero-length segment has l2 = 0, and t is forced to 0 to avoid dividing by it, so
            // the line becomes a round dot at a.
            float t = l2 > 0 ? Math.Clamp(((u - au) * dx + (v - av) * dy) / l2, 0, 1) : 0;
            float eu = au + t * dx - u, ev = av + t * dy - v;
            return eu * eu + ev * ev;
        }
    }
}
