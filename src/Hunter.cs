using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;

namespace DiskSpace
{
    // Pick a program by pointing at one of its windows. The pointing runs in its own
    // process (--hunter), so it can be started from a shortcut while the main window is
    // closed; the pick goes back through PickFile and the named event, or, with no main
    // window running, by starting one with --pick-exe.
    internal static class Hunter
    {
        // The main window waits on this (PickLoop); it lives in the user's session.
        public const string EventName = "DiskSpacePilot-Pick";
        // "exe|name" of the last pick, read and deleted by the main window.
        public static readonly string PickFile = Path.Combine(Path.GetTempPath(), "DiskSpacePilot-pick.txt");
        // Where --hunter-probe writes its report; the data folder when not given.
        public static string probeDir;

        // The pointing tool, as its own process.
        public static void Start()
        {
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--hunter") { UseShellExecute = false });
        }

        // The shortcut file for "desktop" or "start" (the Start menu's programs).
        static string LinkPath(string where)
        {
            string dir = where == "desktop" ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                       : where == "start" ? Environment.GetFolderPath(Environment.SpecialFolder.Programs) : null;
            if (string.IsNullOrEmpty(dir)) throw new ArgumentException("no such place: " + where);
            return Path.Combine(dir, App.Name + " - pick a program.lnk");
        }

        public static bool HasShortcut(string where)
        {
            try { return File.Exists(LinkPath(where)); }
            catch { return false; }
        }

