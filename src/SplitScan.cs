using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DiskSpace
{
    // The split-scan transition. On open a bright dot at the centre of the report
    // window splits into two beams, a grid of rails and beads grows across the
    // area, then the beams roll apart to the top and bottom edges and reveal the
    // report. On close the same runs in reverse and ends in a flash of the dot.
    //
    // The form is a transparent, click-through layered window over the report,
    // with room around it for the glow. The report's picture is clipped to its
    // rounded corners and shown between the beams as they roll apart.
    internal sealed class SplitScan : Form
    {
        // DS_FXDUMP=<dir>: save the composited canvas ten times a second as
        // open-NN.png / close-NN.png, so the animation's frames can be
        // checked without a screen recording.
        static readonly string Dump = Environment.GetEnvironmentVariable("DS_FXDUMP");

        /// <summary>
        /// Layered plus transparent makes the window click-through. No-activate keeps focus on the
        /// report. Tool window keeps it out of the taskbar and Alt+Tab.
        /// </summary>
        const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;
        const int ULW_ALPHA = 2;

        readonly bool open;
        readonly Action<double> band;
        readonly Action mid;
        readonly Action done;
        readonly int W, H, PAD, COLS;
        readonly float S, CW, CH;
        readonly double[] pUp, pDn, wUp, wDn;
        readonly Timer tm = new Timer { Interval = 15 };
        DateTime t0;
        double lastBand = -1;
        bool midDone;

        bool finished;
        int lastDump = -1;

        IntPtr mdc = IntPtr.Zero, dib = IntPtr.Zero, oldObj;
        Bitmap canvas, beam, dot;

        public Bitmap Pic;        // the report's rendering, behind the grid
        public Rectangle PicAt;   // where it sits, screen pixels
        public Action Cover;      // run once, after the first frame is on screen
        public double Speed = 1;  // scales the timeline
        public double From;       // begin at this time offset, in seconds
        GraphicsPath picClip;     // the report's rounded corners, in form coordinates

        public SplitScan(Rectangle w, float scale, bool open,
            Action<double> band, Action mid, Action done)
        {
            this.open = open;
            this.band = band;
            this.mid = mid;
            this.done = done;
            // Scale is never below 1, so padding, cell size and glow sizes never shrink below
            // their base values.
            S = Math.Max(1f, scale);
            // At least 2 pixels each way, so the grid and the centre line always have room.
            W = Math.Max(2, w.Width);
            H = Math.Max(2, w.Height);
            // Room around the window for the glow to fall off; the form
            // (transparent, click-through) sits over the desktop.
            PAD = (int)Math.Ceiling(30 * S);
            // Cell height sets the column count, and the width is then shared evenly. Example:
            // W=610, S=1 gives COLS=round(25.4)=25 and CW=24.4.
            CH = 24 * S;
            COLS = Math.Max(2, (int)Math.Round(W / CH));
            CW = (float)W / COLS;
            // One entry per rail position, COLS+1 of them, so both outer edges get a rail.
            pUp = new double[COLS + 1]; pDn = new double[COLS + 1];
            wUp = new double[COLS + 1]; wDn = new double[COLS + 1];
            for (int c = 0; c <= COLS; c++)
            {
                // Each column's start delay stays within about .005 to .315, always below 1, so
                // Reach never divides by zero.
                pUp[c] = .16 + .09 * Math.Sin(c * .55 + 1.3) + .05 * Math.Sin(c * 1.7 + .4) + .03 * (Rnd(c, 1) - .5);
                pDn[c] = .16 + .09 * Math.Sin(c * .48 + 4.1) + .05 * Math.Sin(c * 1.5 + 2.2) + .03 * (Rnd(c, 2) - .5);
                // Per-column exponent on the growth curve, about .77 to 1.13, so columns grow at
                // slightly different rates.
                wUp[c] = .95 + .18 * Math.Sin(c * .70 + .9);
                wDn[c] = .95 + .18 * Math.Sin(c * .62 + 3.3);
            }
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            // The form is larger than the report by PAD on every side so the glow can spill past
            // its edges.
            Bounds = new Rectangle(w.X - PAD, w.Y - PAD, W + PAD * 2, H + PAD * 2);
            tm.Tick += delegate { Step(); };
        }

        /// <summary>
        /// Deterministic hash in [0,1), so the grid grows in the same pattern every run.
        /// </summary>
        static double Rnd(int i, int k) { double v = Math.Sin(i * 127.1 + k * 311.7) * 43758.5453; return v - Math.Floor(v); }
        static double Clamp(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
        /// <summary>
        /// Cubic ease-in-out: Ease(0)=0, Ease(.25)=.0625, Ease(.5)=.5, Ease(1)=1.
        /// </summary>
        static double Ease(double k) { return k < .5 ? 4 * k * k * k : 1 - Math.Pow(-2 * k + 2, 3) / 2; }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT | WS_EX_LAYERED;
                return p;
            }
        }

        /// <summary>
        /// Showing the form must not take focus from the report.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// Creates a top-down 32-bit DIB that both a memory DC and a GDI+ Bitmap use, so frames
        /// drawn with GDI+ are exactly what UpdateLayeredWindow reads.
        /// </summary>
        public void Run()
        {
            int fw = W + PAD * 2, fh = H + PAD * 2;
            IntPtr sdc = GetDC(IntPtr.Zero);
            mdc = CreateCompatibleDC(sdc);
            ReleaseDC(IntPtr.Zero, sdc);
            // Size 40 is the header's byte size. A negative height makes rows run top-down,
            // matching the Bitmap's stride from the first byte.
            BIH bi = new BIH { Size = 40, Wd = fw, Ht = -fh, Planes = 1, Bits = 32 };
            IntPtr bits;
            dib = CreateDIBSection(mdc, ref bi, 0, out bits, IntPtr.Zero, 0);
            // Only the DC exists at this point, so it is the only thing freed before throwing.
            if (dib == IntPtr.Zero) { DeleteDC(mdc); mdc = IntPtr.Zero; throw new Exception("no DIB"); }
            // The old object is kept so it can be selected back before the DIB is deleted.
            oldObj = SelectObject(mdc, dib);
            // The canvas wraps the DIB's memory, so it must be disposed before the DIB.
            // Premultiplied ARGB is what per-pixel-alpha layered windows expect.
            canvas = new Bitmap(fw, fh, fw * 4, PixelFormat.Format32bppPArgb, bits);

            beam = MakeBeam();
            dot = MakeDot();
            t0 = DateTime.Now;
            Show();
            Step(); // start on the first frame rather than one tick late
            tm.Start();
        }

        // Tell the caller how far the roll has got (0..1), only when it has
        // changed noticeably.
        void Band(double roll)
        {
            // lastBand starts at -1, so the first call always gets through. Exceptions from the
            // caller are swallowed so the animation keeps running.
            if (band == null || Math.Abs(roll - lastBand) < .0005) return;
            lastBand = roll; try { band(roll); } catch { }
        }

        // Tell the caller, once, that the midpoint has been reached.
        void Mid()
        {
            if (midDone) return;
            midDone = true;
            try { if (mid != null) mid(); } catch { }
        }

        void Step()
        {
            if (finished) return;
            try
            {
                // Speed 2 halves every phase. From skips into the timeline by that many seconds.
                double t = (DateTime.Now - t0).TotalSeconds * Speed + From;
                // These map to Draw's arguments. roll runs from 0 (shut) to 1 (beams at the edges),
                // spread is beam width, beamP is beam opacity, glow is trail glow, grow is grid
                // growth, ga is grid alpha, and dotAlpha and dotScale are the dot's alpha and scale.
                double spread = 1, roll = 0, beamP = 0, glow = 0, grow = 0, ga = 0, dotAlpha = 0, dotScale = 1;

                if (open)
                {
                    // Open timeline in seconds: dot 0–.25, split .25–.5, grid .5–1.3, roll
                    // 1.3–2.35, settle 2.35–2.6, then finish.
                    if (t < .25) { dotAlpha = Clamp(t / .15); dotScale = .4 + .6 * Clamp(t / .20); spread = 0; }   // dot fades in
                    else if (t < .5) { double q = Ease(Clamp((t - .25) / .25)); dotAlpha = 1 - q; spread = q; beamP = q; } // split
                    else if (t < 1.3) { beamP = 1; grow = Clamp((t - .5) / .8); ga = 1; }                      // glowing grid
                    else if (t < 2.35) { beamP = 1; roll = Ease(Clamp((t - 1.3) / 1.05)); glow = 1; grow = 1; ga = 1 - roll * .85; } // roll away
                    else { roll = 1; beamP = 1 - Clamp((t - 2.35) / .25); glow = beamP; grow = 1; ga = .15 * beamP; }        // settle
                    // Roll progress is reported from 1.3 s on, and the midpoint fires once when
                    // the roll starts.
                    if (t >= 1.3) { Band(t >= 2.35 ? 1 : roll); Mid(); }
                    // Band(1) goes out before finishing, so the caller sees a fully open report
                    // even if the last frames were skipped.
                    if (t >= 2.6) { Band(1); Finish(); return; }
                }
                else
                {
                    // Close timeline: beams fade in at full spread 0–.25, drain .25–1.1, collapse
                    // to the dot 1.1–1.35, flash 1.35–1.7.
                    if (t < .25) { roll = 1; beamP = Clamp(t / .25); glow = beamP; }                                  // beam back
                    else if (t < 1.1) { roll = 1 - Ease(Clamp((t - .25) / .85)); beamP = 1; glow = 1; }           // drain
                    else if (t < 1.35) { double q = Ease(Clamp((t - 1.1) / .25)); roll = 0; beamP = 1; spread = 1 - q; dotAlpha = q; } // close
                    else
                    {
                        double q = (t - 1.35) / .35;
                        roll = 0;
                        spread = 0;
                        // The dot is full, dips to .2 at q .4–.55 (about 1.49–1.54 s), returns to
                        // full, then fades out over q .7–1.
                        dotAlpha = q < .4 ? 1 : q < .55 ? .2 : q < .7 ? 1 : 1 - Clamp((q - .7) / .3);
                        // The dot swells to 1.4 times its size at q=.5 and is back to 1 at q=1.
                        dotScale = 1 + .4 * Math.Sin(Math.PI * Clamp(q));
                    }
                    if (t < 1.1) Band(roll); else { Band(0); Mid(); }
                    if (t >= 1.7) { Finish(); return; }
                }

                Draw(roll, spread, beamP, glow, grow, ga, dotAlpha, dotScale);
                // Cover is cleared before the call so it can never run twice, even if it throws.
                if (Cover != null) { Action a = Cover; Cover = null; a(); } // first frame is on screen
                if (Dump != null)
                {
                    // Tenths of a second, padded to at least two digits.
                    int frame = (int)(t * 10);
                    if (frame != lastDump)
                    {
                        lastDump = frame;
                        canvas.Save(System.IO.Path.Combine(Dump, (open ? "open-" : "close-") + frame.ToString("00") + ".png"), ImageFormat.Png);
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log("split scan: " + ex.Message);
                if (open) Band(1); Mid(); // leave it open rather than half-closed
                Finish();
            }
        }

        /// <summary>
        /// Safe to call more than once. Each cleanup step has its own try so one failure cannot
        /// stop the later steps or the done callback.
        /// </summary>
        void Finish()
        {
            if (finished) return;
            finished = true;
            tm.Stop();
            if (!open) OpenReport.Step("closed the simple way");
            try { Hide(); } catch { }
            try
            {
                if (canvas != null) canvas.Dispose();
                if (beam != null) beam.Dispose();
                if (dot != null) dot.Dispose();
                // Pic is disposed here, so the caller must not use it after handing it over.
                if (Pic != null) Pic.Dispose();
                if (picClip != null) picClip.Dispose();
            }
            catch { }
            try
            {
                // The DIB can only be deleted once it is no longer selected into the DC, so the
                // old object goes back first.
                if (mdc != IntPtr.Zero) { SelectObject(mdc, oldObj); DeleteObject(dib); DeleteDC(mdc); mdc = IntPtr.Zero; }
            }
            catch { }
            // done runs only after every resource is released.
            try { if (done != null) done(); } catch { }
            try { Close(); } catch { }
        }

        void Draw(double roll, double spread, double beamP, double glow, double grow, double ga, double dotAlpha, double scale)
        {
            using (Graphics g = Graphics.FromImage(canvas))
            {
                // Copy mode makes the clear write zero alpha. Blending transparency over the last
                // frame would leave that frame in place.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.Clear(Color.Transparent);
                g.CompositingMode = CompositingMode.SourceOver;
                // From here on, drawing uses report coordinates, and the glow falls into the
                // padding.
                g.TranslateTransform(PAD, PAD);
                float cy = H / 2f;
                // Half the gap between the beams. When roll=1 they sit on the top and bottom edges.
                float r = (float)(H / 2.0 * roll);
                float half = (float)(W * spread / 2.0);

                if (Pic != null && roll > .0005)
                {
                    // The report itself, split and rolling apart on the same beat.
                    float amt = (float)(H / 2.0 * Math.Min(1, roll));
                    // PicAt is converted from screen pixels to report-relative canvas coordinates.
                    float px = PicAt.X - (Left + PAD), py = PicAt.Y - (Top + PAD);
                    // The clip is built once and reused, so PicAt and the form's position must
                    // stay fixed afterwards.
                    if (picClip == null)
                    {
                        // The arc size is the corner ellipse's diameter, so the corner radius is
                        // 8*S.
                        float c = 16 * S;
                        picClip = new GraphicsPath();
                        picClip.AddArc(px, py, c, c, 180, 90);
                        picClip.AddArc(px + PicAt.Width - c, py, c, c, 270, 90);
                        picClip.AddArc(px + PicAt.Width - c, py + PicAt.Height - c, c, c, 0, 90);
                        picClip.AddArc(px, py + PicAt.Height - c, c, c, 90, 90);
                        picClip.CloseFigure();
                    }
                    // Save and restore keep the clip and interpolation settings out of the grid
                    // and beam drawing.
                    GraphicsState gs = g.Save();
                    g.SetClip(picClip);
                    g.IntersectClip(new RectangleF(0, cy - amt, W, amt * 2));
                    // Nearest neighbour with a half-pixel offset copies a 1:1 image without
                    // blurring it.
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(Pic, new RectangleF(px, py, PicAt.Width, PicAt.Height));
                    g.Restore(gs);
                }
                if (ga > .003 && grow > 0) DrawGrid(g, grow, ga, cy);
                if (beamP > .003 && spread > .003)
                {
                    if (glow > .003 && r > 1) DrawTrails(g, (W - half * 2) / 2, half * 2, cy - r, cy + r, glow * beamP);
                    float bx = (W - half * 2) / 2;
                    Fade(g, beam, bx, cy - r - beam.Height / 2f, half * 2, beam.Height, beamP);
                    // The lower beam is added only once the beams have parted, so the single line
                    // at the split isn't drawn twice as bright.
                    if (r > 0.5f) Fade(g, beam, bx, cy + r - beam.Height / 2f, half * 2, beam.Height, beamP);
                }
                if (dotAlpha > .003)
                {
                    float sw = (float)(dot.Width * scale);
                    Fade(g, dot, W / 2f - sw / 2, cy - sw / 2, sw, sw, dotAlpha);
                }
            }
            IntPtr scrDC = GetDC(IntPtr.Zero);
            NPoint top = new NPoint { X = Left, Y = Top };
            NSize size = new NSize { W = canvas.Width, H = canvas.Height };
            NPoint src = new NPoint();
            // Source-over at constant alpha 255 with the per-pixel alpha flag, so each pixel's own
            // alpha sets its opacity.
            NBlend bl = new NBlend { Op = 0, Flags = 0, Alpha = 255, Format = 1 };
            // The Graphics was disposed above, so all drawing is flushed before the DIB is pushed
            // to the screen.
            UpdateLayeredWindow(Handle, scrDC, ref top, ref size, mdc, ref src, 0, ref bl, ULW_ALPHA);
            ReleaseDC(IntPtr.Zero, scrDC);
        }

        static void Fade(Graphics g, Bitmap b, float x, float y, float w, float h, double a)
        {
            if (w < 1 || h < 1) return;
            using (ImageAttributes ia = new ImageAttributes())
            {
                // Only alpha is scaled, clamped at 1.
                ColorMatrix cm = new ColorMatrix(); cm.Matrix33 = (float)Math.Min(1, a);
                ia.SetColorMatrix(cm);
                // Flip-tiling stops stretched edges from blending with transparent pixels beyond
                // the image.
                ia.SetWrapMode(WrapMode.TileFlipXY);
                // This stays set on the shared Graphics for everything drawn after it.
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.DrawImage(b,
                    new Rectangle((int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(w), (int)Math.Round(h)),
                    0, 0, b.Width, b.Height, GraphicsUnit.Pixel, ia);
            }
        }

        // A translucent cyan glow trailing inward from each beam, faded out
        // along its length.
        void DrawTrails(Graphics g, float x0, float bwid, float yU, float yD, double a)
        {
            float len = 46 * S;
            // At full strength the trail's alpha is 280*.255 = 71.
            int ai = (int)Math.Min(255, 280 * .255 * a);
            if (ai < 1) return;
            Color near = Color.FromArgb(ai, 63, 230, 255), far = Color.FromArgb(0, 63, 230, 255);
            // A 90° gradient runs downward from the upper beam into the gap. It starts one pixel
            // below the beam line.
            using (LinearGradientBrush up = new LinearGradientBrush(new RectangleF(x0, yU, bwid, len), near, far, 90f) { WrapMode = WrapMode.TileFlipXY })
                g.FillRectangle(up, x0, yU + 1, bwid, len - 1);
            using (LinearGradientBrush dn = new LinearGradientBrush(new RectangleF(x0, yD - len, bwid, len), far, near, 90f) { WrapMode = WrapMode.TileFlipXY })
                g.FillRectangle(dn, x0, yD - len, bwid, len - 1);
        }

        /// <summary>
        /// How far column c has grown from the centre at grid progress gp. It is 0 until gp reaches
        /// the column's delay p and H/2 at gp=1. Example: p=.2, ww=1, gp=.6 gives q=.5 and a reach
        /// of H/4.
        /// </summary>
        float Reach(int c, double gp, bool upward)
        {
            double p = upward ? pUp[c] : pDn[c];
            double ww = upward ? wUp[c] : wDn[c];
            double q = Clamp((gp - p) / (1 - p));
            return (float)(H / 2.0 * Ease(Math.Pow(q, ww)));
        }
        /// <summary>
        /// Rounded to whole pixels and kept at W-1 or less, so the last rail stays inside the
        /// report.
        /// </summary>
        float X(int c) { return (float)Math.Min(W - 1, Math.Round(c * CW)); }

        void DrawGrid(Graphics g, double gp, double ga, float cy)
        {
            int C = COLS;
            float[] up = new float[C + 1], dn = new float[C + 1];
            for (int c = 0; c <= C; c++) { up[c] = Reach(c, gp, true); dn[c] = Reach(c, gp, false); }
            float half = H / 2f;
            // At least one pixel wide, and thicker on scaled screens.
            int px = Math.Max(1, (int)Math.Round(S));

            // No antialiasing, so the rails stay crisp and one pixel wide.
            g.SmoothingMode = SmoothingMode.None;
            using (Pen line = new Pen(Color.FromArgb((int)Math.Min(255, 240 * .255 * ga), 120, 240, 255), px))
            {
                // horizontal rails: for each pitch, each direction, each stretch
                for (float d = CH; d <= half; d += CH)
                    for (int s = -1; s <= 1; s += 2)
                    {
                        float y = (float)Math.Round(cy + s * d);
                        int start = -1;
                        for (int c = 0; c <= C; c++)
                        {
                            // A span is lit only when both of its columns reach this rail. Forcing
                            // it off at c==C closes a run still open at the last column.
                            bool on = c < C && Math.Min(s < 0 ? up[c] : dn[c], s < 0 ? up[c + 1] : dn[c + 1]) >= d;
                            if (on && start < 0) start = c;
                            if (!on && start >= 0) { g.DrawLine(line, X(start), y, X(c), y); start = -1; }
                        }
                    }
                // vertical rails: each column from its upward reach to its
                // downward reach, the ends rounded to whole pixels
                for (int c = 0; c <= C; c++)
                    if (up[c] + dn[c] >= .5f)
                    {
                        float x = X(c);
                        g.DrawLine(line, x, (float)Math.Round(cy - up[c]), x, (float)Math.Round(cy + dn[c]));
                    }
                // horizontal runs along the frame's top and bottom edges
                for (int s = -1; s <= 1; s += 2)
                {
                    float y = s < 0 ? 0 : H - 1;
                    int start = -1;
                    for (int c = 0; c <= C; c++)
                    {
                        // An edge run is lit only once both columns are within half a pixel of the
                        // edge.
                        bool on = c < C && Math.Min(s < 0 ? up[c] : dn[c], s < 0 ? up[c + 1] : dn[c + 1]) >= half - .5f;
                        if (on && start < 0) start = c;
                        if (!on && start >= 0) { g.DrawLine(line, X(start), y, X(c), y); start = -1; }
                    }
                }
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // At full grid alpha the halo is 56 and the core 229.
            using (SolidBrush halo = new SolidBrush(Color.FromArgb((int)Math.Min(255, 56.1 * ga), 63, 230, 255)))
            using (SolidBrush core = new SolidBrush(Color.FromArgb((int)Math.Min(255, 229.5 * ga), 220, 252, 255)))
                for (int c = 0; c <= C; c++)
                    for (int s = -1; s <= 1; s += 2)
                    {
                        float dist = s < 0 ? up[c] : dn[c];
                        if (dist > 2 && dist < half - 1) // not a bead clipped into the frame edge
                        {
                            float y = cy + s * dist, x = X(c);
                            // The halo is 7*S across and the core 3.2*S, both centred on the
                            // column's reach.
                            g.FillEllipse(halo, x - 3.5f * S, y - 3.5f * S, 7 * S, 7 * S);
                            g.FillEllipse(core, x - 1.6f * S, y - 1.6f * S, 3.2f * S, 3.2f * S);
                        }
                    }
        }

        // ---------- pre-rasterized light, drawn each frame ----------
        Bitmap MakeBeam()
        {
            // A bright line's core with soft falloff to the sides and along the
            // ends. Built at the screen's scale so the glow thickens on a big
            // display instead of a hairline.
            int pad = (int)Math.Ceiling(22 * S); // vertical falloff band
            // These local names hide the form's fields. The 512-pixel width is stretched to the
            // beam's width by Fade, and the odd height puts the core on row pad.
            int W = 512, H = pad * 2 + 1;
            Bitmap b = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(Color.Transparent);
                for (int y = -pad; y <= pad; y++)
                {
                    double d = Math.Abs(y) / S; // distance from the line, in style pixels
                    Color col; double a;
                    if (d <= 1) { col = Color.FromArgb(242, 255, 255); a = 1; } // the core
                    else
                    {
                        col = Color.FromArgb(63, 230, 255);
                        // At d=1 the three terms sum to about .998, so the core blends into the
                        // falloff without a step.
                        a = Math.Min(1, .62 * Math.Exp(-(d - 1) / 3.0) + .30 * Math.Exp(-d / 8.0) + .12 * Math.Exp(-d / 18.0));
                    }
                    if (a < .004) continue;
                    using (LinearGradientBrush lb = new LinearGradientBrush(new Rectangle(0, 0, W, 1), Color.Black, Color.Black, 0f))
                    {
                        ColorBlend cb = new ColorBlend(4);
                        // Both ends fade to about 10% alpha over the outer 8% of the length.
                        cb.Positions = new float[] { 0, .08f, .92f, 1 };
                        cb.Colors = new Color[] { Color.FromArgb((int)(25 * a), col), Color.FromArgb((int)(255 * a), col), Color.FromArgb((int)(255 * a), col), Color.FromArgb((int)(25 * a), col) };
                        lb.InterpolationColors = cb;
                        lb.WrapMode = WrapMode.TileFlipXY;
                        g.FillRectangle(lb, 0, y + pad, W, 1);
                    }
                }
            }
            return b;
        }
        Bitmap MakeDot()
        {
            int rad = (int)Math.Ceiling(40 * S); // out to where the halo falls to nothing, at screen scale
            int D = rad * 2;
            Bitmap img = new Bitmap(D, D, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(img))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // soft cyan halo
                using (GraphicsPath gp = new GraphicsPath())
                {
                    gp.AddEllipse(0, 0, D, D);
                    using (PathGradientBrush pgb = new PathGradientBrush(gp))
                    {
                        pgb.CenterColor = Color.FromArgb(210, 63, 230, 255);
                        pgb.SurroundColors = new Color[] { Color.FromArgb(0, 63, 230, 255) };
                        Blend bl = new Blend(4);
                        // For a path gradient, position 0 is the outer edge and 1 the centre.
                        bl.Factors = new float[] { 0, .10f, .40f, 1 }; // core falls off quickly, long soft tail
                        bl.Positions = new float[] { 0, .55f, .82f, 1 };
                        pgb.Blend = bl;
                        g.FillEllipse(pgb, 0, 0, D, D);
                    }
                }
                // a pale blue disc with a white core
                float outerRad = 10 * S, innerRad = 5 * S;
                // The outer disc has radius 10*S at alpha 120. The inner white disc has radius
                // 5*S.
                using (SolidBrush outer = new SolidBrush(Color.FromArgb(120, 230, 252, 255)))
                    g.FillEllipse(outer, rad - outerRad, rad - outerRad, outerRad * 2, outerRad * 2);
                using (SolidBrush inner = new SolidBrush(Color.FromArgb(255, 255, 255, 255)))
                    g.FillEllipse(inner, rad - innerRad, rad - innerRad, innerRad * 2, innerRad * 2);
            }
            return img;
        }

        [DllImport("user32.dll")]
        static extern bool UpdateLayeredWindow(IntPtr h, IntPtr dst, ref NPoint pt, ref NSize sz, IntPtr src, ref NPoint sp, int key, ref NBlend b, int flags);
        [DllImport("user32.dll")]
        static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")]
        static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")]
        static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
        [DllImport("gdi32.dll")]
        static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr o);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateDIBSection(IntPtr dc, ref BIH bi, uint usage, out IntPtr bits, IntPtr section, uint offset);

        /// <summary>
        /// The fields sum to 40 bytes, the Size given in Run.
        /// </summary>
        struct BIH
        {
            public int Size, Wd, Ht;
            public short Planes, Bits;
            public int Compression, SizeImage, XPels, YPels, ClrUsed, ClrImportant;
        }

        /// <summary>
        /// Packed to four bytes, one per blend field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct NBlend
        {
            public byte Op, Flags, Alpha, Format;
        }

        struct NPoint
        {
            public int X, Y;
        }

        struct NSize
        {
            public int W, H;
        }
    }
}
