/*
 * Fills a TinyLayer's pixel buffer with the glowing line or the dot. Each call clears the buffer
 * first and builds each pixel from several soft layers blended with Over, and all sizes are given
 * in unscaled pixels multiplied by S.
 */
using System;

namespace DiskSpace
{
    // Drawing into the pixel buffers, scaled by the screen scale.
    internal static class Glow
    {
        private static double Cl(double v) { return v < 0 ? 0 : v > 1 ? 1 : v; }

        /// <summary>
        /// Polynomial approximation of the error function for non-negative x, mirrored for negative
        /// x. Line uses differences of it as soft-edged boxes.
        /// </summary>
        private static double Erf(double x)
        {
            double t = 1 / (1 + 0.3275911 * Math.Abs(x));
            double y = 1 - (((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t) * Math.Exp(-x * x);
            return x < 0 ? -y : y;
        }

        public static void Line(TinyLayer l, double wd, float S)
        {
            Array.Clear(l.Px, 0, l.Px.Length);
            if (wd < 1) return;
            // A is the line's left edge, chosen so the line is centered in the buffer. hy is the
            // glow's vertical half-height and sg the blur width. tail extends the drawn columns by
            // 12 px per S beyond each end to cover the blurred edges.
            double A = (l.W - wd) / 2, hb = wd / 2, hy = 23f * S, sg = 4f * S * 1.41421356, tail = 12f * S;
            int x0 = Math.Max(0, (int)(A - tail)), x1 = Math.Min(l.W, (int)(A + wd + tail) + 1);
            double[] wx = new double[l.W], ex = new double[l.W];
            for (int x = x0; x < x1; x++)
            {
                double d = x + 0.5 - A, tpx = d / wd;
                // wx is the horizontal coverage of a box from 0 to wd blurred by sg: about 1
                // inside and 0.5 at each end. ex ramps from 0 at each end to 1 at 9% of the width
                // in.
                wx[x] = 0.5 * (Erf(d / sg) - Erf((d - wd) / sg));
                ex[x] = (tpx <= 0 || tpx >= 1) ? 0 : Cl(Math.Min(tpx, 1 - tpx) / 0.09);
            }
            double dmax = S + 0.5;
            for (int y = 0; y < l.H; y++)
            {
                double ya = y + 0.5 - l.H / 2.0, v = ya / hy, v2 = v * v;
                // yw is the bright core's vertical weight: at S = 1 it is 1 on the two rows
                // nearest the middle and 0 beyond. mb is a blurred band about 2·S tall, scaled by
                // 0.45.
                double yw = Cl(dmax - Math.Abs(ya));
                double mb = 0.45 * (Erf((ya + S) / sg) - Erf((ya - S) / sg));
                for (int x = x0; x < x1; x++)
                {
                    double d = x + 0.5 - A, t = (d - hb) / hb, inb = t * t + v2;
                    double b = 0;
                    if (inb < 1 && d >= 0 && d <= wd)
                    {
                        double r = Math.Sqrt(inb);
                        // b lights an ellipse with half-width hb and half-height hy. It is 0.55 at
                        // the center, falls to 0.16 at 45% of the way to the rim, and reaches 0 at
                        // the rim, giving alpha 140 at the center.
                        b = r < 0.45 ? 0.55 - 0.39 * r / 0.45 : 0.16 * (1 - (r - 0.45) / 0.55);
                    }
                    double band = mb * wx[x], core = yw * ex[x];
                    // Each pixel gets three passes: the broad ellipse and the blurred band in
                    // blue, then the near-white core on top. Weights at or below 0.002 are
                    // skipped.
                    if (b > 0.002) l.Over(x, y, 63, 230, 255, (int)(255 * b + 0.5));
                    if (band > 0.002) l.Over(x, y, 63, 230, 255, (int)(255 * band + 0.5));
                    if (core > 0.002) l.Over(x, y, 242, 255, 255, (int)(255 * core + 0.5));
                }
            }
        }

        // The dot centered `m` pixels in from the buffer's corner: a white core, a rim shading
        // to blue, and a blue halo fading out with distance.
        public static void Dot(TinyLayer l, int m, double sc, float S)
        {
            Array.Clear(l.Px, 0, l.Px.Length);
            // Distances are divided by rp, so the zones below are in units of S·sc pixels, with sc
            // floored at 0.05.
            double rp = S * Math.Max(0.05, sc);
            for (int y = 0; y < l.H; y++)
                for (int x = 0; x < l.W; x++)
                {
                    double dx = x + 0.5 - m, dy = y + 0.5 - m, D = Math.Sqrt(dx * dx + dy * dy) / rp;
                    if (D >= 41) continue;
                    // Zones by D: an opaque white core up to 5, then a rim to 6 where the color
                    // shifts to blue and alpha drops to 0.72. After that a halo falls to 0.24 at
                    // 18 and to 0 at 41. Example: D = 12 gives 0.48, which is alpha 122.
                    if (D <= 5) { l.Over(x, y, 242, 255, 255, 255); continue; }
                    if (D < 6)
                    {
                        double rim = (D - 5) / 1.0;
                        l.Over(x, y, (int)(242 + (110 - 242) * rim), (int)(255 + (190 - 255) * rim), 255,
                               (int)(255.0 * (1 - (1 - 0.72) * rim)));
                        continue;
                    }
                    double a = D < 18 ? 0.72 - (0.72 - 0.24) * (D - 6) / 12 : 0.24 * (1 - (D - 18) / (41 - 18.0));
                    l.Over(x, y, 110, 190, 255, (int)(255.0 * a + 0.5));
                }
        }
    }
}
