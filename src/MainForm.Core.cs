using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace DiskSpace
{
    // The window's own state: what it holds, how it is made, and the small pieces the other
    // parts call.
    internal partial class MainForm : Form
    {
        // Every page file is served under this address; anything else opens in the browser.
        const string Host = "https://app.diskspace.local/";
        const double Ratio = 16.0 / 9.0;
        // More changed folders than this are left to a whole-drive read; on a test PC it is also
        // how many quarter-seconds the restore point waits for Skip.
        const int DirtyMax = 60;

        readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        // A scan summary passes 2 MB, far over the serializer's default limit.
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // the drive on screen and its scan
        ScanData scan;
        DriveSnap drive;
        string[] health;
        Thread worker;
        volatile string fastMarker;
        readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 250 };
        readonly System.Windows.Forms.Timer binTimer = new System.Windows.Forms.Timer { Interval = 5000 };

        // the opening and the window's shape
        System.Windows.Forms.Timer safety, hjWait;
        bool hjAsked, introRun, introDone, cloaked, frameOff;
        Opening opening;
        Closing rift;
        byte[] hjShot;
        int sizeEdge, startW, startH;
        FormWindowState lastState = FormWindowState.Normal;
        Size keepSize;
        string updateVersion;
        readonly List<Pane> panes = new List<Pane>();

        // live changes on the drive
        DateTime quietLast, changeLast, lastLook, deepAt, lastSum;
        readonly HashSet<string> dirty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> dirtyQuiet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool dirtyAll, quietRunning, treeChanged, closing;
        System.Threading.Timer quietT, soon, sumLater;
        int soonSet;
        readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        volatile bool tempBusy;
        long tempLast, tempOldLast;
        bool binBusy, binAgain;
        long binLast = -1, freeLast;

        // the cleaning pages
        volatile bool privBusy, deepBusy, dupeBusy, dupeStop, twinsStop, rpSkip;
        readonly Dictionary<string, long[]> dupSeen = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, long[]> simSeen = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);

        // the apps pages
        readonly Dictionary<string, long> appSizeKnown = new Dictionary<string, long>();
        List<AppInfo> appList = new List<AppInfo>();
        volatile bool appBusy;
        AppInfo appCur;
        List<Leftover> appLeft = new List<Leftover>();
        List<Leftover> appPre = new List<Leftover>();
        string appPreId;
        List<StoreApps.Pkg> storeCache;
        List<string> appStuck = new List<string>();
        // signalled by the pointing tool when the user picked a program
        EventWaitHandle pickEvent;

        public MainForm()
        {
            Text = App.Name;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(960, 540);
            Size = keepSize = new Size(1280, 720);
            Controls.Add(web);

            tick.Tick += ProgressTick;
            binTimer.Tick += BinTick;
            binTimer.Start();
            // If the opening never finishes, the window is shown anyway.
            safety = new System.Windows.Forms.Timer { Interval = 4000 };
            safety.Tick += delegate { safety.Stop(); if (cloaked) { if (opening != null) opening.Finish(); else JumpEnd(); } };
            safety.Start();

            Resize += WindowResized;
            Activated += WhenActivated;
            Deactivate += WhenDeactivated;
            FormClosing += WhenClosing;
            Load += delegate { Boot(); };

            try { pickEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Hunter.EventName); }
            catch (Exception e) { App.Log("pick event: " + e.Message); }
            if (pickEvent != null) new Thread(PickLoop) { IsBackground = true }.Start();
        }

        // The window stays cloaked until the page is on screen, so no blank frame shows.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int on = 1;
            try { cloaked = DwmSetWindowAttribute(Handle, 13 /* DWMWA_CLOAK */, ref on, 4) == 0; } catch { }
        }

        // A reply with its values in order: { type, args: [...] }. One array passed alone stays
        // one value.
        void Send(string type, object first, params object[] more)
        {
            Send(new { type, args = new[] { first }.Concat(more).ToArray() });
        }

        // Cuts the window to the page's panels; only with PanelShape.
        void Shape(IList rects)
        {
            if (!PanelShape || rects == null) return;
            var r = new Region(Rectangle.Empty);
            foreach (var o in rects)
            {
                var d = o as Dictionary<string, object>;
                if (d != null) r.Union(new Rectangle(Convert.ToInt32(d["x"]), Convert.ToInt32(d["y"]), Convert.ToInt32(d["w"]), Convert.ToInt32(d["h"])));
            }
            Region = r;
        }

        // The closing effect, once the page said it can play its part.
        void RiftGo()
        {
            try { rift = new Closing(Bounds, FxScale(), FxBand, Hide, Close); rift.Run(); }
            catch (Exception e) { App.Log("rift: " + e.Message); LinesGone(); }
        }
        void LinesGone()
        {
            if (rift != null) rift.Stop();
            rift = null;
        }
        // The window as it is now, for the page to show instead of the effect.
        void Photo()
        {
            try
            {
                using (var bmp = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height)))
                using (var ms = new MemoryStream())
                {
                    DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                    bmp.Save(ms, ImageFormat.Png);
                    hjShot = ms.ToArray();
                }
                Send(new { type = "hj", shot = "hj-shot.png" });
            }
            catch (Exception e) { App.Log("photo: " + e.Message); }
        }

        // The panes are hidden while the window is away and shown when it is back.
        void DeskAway()
        {
            foreach (Pane p in panes) if (!p.Dead) p.Hide();
        }
        void DeskBack()
        {
            foreach (Pane p in panes) if (!p.Dead && WindowState != FormWindowState.Minimized) p.Show();
        }

        // The clean-up that waited for the key: the privacy kinds that clear was asked for.
        void Fix()
        {
            ClearPrivacy(Program.FixKeys, false);
        }

        // A junk file is remembered by its full path in lower case.
        static string typeFileKey(string path)
        {
            return (path ?? "").ToLowerInvariant();
        }

        // The Recycle Bin and free space of the drive on screen, and the listed big files that
        // went or changed size, read off the UI thread; Apply puts the figures right.
        void BinCheck()
        {
            if (scan == null || drive == null) return;
            if (binBusy) { binAgain = true; return; }
            binBusy = true;
            var scope = new BinCheckScope { form = this, scan = scan, letter = drive.Letter };
            ThreadPool.QueueUserWorkItem(delegate
            {
                var result = new BinCheckScope.Result { scope = scope, bin = -1, gone = new List<BigFile>(), resized = new Dictionary<BigFile, long>() };
                try
                {
                    result.bin = Win.RecycleBin(scope.letter + "\\")[0];
                    result.free = new DriveSnap(scope.letter + "\\").Free;
                    foreach (BigFile bf in scope.scan.Biggest.Concat(scope.scan.Installers).ToList())
                    {
                        var fi = new FileInfo(bf.Path);
                        if (!fi.Exists) result.gone.Add(bf);
                        else if (fi.Length != bf.Size) result.resized[bf] = fi.Length;
                    }
                }
                catch (Exception e) { App.Log("bin check: " + e.Message); result.bin = -1; }
                UI(result.Apply);
            });
        }

        private sealed partial class BinCheckScope
        {
            public MainForm form;
            public ScanData scan;
            public string letter;
            internal sealed partial class Result
            {
                public BinCheckScope scope;
                public long bin, free;
                public List<BigFile> gone;
                public Dictionary<BigFile, long> resized;
            }
        }

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        [DllImport("user32.dll")]
        static extern int SetWindowRgn(IntPtr hwnd, IntPtr rgn, bool redraw);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr obj);
        [DllImport("user32.dll")]
        static extern bool IsZoomed(IntPtr hwnd);
        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WCA data);
    }

    // A panel window of the page's; it is gone once closed.
    internal sealed class Pane : Form
    {
        public bool Dead { get { return IsDisposed; } }
    }
}