        // A .lnk that starts the pointing tool. Shell links are written through the
        // WScript.Shell COM object; where it is missing this throws, and the caller tells the user.
        public static void Shortcut(string where)
        {
            string lnk = LinkPath(where);
            Type t = Type.GetTypeFromProgID("WScript.Shell", true);
            object sh = Activator.CreateInstance(t);
            try
            {
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { Application.ExecutablePath });
                st.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { "--hunter" });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { App.ExeDir });
                st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { Application.ExecutablePath + ",0" });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Point at a program to clean up after it" });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sh); }
        }

        // The keys the page ticks after a pick: none are chosen for it.
        public static string Select() { return null; }

        // A pick that no window took up is swept away; the count is what went.
        public static int Sweep()
        {
            if (!File.Exists(PickFile)) return 0;
            File.Delete(PickFile);
            return 1;
        }

        // The installed program an exe belongs to: the one whose icon is that exe, else the one
        // whose folder holds it most closely (a vendor folder loses to the product's own).
        public static AppInfo Owner(string exe, List<AppInfo> apps)
        {
            AppInfo best = null;
            int len = 0;
            foreach (var a in apps)
            {
                if (a == null) continue;
                // DisplayIcon reads like "C:\x\app.exe,0", sometimes quoted.
                string icon = (a.IconSpec ?? "").Split(',')[0].Trim().Trim('"');
                if (icon.Equals(exe, StringComparison.OrdinalIgnoreCase)) return a;
                // A drive root is nobody's folder.
                string loc = (a.Location ?? "").Trim().Trim('"').TrimEnd('\\');
                if (loc.Length > 3 && loc.Length > len && Apps.Under(exe, loc)) { best = a; len = loc.Length; }
            }
            return best;
        }

        // The installed program going by one of these names: the same name first, then the
        // nearest one holding the other (a version or an edition added to it).
        public static AppInfo ByName(List<AppInfo> apps, string[] names)
        {
            foreach (string n in names)
            {
                string k = LeftRecs.KeyOf(n);
                // Shorter keys are too generic to go by.
                if (k.Length < 3) continue;
                AppInfo near = null;
                int gap = int.MaxValue;
                foreach (var a in apps)
                {
                    if (a == null) continue;
                    string ak = LeftRecs.KeyOf(a.Name);
                    if (ak == k) return a;
                    if (ak.Length >= 3 && (ak.Contains(k) || k.Contains(ak)) && Math.Abs(ak.Length - k.Length) < gap) { near = a; gap = Math.Abs(ak.Length - k.Length); }
                }
                if (near != null) return near;
            }
            return null;
        }

        // The exe's own product name, else its description, else what was seen.
        static string NameOf(string exe, string seen)
        {
            try
            {
                var v = FileVersionInfo.GetVersionInfo(exe);
                if (!string.IsNullOrWhiteSpace(v.ProductName)) return v.ProductName.Trim();
                if (!string.IsNullOrWhiteSpace(v.FileDescription)) return v.FileDescription.Trim();
            }
            catch { }
            return seen ?? "";
        }

        // The program whose window is at this point on the screen, as "exe|name"; null for
        // this process's own window. Kept apart so a PC without UI Automation fails in its
        // caller's try.
        static string At(Point pt)
        {
            AutomationElement top = Top(AutomationElement.FromPoint(new System.Windows.Point(pt.X, pt.Y)));
            int pid = top.Current.ProcessId;
            if (pid == Process.GetCurrentProcess().Id) return null;
            string exe = "";
            // A process of another user or of higher rights hides its module; the window's
            // title is then all there is.
            try { using (var p = Process.GetProcessById(pid)) exe = p.MainModule.FileName; } catch { }
            return exe + "|" + (exe.Length > 0 ? NameOf(exe, top.Current.Name) : top.Current.Name);
        }

        // The top-level window an element sits in.
        static AutomationElement Top(AutomationElement e)
        {
            TreeWalker w = TreeWalker.ControlViewWalker;
            for (AutomationElement p = w.GetParent(e); p != null && p != AutomationElement.RootElement; p = w.GetParent(e)) e = p;
            return e;
        }

        // The pick to the main window: through PickFile and its event when it runs, else a new
        // one is started with the pick.
        static void Hand(string pick)
        {
            EventWaitHandle ev;
            if (EventWaitHandle.TryOpenExisting(EventName, out ev))
                using (ev) { File.WriteAllText(PickFile, pick); ev.Set(); }
            else
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--pick-exe \"" + pick.Replace("\"", "") + "\"") { UseShellExecute = false });
        }

        // The --hunter process: a small window whose cross is dragged onto a program's window.
        // The mouse stays captured by the cross while the button is down, so letting go over
        // any window is seen here.
        public static void Run()
        {
            Application.EnableVisualStyles();
            var f = new Form
            {
                Text = App.Name + " - pick a program", FormBorderStyle = FormBorderStyle.FixedToolWindow, TopMost = true,
                StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(380, 110), KeyPreview = true, MaximizeBox = false
            };
            var cross = new Label { Text = "+", Font = new Font(FontFamily.GenericSansSerif, 26, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(12, 20, 70, 70), BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Cross };
            var tell = new Label { Text = "Drag the cross onto the program's window and let go.\r\nEsc closes.", Bounds = new Rectangle(94, 20, 274, 70) };
            f.Controls.Add(cross); f.Controls.Add(tell);
            cross.MouseDown += delegate { cross.Capture = true; };
            cross.MouseUp += delegate
            {
                string pick;
                try { pick = At(Cursor.Position); }
                catch (Exception e) { App.Log("hunter: " + e.Message); tell.Text = "That window could not be read: " + e.Message; return; }
                // Let go over this window: nothing picked yet.
                if (pick == null) return;
                try { Hand(pick); f.Close(); }
                catch (Exception e) { App.Log("hunter: " + e.Message); tell.Text = "The pick could not be passed on: " + e.Message; }
            };
            f.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) f.Close(); };
            Application.Run(f);
        }

        // SCENARIO: what the pointing tool makes of a program: "exe" or "exe|name" in, the
        // pick it would hand over and the installed program it leads to out.
        public static void Test(string pick, string outFile)
        {
            string exe = pick, nm = null;
            int bar = pick.IndexOf('|');
            if (bar >= 0) { exe = pick.Substring(0, bar); nm = pick.Substring(bar + 1); }
            if (nm == null && exe.Length > 0) nm = NameOf(exe, Path.GetFileNameWithoutExtension(exe));
            string o = "pick: " + exe + "|" + nm + "\r\n";
            try
            {
                var all = Apps.List();
                AppInfo own = exe.Length > 0 ? Owner(exe, all) : null, named = ByName(all, new[] { nm });
                o += "installed: " + all.Count + "\r\n"
                   + "owner: " + (own != null ? own.Name + " | " + own.Id + " | " + own.Location : "none") + "\r\n"
                   + "by name: " + (named != null ? named.Name + " | " + named.Id : "none") + "\r\n";
            }
            catch (Exception e) { o += "error: " + e.Message + "\r\n"; }
            File.WriteAllText(outFile, o);
        }

        // SCENARIO: what lies at a point of the screen ("x,y"), from the element there up to
        // its window, and the pick the pointing tool would make of it; written to
        // probeDir\hunter-probe.txt.
        public static void Probe(string x)
        {
            string o = "point: " + x + "\r\n";
            try
            {
                string[] p = x.Split(',');
                var pt = new Point(int.Parse(p[0].Trim()), int.Parse(p[1].Trim()));
                o += Chain(pt);
                o += "pick: " + (At(pt) ?? "(this program's own window)") + "\r\n";
            }
            catch (Exception e) { o += "error: " + e.Message + "\r\n"; }
            string dir = probeDir ?? App.DataDir;
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "hunter-probe.txt"), o);
        }

        // One line for each element, from the one at the point up to the desktop.
        static string Chain(Point pt)
        {
            string o = "";
            TreeWalker w = TreeWalker.ControlViewWalker;
            for (AutomationElement e = AutomationElement.FromPoint(new System.Windows.Point(pt.X, pt.Y)); e != null && e != AutomationElement.RootElement; e = w.GetParent(e))
                o += e.Current.ControlType.ProgrammaticName + " \"" + e.Current.Name + "\" class=" + e.Current.ClassName + " pid=" + e.Current.ProcessId + "\r\n";
            return o;
        }
    }
}

