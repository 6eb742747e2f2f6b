using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DiskSpace
{
    // The app window: 16:9, native edge resize, and a WebView2 holding the page.
    internal partial class MainForm : Form
    {
        // ===== Opening effect =============================================================
        // While the effect plays, the DWM frame, border and corner rounding are switched off.
        private void FxFrame(bool off)
        {
            // The flag makes repeated calls with the same state cost nothing.
            if (off == frameOff) return; frameOff = off;
            Dwm(Handle, 33, off ? 1 : 2);    // DWMWA_WINDOW_CORNER_PREFERENCE: DONOTROUND / ROUND
            Dwm(Handle, 34, off ? -2 : -1);  // DWMWA_BORDER_COLOR: none / default
            Dwm(Handle, 2, off ? 1 : 0);     // DWMWA_NCRENDERING_POLICY: disabled / by window style
        }
        // One frame of the widening band: a centred region, half the window height times the
        // rise, full width.
        private void FxBand(double e)
        {
            if (!IsHandleCreated) return;
            if (e >= 0.999) // finish instantly: full window, frame back on
            {
                // A null region shows the whole window again.
                SetWindowRgn(Handle, IntPtr.Zero, true);
                FxFrame(false);
                return;
            }
            FxFrame(true);
            int wdt = Width, hgt = Height;
            // Height 720 at e = 0.5 gives half = 180, so rows 180 to 540 stay visible. Negative e
            // is clamped to an empty band.
            int half = (int)Math.Round(hgt / 2.0 * Math.Max(0.0, e));
            IntPtr rgn = CreateRectRgn(0, hgt / 2 - half, wdt, hgt / 2 + half);
            // On success the window owns the region and the system frees it; it is deleted here
            // only when the call fails.
            if (SetWindowRgn(Handle, rgn, true) == 0) DeleteObject(rgn);
        }

        // The real opening: the page is asked whether the graphics card can run the effect.
        // The effect starts when the reply arrives (JumpReady); a timer gives up without it.
        private void Jump()
        {
            OpenReport.Begin("Disk Space Pilot " + App.Version + ", window " + Width + "x" + Height
                + ", " + Environment.ProcessorCount + " cores");
            // 2-core machines and huge window-pixel counts skip the check and the effect.
            if (Environment.ProcessorCount <= 2 || (long)Width * Height > 9000000)
            {
                OpenReport.Step("skipped (weak PC or huge window)");
                JumpEnd();
                return;
            }
            // The safety timer is restarted with a longer 9000 ms so it does not fire during the
            // probe and the effect.
            if (safety != null) { safety.Stop(); safety.Interval = 9000; safety.Start(); }
            hjAsked = true;
            OpenReport.Step("asking the graphics card");
            Send(new { type = "hj", probe = true });
            hjWait = new System.Windows.Forms.Timer { Interval = 1800 };
            hjWait.Tick += delegate {
                hjWait.Stop();
                // hjAsked lets exactly one of the timer or the page reply end the wait; whichever
                // comes first clears it.
                if (!hjAsked) return;
                hjAsked = false;
                OpenReport.Step("no answer from the page - opened without the effect");
                Send(new { type = "hj", stop = true });
                JumpEnd();
            };
            hjWait.Start();
        }
        private void JumpReady(Dictionary<string, object> m)
        {
            if (!hjAsked) return;   // a late reply after the wait expired
            hjAsked = false;
            if (hjWait != null) hjWait.Stop();
            OpenReport.Step((S(m, "ok") == "1" ? "graphics card ready: " : "no graphics card for it: ")
                + S(m, "gpu") + " " + S(m, "px") + " (" + S(m, "ms") + " ms) " + S(m, "why"));
            // The effect needs a positive reply and a window that is still cloaked; otherwise the
            // page is told to stop.
            if (S(m, "ok") != "1" || !cloaked)
            {
                Send(new { type = "hj", stop = true });
                JumpEnd();
                return;
            }
            try
            {
                opening = new Opening(Bounds, FxScale(), FxBand, Uncloak, JumpEnd);
                Send(new { type = "hj", go = true });
                opening.Run();
            }
            catch (Exception ex)
            {
                App.Log("opening: " + ex);
                OpenReport.Step("error: " + ex.Message);
                Send(new { type = "hj", stop = true });
                // Once the Opening exists it is finished through it; before that the opening ends
                // directly.
                if (opening != null) opening.Finish(); else JumpEnd();
            }
        }
        private void JumpEnd()
        {
            introRun = false;
            opening = null;
            // Errors are swallowed so the window is still uncloaked.
            try { FxBand(1.0); } catch { }   // restore full window height + DWM frame/corners
            Uncloak();
        }
        // This monitor's DPI scale relative to 96.
        private float FxScale()
        {
            // 144 DPI gives 1.5. On failure the scale is 1.
            try { using (Graphics g = CreateGraphics()) return g.DpiX / 96f; } catch { return 1f; }
        }
        private void Uncloak()
        {
            // Runs once; later calls return because cloaked is already false.
            if (!cloaked || !IsHandleCreated) return;
            cloaked = false;
            int off = 0;
            // A cloak value of 0 shows the window.
            try { DwmSetWindowAttribute(Handle, 13 /* DWMWA_CLOAK */, ref off, 4); } catch { }
            PlacePanes();
        }

        internal static void Accent(IntPtr h, int state, int colour)
        {
            var ac = new ACCENT { State = state, Flags = state == 2 ? 2 : 0, Gradient = colour };
            int sz = Marshal.SizeOf(typeof(ACCENT));
            IntPtr p = Marshal.AllocHGlobal(sz);
            // The struct is copied to unmanaged memory for the call and freed in every case.
            try { Marshal.StructureToPtr(ac, p, false);
                  var d = new WCA { Attr = 19 /* WCA_ACCENT_POLICY */, Data = p, Size = sz };
                  SetWindowCompositionAttribute(h, ref d); }
            catch { } finally { Marshal.FreeHGlobal(p); }
        }

        internal static void Dwm(IntPtr h, int attr, int v)
        {
            try { DwmSetWindowAttribute(h, attr, ref v, 4); } catch { }
        }

        // The panes are drawn by the page; nothing separate to place.
        private void SetPanes(IList rects)
        {
        }
        private void PlacePanes()
        {
        }

        protected override void WndProc(ref Message m)
        {
            // No native frame; when maximized the client area is kept inside the work area.
            if (m.Msg == 0x83 /* WM_NCCALCSIZE */ && m.WParam != IntPtr.Zero)
            {
                if (IsZoomed(Handle))
                {
                    RECT r = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                    Rectangle wa = Screen.FromHandle(Handle).WorkingArea;
                    r.L = Math.Max(r.L, wa.Left);
                    r.T = Math.Max(r.T, wa.Top);
                    r.R = Math.Min(r.R, wa.Right);
                    r.B = Math.Min(r.B, wa.Bottom);
                    Marshal.StructureToPtr(r, m.LParam, false);
                }
                // Returning 0 with a nonzero wParam makes the whole window rectangle client area,
                // so no native frame is drawn.
                m.Result = IntPtr.Zero; return;
            }
            if (m.Msg == 0x86 /* WM_NCACTIVATE */)
            {
                // An lParam of -1 keeps the default handler from repainting the non-client area on
                // activation change.
                m.LParam = new IntPtr(-1); base.WndProc(ref m); return;
            }
            if (m.Msg == 0x231 /* WM_ENTERSIZEMOVE */)
            {
                // The size at drag start is kept for the corner ratio; Math.Max(1, ...) prevents
                // division by zero.
                sizeEdge = 0; startW = Math.Max(1, Width); startH = Math.Max(1, Height);
            }
            if (m.Msg == 0x232 /* WM_EXITSIZEMOVE */)
            {
                if (Flow && sizeEdge != 0) Send(new { type = "sizing", done = true });
                sizeEdge = 0;
            }
            // During a resize the page is told of the drag; a corner drag keeps the start ratio.
            if (m.Msg == 0x214 /* WM_SIZING */ && Flow)
            {
                RECT r = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                int side = m.WParam.ToInt32();
                bool corner = side == 4 || side == 5 || side == 7 || side == 8;
                // Only the first WM_SIZING of a drag records the edge and notifies the page.
                if (sizeEdge == 0) { sizeEdge = side; Send(new { type = "sizing", corner = corner, w = startW }); }
                if (corner)
                {
                    int w = Math.Max(MinimumSize.Width, r.R - r.L);
                    // A start of 1600x900 dragged to a width of 1200 gives a height of 675.
                    int h = (int)Math.Round((double)w * startH / startW);
                    // If the minimum height is hit, the width is derived from it instead so the
                    // ratio holds.
                    if (h < MinimumSize.Height) { h = MinimumSize.Height; w = (int)Math.Round((double)h * startW / startH); }
                    // The corner opposite the dragged one stays fixed.
                    if (side == 4 || side == 7) r.L = r.R - w; else r.R = r.L + w;
                    if (side == 4 || side == 5) r.T = r.B - h; else r.B = r.T + h;
                    Marshal.StructureToPtr(r, m.LParam, false);
                }
                // Returning TRUE tells Windows the rectangle was handled.
                m.Result = new IntPtr(1); return;
            }
            // Otherwise every edge drag forces the 16:9 ratio.
            if (m.Msg == 0x214 /* WM_SIZING */)
            {
                RECT r = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                int side = m.WParam.ToInt32();
                int w = r.R - r.L, h = r.B - r.T;
                // Left or right drags set the height from the width. With Ratio 16/9, a width of
                // 1280 gives 720.
                if (side == 1 || side == 2) r.B = r.T + (int)(w / Ratio);
                else if (side == 3 || side == 6) r.R = r.L + (int)(h * Ratio);
                else if (side == 4 || side == 7) r.L = r.R - (int)(h * Ratio);
                else r.R = r.L + (int)(h * Ratio);
                Marshal.StructureToPtr(r, m.LParam, false); m.Result = new IntPtr(1); return;
            }
            base.WndProc(ref m);
        }

        private void WindowCmd(string a)
        {
            // Maps page commands to hit-test codes: 2 for the caption, 10 to 17 for the edges and
            // corners.
            int c = a == "drag" ? 2 : a == "left" ? 10 : a == "right" ? 11 :
                a == "top" ? 12 : a == "topleft" ? 13 : a == "topright" ? 14 :
                a == "bottom" ? 15 : a == "bottomleft" ? 16 : a == "bottomright" ? 17 : 0;
            if (c == 0) { if (a == "min") WindowState = FormWindowState.Minimized; else if (a == "max") WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; else if (a == "close") Close(); return; }
            // A maximized window can still be dragged by its caption but not resized from an edge.
            if (c != 2 && WindowState == FormWindowState.Maximized) return;
            // Releasing capture and posting WM_NCLBUTTONDOWN hands the drag to the system's move
            // and size loop.
            ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(c), IntPtr.Zero);
        }

        // Content type by file extension for files served to the page.
        internal static string Mime(string f)
        {
            string x = Path.GetExtension(f).ToLowerInvariant();
            if (x == ".html") return "text/html; charset=utf-8";
            if (x == ".css") return "text/css";
            if (x == ".js") return "text/javascript";
            if (x == ".png") return "image/png";
            if (x == ".jpg") return "image/jpeg";
            if (x == ".svg") return "image/svg+xml";
            if (x == ".mp3") return "audio/mpeg";
            return "application/octet-stream";
        }

        // WebView callbacks can arrive while (or after) the form is closing - never let them throw.
        private void UI(Action a)
        {
            // The handle can vanish between the check and BeginInvoke, so
            // InvalidOperationException is ignored.
            try { if (IsHandleCreated && !IsDisposed && !Disposing) BeginInvoke(a); } catch (InvalidOperationException) { }
        }
        private void Send(object o)
        {
            // The WebView2 wrapper can throw while the form is closing; never let that escape.
            try { if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(o)); }
            catch { }
        }

        private static int Lvl(Dictionary<string, object> m)
        {
            int v;
            // A missing or non-numeric level counts as 1; others are clamped to 0 to 2, so "5"
            // becomes 2.
            if (!int.TryParse(S(m, "level"), out v)) return 1;
            return Math.Max(0, Math.Min(2, v));
        }
        private static string S(Dictionary<string, object> m, string k)
        {
            object v;
            // A missing key or a null value reads as "".
            return (m.TryGetValue(k, out v) && v != null) ? v.ToString() : "";
        }
    }
}
