/*
 * Runs the closing animation on a timer and works out every stage from a stopwatch divided by
 * Fast, so stage times are in units of 0.8 s and the whole effect ends at 3.6 × 0.8 = 2.88 s. Run
 * draws one full-width line and copies it into the second layer. Step fades both lines in, then
 * moves them together while band gets the shrinking fraction, and calls hide once. It then
 * shortens the remaining line and draws the dot. Stop releases the layers, and Step calls over
 * after it, both at the end and on error.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace DiskSpace
{
    // The window's closing: two lines of light fade in on the window's top and bottom edges,
    // then close in on the middle while the window shrinks between them and is hidden; one line
    // remains and shortens to nothing while a dot flares up in the middle, sinks and fades.
    internal sealed class Closing
    {
        private const double Fast = 0.8;
        private const double LIT0 = 0.06, LIT1 = 0.34;
        /// <summary>
        /// From C0 to C1 the lines close in, the remaining line shortens until J1, and the dot runs
        /// from 3.0 to END.
        /// </summary>
        private const double C0 = 2.36, C1 = 2.88, J1 = 3.20, END = 3.60;
        private readonly System.Drawing.Rectangle win;
        private readonly float S;
        private readonly Action<double> band;
        private readonly Action hide;
        private readonly Action over;

        private readonly Timer tm = new Timer { Interval = 15 };
        private readonly Stopwatch sw = new Stopwatch();
        private TinyLayer up, down, dot;
        private bool done, hidden, one;
        /// <summary>
        /// lastA starts at -1 and lastBand at 2.0, values no real step produces, so the first alpha
        /// and the first band fraction always go through.
        /// </summary>
        private int half, dw, lastA = -1;
        private double lastBand = 2.0;
        private long worst;

        public Closing(System.Drawing.Rectangle w, float scale, Action<double> band, Action hide, Action over)
        {
            win = w; S = Math.Max(1f, scale); this.band = band; this.hide = hide; this.over = over;
        }

        private static double Cl(double v) { return v < 0 ? 0 : v > 1 ? 1 : v; }
        private static double Seg(double t, double a, double b) { return Cl((t - a) / (b - a)); }
        private static double Smooth(double k) { return k * k * (3 - 2 * k); }
        private static double Ease(double k) { return k < 0.5 ? 4 * k * k * k : 1 - Math.Pow(-2 * k + 2, 3) / 2; }

        public void Run()
        {
            half = (int)Math.Round(23 * S);
            up = new TinyLayer(win.Width, half * 2);
            down = new TinyLayer(win.Width, half * 2);
            // The 1.36 factor keeps the dot's 41-unit halo inside the buffer at its peak scale of
            // 1.35. At S = 1, dw = 57 and the layer is 114 px square, against a halo radius of
            // about 55 px.
            dw = (int)Math.Ceiling(41.0 * 1.36 * S) + 1;
            dot = new TinyLayer(dw * 2, dw * 2);
            Glow.Line(up, win.Width, S);
            Array.Copy(up.Px, down.Px, up.Px.Length);
            tm.Tick += delegate { Step(); };
            sw.Start();
            tm.Start();
        }

        private void Step()
        {
            if (done) return;
            try
            {
                long began = sw.ElapsedMilliseconds;
                double v = sw.Elapsed.TotalSeconds / Fast;
                int my = win.Y + win.Height / 2;
                // dec stays 1 until C0, then eases to 0 by C1, and off is each line's distance
                // from the middle row. remain is the remaining line's width fraction and runs from
                // 1 to 0 between 2.9 and J1.
                double dec = 1 - Ease(Seg(v, C0, C1));
                double off = win.Height / 2.0 * dec;
                double remain = 1 - Ease(Seg(v, 2.9, J1));

                // band is called only when the fraction has moved by more than 0.0005. Once dec
                // reaches 0.002 the window is hidden and band is not called again.
                if (v >= C0 && !hidden)
                    if (dec <= 0.002)
                    {
                        hidden = true; hide();
                    }
                    else if (Math.Abs(dec - lastBand) > 0.0005)
                    {
                        lastBand = dec; band(dec);
                    }

                // Alpha rises from 0 to 255 between LIT0 and LIT1.
                int a = (int)Math.Round(255.0 * Smooth(Seg(v, LIT0, LIT1)));
                if (v < C1)
                {
                    int yu = (int)Math.Round(my - off) - half, yd = (int)Math.Round(my + off) - half;
                    // While alpha is still changing, the bitmaps are redrawn with the new alpha.
                    // Once it stays at 255 only the position is updated, and MoveTo skips that
                    // when the position is unchanged. At alpha 0 nothing is shown.
                    if (a != lastA)
                    {
                        lastA = a;
                        if (a > 0)
                        {
                            up.Present(win.X, yu, a);
                            down.Present(win.X, yd, a);
                        }
                    }
                    else
                    {
                        up.MoveTo(win.X, yu);
                        down.MoveTo(win.X, yd);
                    }
                }
                else
                {
                    if (!one)
                    {
                        // The lower layer is released on the first step past C1. The upper one
                        // stays on the middle row and is redrawn shorter each step, then released
                        // once its fraction falls to 0.004.
                        one = true;
                        down.Gone();
                        down = null;
                    }
                    double w = win.Width * remain;
                    if (up != null)
                        if (remain <= 0.004)
                        {
                            up.Gone();
                            up = null;
                        }
                        else
                        {
                            Glow.Line(up, w, S);
                            up.Present(win.X, my - half, 255);
                        }
                }

                if (v >= 3.0)
                {
                    // dotAlpha fades the dot in from 3.0 to J1 and out from 3.38 to END. dotScale
                    // swells the dot to 1.35 times at 3.15 and shrinks it to 0.30 times as core
                    // rises. core squared sinks the dot up to 62 px below the middle on a 1060 px
                    // wide window.
                    double core = Smooth(Seg(v, 3.18, END));
                    double dotAlpha = Smooth(Seg(v, 3.00, J1)) * (1 - Smooth(Seg(v, 3.38, END)));
                    double dotScale = (1 + 0.35 * Math.Sin(Math.PI * Seg(v, 3.00, 3.30))) * (1 - 0.70 * core);
                    Glow.Dot(dot, dw, dotScale, S);
                    dot.Present(win.X + win.Width / 2 - dw,
                        (int)Math.Round(my + 62.0 * win.Width / 1060.0 * core * core) - dw,
                        (int)Math.Round(255.0 * dotAlpha));
                }

                if (v >= END)
                {
                    OpenReport.Step("CLOSED WELL (slowest step here " + worst + " ms)");
                    Stop();
                    over();
                    return;
                }
                long cost = sw.ElapsedMilliseconds - began;
                // worst counts every step here, including the first 0.1 s.
                if (cost > worst) worst = cost;
            }
            catch (Exception e)
            {
                App.Log("closing: " + e);
                OpenReport.Step("error: " + e.Message);
                Stop();
                over();
            }
        }

        public void Stop()
        {
            // Repeat calls do nothing. Each layer's release is wrapped, so one failure does not
            // keep the others alive. Stop itself does not call over.
            if (done) return;
            done = true;
            tm.Stop();
            TinyLayer[] all = new TinyLayer[] { up, down, dot };
            for (int i = 0; i < all.Length; i++)
            {
                TinyLayer l = all[i];
                if (l != null)
                    try { l.Gone(); }
                    catch { }
            }
            up = down = dot = null;
        }
    }
}