namespace DiskSpace
{
    // The hunt for what programs no longer installed left behind: folders in the places a
    // leftover search looks that no installed program owns. Each is looked at as its own
    // program by Apps.Scan, at the level asked for, and what it finds is remembered for the
    // Left page.
    internal static class AppHunt
    {
        // An installed program's own folder, or one named after it or its maker: not a leftover.
        static bool Owned(string name, string dir, List<AppInfo> inst)
        {
            if (LeftRecs.Installed(name, dir, inst)) return true;
            string k = LeftRecs.KeyOf(name);
            foreach (var a in inst)
            {
                if (a == null) continue;
                string loc = (a.Location ?? "").TrimEnd('\\');
                if (loc.Length > 3 && loc.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                foreach (string ak in new[] { LeftRecs.KeyOf(a.Name), LeftRecs.KeyOf(a.Publisher) })
                    if (ak.Length >= 3 && (ak.Contains(k) || k.Contains(ak))) return true;
            }
            return false;
        }

        // filter: only folders whose name holds it ("" for all); level: 0 Safe, 1 Moderate, 2
        // Advanced, as for an installed program. Returns the Left page's items.
        public static List<object> Scan(string filter, int level)
        {
            List<AppInfo> inst = Apps.List();
            // One program for each name, wherever its folders are.
            var gone = new Dictionary<string, AppInfo>();
            foreach (string root in Apps.Roots().Select(r => r[0]))
            {
                if (Apps.StopNow) break;
                string[] dirs;
                try { dirs = Directory.GetDirectories(root); } catch { continue; }
                bool pf = Path.GetFileName(root).StartsWith("Program Files", StringComparison.OrdinalIgnoreCase);
                foreach (string d in dirs)
                {
                    string nm = Path.GetFileName(d), k = LeftRecs.KeyOf(nm);
                    if (filter.Length > 0 && nm.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // This program's own folders are not a program that left.
                    if (k.Length < 3 || Apps.Shared.Contains(nm) || k.StartsWith("diskspace") || Owned(nm, d, inst)) continue;
                    AppInfo a;
                    if (!gone.TryGetValue(k, out a))
                    {
                        a = new AppInfo { Id = "hunt:" + k, Name = nm, Publisher = "", Location = "", IconSpec = "", Icon = "", Version = "",
                            Date = "", Uninstall = "", Url = "", Bits = "", RegPath = "", Comment = "" };
                        gone.Add(k, a);
                    }
                    // Its folder under Program Files is where it was installed.
                    if (pf && a.Location == "") a.Location = d;
                }
            }
            foreach (var a in gone.Values)
            {
                if (Apps.StopNow) break;
                List<Leftover> l;
                try { l = Apps.Scan(a, level, inst); }
                catch (Exception e) { App.Log("hunt " + a.Name + ": " + e.Message); continue; }
                // A stopped search is cut short: what it found so far is not the whole picture.
                if (Apps.StopNow) break;
                if (l.Count > 0) LeftRecs.Found(a, level, l);
            }
            return LeftRecs.Present();
        }
    }
}
