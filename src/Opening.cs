/*
 * Runs the opening animation on a Windows Forms timer, where each tick reads one stopwatch and
 * works out every stage from the elapsed seconds alone, so a late tick skips ahead instead of
 * slowing the effect. Run sizes three TinyLayer windows and starts the clock. Step draws the dot,
 * the line, the split and the fade in time order, gives band the fraction of the main window that
 * is revealed, and calls uncloak once when the lines part. Finish can be reached from Step or from
 * outside; it shows the window fully, releases the layers and calls over once.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace DiskSpace
{
    // The window's opening: a dot rises and grows, a line of light draws on across the window's
    // width, the line is copied into two that part up and down while the window opens between
    // them, and finally both lines fade out. Each stage is reported; the animation ends itself
    // at a hard time limit, on repeated slow steps or on any error.
    internal sealed class Opening
    {
        /// <summary>
        /// Stage boundaries, in seconds since Run: the line draws on from LineA to LineB, the lines
        /// part from SplitA to SplitB, and they fade from LinesOut to LinesGone. HardEnd bounds the
        /// whole effect.
        /// </summary>
        private const double LineA = 0.68, LineB = 1.1;
        private const double SplitA = 1.28, SplitB = 1.88;
        private const double Hit = 3.4, LinesOut = 3.6, LinesGone = 3.95, HardEnd = 6.3;

        private readonly System.Drawing.Rectangle win;
        private readonly float S;
        private readonly Action<double> band;
        private readonly Action uncloak;
        private readonly Action over;

        private readonly Timer tm = new Timer { Interval = 15 };
        private readonly Stopwatch sw = new Stopwatch();
        private TinyLayer dot, up, down;
        /// <summary>
        /// split and stands mark the start and the end of the parting. lineFull marks that the line
        /// has reached full width, after which down shares its pixels. slow counts consecutive slow
        /// steps.
        /// </summary>
        private bool split, stands, finished, lineFull;
        private int slow, half, R;
        private double cx, cy, rise;
        private long worst;

        public Opening(System.Drawing.Rectangle w, float scale, Action<double> band, Action uncloak, Action over)
        {
            win = w; S = Math.Max(1f, scale); this.band = band; this.uncloak = uncloak; this.over = over;
        }

        private static double Cl(double v) { return v < 0 ? 0 : v > 1 ? 1 : v; }
        /// <summary>
        /// Seg maps t onto 0..1 across [a, b] and clamps it; Smooth is smoothstep and Ease is a
        /// cubic ease-in-out. Example: Seg(0.89, 0.68, 1.1) = 0.5 and Ease(0.5) = 0.5, so the line
        /// is half drawn at 0.89 s.
        /// </summary>
        private static double Seg(double t, double a, double b) { return Cl((t - a) / (b - a)); }
        private static double Smooth(double k) { return k * k * (3 - 2 * k); }
        private static double Ease(double k) { return k < 0.5 ? 4 * k * k * k : 1 - Math.Pow(-2 * k + 2, 3) / 2; }

        public void Run()
        {
            // Sizes scale with S. At S = 1 the line layers are 46 px tall (R = 23) and the dot
            // layer is 84 px square (half = 42); rise starts the dot 92 px below center on a 1060
            // px wide window, and proportionally on other widths.
            R = (int)Math.Round(23 * S);
            cx = win.X + win.Width / 2.0;
            cy = win.Y + win.Height / 2.0;
            rise = 92.0 * win.Width / 1060.0;
            half = (int)Math.Ceiling(42 * S);
            dot = new TinyLayer(half * 2, half * 2);
            up = new TinyLayer(win.Width, R * 2);
            down = new TinyLayer(win.Width, R * 2);

            // The window starts fully closed. Step is called once before the timer starts so the
            // dot appears without waiting one interval.
            band(0.0);
            tm.Tick += delegate { Step(); };
            sw.Start();
            OpenReport.Step("dot");
            Step();
            tm.Start();
        }

        private void Step()
        {
            // Timer ticks that arrive after Finish are ignored.
            if (finished) return;
            try
            {
                double t = sw.Elapsed.TotalSeconds;
                long began = sw.ElapsedMilliseconds;
                if (t > HardEnd) { OpenReport.Step("ended at the time limit"); Finish(); return; }

                // The dot stays until the line is fully drawn. Its layer is then released and dot
                // set to null, so this branch runs only once.
                if (t < LineB) Dot(t);
                else if (dot != null) { dot.Gone(); dot = null; OpenReport.Step("line stands"); }

                if (t >= LineA && !lineFull)
                {
                    double k = Ease(Seg(t, LineA, LineB));
                    // The up buffer is redrawn each tick at k times the window width, centered by
                    // Glow.Line, and shown at full opacity on the window's middle row.
                    Glow.Line(up, win.Width * k, S); up.Present(win.X, (int)Math.Round(cy) - R, 255);
                    if (t >= LineB)
                    {
                        lineFull = true;
                        // Only the last draw, at k = 1, is copied, so down holds the same
                        // full-width line.
                        Array.Copy(up.Px, down.Px, up.Px.Length);
                    }
                }

                if (t >= SplitA && lineFull && !stands)
                {
                    if (!split)
                    {
                        split = true;
                        OpenReport.Step("lines part, window opens between them");
                        uncloak();
                        // down is first shown exactly over up, so one line seems to split in two.
                        down.Present(win.X, (int)Math.Round(cy) - R, 255);
                    }
                    double sp = Ease(Seg(t, SplitA, SplitB));
                    // spread runs from 0 to half the window height, which puts the lines on the
                    // window's top and bottom edges at SplitB. band gets the same eased fraction
                    // but stays below 1 until the final step sends exactly 1.0.
                    int spread = (int)Math.Round(win.Height / 2.0 * sp);
                    up.MoveTo(win.X, (int)Math.Round(cy) - spread - R);
                    down.MoveTo(win.X, (int)Math.Round(cy) + spread - R);
                    band(Math.Min(0.998, sp));
                    if (t >= SplitB)
                    {
                        stands = true; band(1.0);
                        OpenReport.Step("lines stand, window fully open");
                    }
                }

                if (t >= LinesOut)
                {
                    // Both lines are redrawn at the edge positions with falling alpha. Halfway
                    // through the fade, at 3.775 s, Smooth gives 0.5 and alpha is 127.
                    int a = (int)(255 * (1 - Smooth(Seg(t, LinesOut, LinesGone))));
                    up.Present(win.X, (int)Math.Round(cy) - win.Height / 2 - R, a);
                    down.Present(win.X, (int)Math.Round(cy) + win.Height / 2 - R, a);
                    if (t >= LinesGone)
                    {
                        OpenReport.Step("lines gone (slowest step here " + worst + " ms)");
                        Finish();
                        return;
                    }
                }
                long cost = sw.ElapsedMilliseconds - began;
                // Steps in the first 0.1 s do not count toward worst or slow. A step over 60 ms
                // raises slow and any faster step resets it, so three slow steps in a row, or one
                // step over 400 ms, ends the effect.
                if (t > 0.1) worst = Math.Max(worst, cost);
                slow = cost > 60 && t > 0.1 ? slow + 1 : 0;
                if (slow >= 3 || cost > 400)
                {
                    OpenReport.Step("stopped itself: a step took " + cost + " ms");
                    Finish();
                }
            }
            catch (Exception e)
            {
                // Any error is logged and reported, and Finish still leaves the window open and
                // calls over.
                App.Log("opening: " + e);
                OpenReport.Step("error: " + e.Message);
                Finish();
            }
        }

        public void Finish()
        {
            // Repeat calls do nothing, so over runs at most once. band(1.0) and uncloak run even
            // when the effect stopped early, which leaves the window fully shown; their errors are
            // swallowed so the layers are still released and over is still called.
            if (finished) return;
            finished = true;
            tm.Stop();
            try { band(1.0); } catch { }
            try { uncloak(); } catch { }
            if (dot != null) dot.Gone();
            if (up != null) up.Gone();
            if (down != null) down.Gone();
            dot = up = down = null;
            try { over(); } catch { }
        }

        private void Dot(double t)
        {
            // g grows from 0 to 1 over the first 0.6 s. It scales the dot from 0.30 to full size
            // while the dot rises from rise pixels below center to the center. o fades the dot in
            // over 0.2 s and out again as the line draws on. At t = 0.6, g = 1 and the dot sits at
            // full size in the center.
            double g = Smooth(Math.Pow(Seg(t, 0, 0.6), 0.85));
            double o = Smooth(Seg(t, 0, 0.2)) * (1 - Ease(Seg(t, LineA, LineB)));
            Glow.Dot(dot, half, 0.30 + 0.70 * g, S);
            dot.Present((int)Math.Round(cx) - half, (int)Math.Round(cy + rise * (1 - g)) - half, (int)Math.Round(255.0 * o));
        }
    }
}
