/*
 * Wraps a top-most, borderless form that does not take focus and is drawn from a 32-bit pixel
 * array through a GDI memory DC and a top-down DIB section. Callers fill Px, directly or with
 * Over. Present then copies Px into the DIB and hands it to UpdateLayeredWindow at a position with
 * an overall alpha, while MoveTo only repositions the form. Gone hides and closes the form and
 * frees the GDI objects.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DiskSpace
{
    // One borderless window holding its own pixels, composited on screen by the layered-window
    // API: per-pixel alpha, and moving without redrawing.
    internal sealed class TinyLayer : Form
    {
        /// <summary>
        /// BIH matches the 40-byte bitmap info header given to CreateDIBSection, with its fields
        /// laid out in declaration order.
        /// </summary>
        private struct BIH
        {
            public int Size, Wd, Ht;
            public short Planes, Bits;
            public int Compression, SizeImage, XPels, YPels, ClrUsed, ClrImportant;
        }
        [StructLayout(LayoutKind.Sequential)] private struct NPoint { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct NSize { public int W, H; }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct NBlend { public byte Op, Flags, Alpha, Format; }
        [DllImport("user32.dll")]
        private static extern bool UpdateLayeredWindow(IntPtr h, IntPtr dst,
            ref NPoint pt, ref NSize sz, IntPtr src, ref NPoint sp, int key, ref NBlend b, int flags);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr o);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr dc, ref BIH bi, uint usage, out IntPtr bits, IntPtr section, uint offset);

        public readonly int W, H;
        public readonly int[] Px;   // straight alpha, top-down: 0xAARRGGBB
        private IntPtr mdc, dib, oldObj, bits;
        private int lastX = int.MinValue, lastY;

        public TinyLayer(int w, int h)
        {
            // Both sizes are at least 2 px, and the form is parked far off screen until the first
            // Present places it.
            W = Math.Max(2, w); H = Math.Max(2, h);
            Px = new int[W * H];
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            Bounds = new Rectangle(-32000, -32000, W, H);
            IntPtr sdc = GetDC(IntPtr.Zero);
            mdc = CreateCompatibleDC(sdc);
            ReleaseDC(IntPtr.Zero, sdc);
            // A negative height makes the DIB top-down, which matches Px's row order, so Present
            // can copy Px in one block.
            BIH bi = new BIH { Size = 40, Wd = W, Ht = -H, Planes = 1, Bits = 32 };
            dib = CreateDIBSection(mdc, ref bi, 0, out bits, IntPtr.Zero, 0);
            // On failure the DC is freed before throwing, so the failed layer keeps no GDI object.
            if (dib == IntPtr.Zero)
            {
                DeleteDC(mdc);
                mdc = IntPtr.Zero;
                throw new Exception("no DIB");
            }
            // The DC's previous object is kept so Gone can select it back before deleting the DIB.
            oldObj = SelectObject(mdc, dib);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle = cp.ExStyle | 0x80000 | 0x20 | 0x8000000 | 0x80;
                return cp;
            }
        }

        /// <summary>
        /// Showing the layer does not take focus from the main window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        public void Present(int x, int y, int alpha)
        {
            // Px is copied whole on every Present, so changes to Px show only on the next Present.
            // alpha is clamped to 0..255 and applied to the whole layer on top of each pixel's own
            // alpha.
            Marshal.Copy(Px, 0, bits, Px.Length);
            if (!Visible) Show();
            IntPtr sdc = GetDC(IntPtr.Zero);
            NPoint pos = new NPoint { X = x, Y = y };
            NSize size = new NSize { W = W, H = H };
            NPoint src = new NPoint { X = 0, Y = 0 };
            NBlend blend = new NBlend { Op = 0, Flags = 0, Alpha = (byte)Math.Max(0, Math.Min(255, alpha)), Format = 1 };
            UpdateLayeredWindow(Handle, sdc, ref pos, ref size, mdc, ref src, 0, ref blend, 2);
            ReleaseDC(IntPtr.Zero, sdc);
            // Recording the position lets a following MoveTo to the same place do nothing. lastX
            // starts at int.MinValue, so the first MoveTo always moves.
            lastX = x; lastY = y;
        }

        // the same layer, somewhere else, without redrawing it
        public void MoveTo(int x, int y)
        {
            if (x == lastX && y == lastY) return;
            lastX = x; lastY = y;
            SetWindowPos(Handle, IntPtr.Zero, x, y, 0, 0, 0x0010 | 0x0004 | 0x0001 | 0x0400);
        }

        public void Gone()
        {
            try { Hide(); }
            catch { }
            if (mdc != IntPtr.Zero)
            {
                // mdc is zeroed after release so a second call skips freeing the GDI objects.
                // Errors from Hide and Close are swallowed.
                SelectObject(mdc, oldObj);
                DeleteObject(dib);
                DeleteDC(mdc);
                mdc = IntPtr.Zero;
            }
            try { Close(); }
            catch { }
        }

        // alpha a of (r,g,b) laid over pixel (x,y), straight alpha
        public void Over(int x, int y, int r, int g, int b, int a)
        {
            // Points outside the buffer and zero or negative alpha are ignored, and alpha above
            // 255 is cut to 255.
            if (a <= 0 || x < 0 || y < 0 || x >= W || y >= H) return;
            if (a > 255) a = 255;
            int i = y * W + x, d = Px[i];
            int da = (d >> 24) & 255, dr = (d >> 16) & 255, dg = (d >> 8) & 255, db = d & 255;
            int na = 255 - a;
            // Each channel is a rounded mix: source times a plus existing times 255 − a, divided
            // by 255. The new alpha is a plus the existing alpha scaled by 255 − a. Example: a =
            // 128 of red 255 over opaque black gives alpha 128 + 127 = 255 and red 128.
            Px[i] = (Math.Min(255, a + (da * na + 127) / 255) << 24)
                  | (Math.Min(255, (r * a + dr * na + 127) / 255) << 16)
                  | (Math.Min(255, (g * a + dg * na + 127) / 255) << 8)
                  | Math.Min(255, (b * a + db * na + 127) / 255);
        }
    }
}
