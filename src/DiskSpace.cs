/*
 * Shows the welcome, update and removal windows as web pages in FxWindow, each with a temp folder
 * named by process id so that two running copies never share one. Each page sends "ready" to
 * receive an info object, and then sends commands that either act or close the window. Folder
 * cleanup goes through FxTemp's hidden, retrying batch script, except after a real removal, where
 * the script from Remover.Run deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace DiskSpace
{
    static class FxWelcome
    {
        public static int WelcomeAuto;
        public static void ShowIfNeeded(string test)
        {
            string seen = Store.Get("seenVer", "");
            if (test == null) return;
            // This is the previous version the page is told about: "update" acts as an upgrade
            // from 0.9.0, "first" gives an empty one as on a first run, and any other value uses
            // the stored seenVer.
            string prev = test == "update" ? "0.9.0" : test == "first" ? "" : seen;
            string ud = Path.Combine(Path.GetTempPath(), "DiskSpace-Welcome-" + Process.GetCurrentProcess().Id);
            try
            {
                FxWindow w = new FxWindow("setup.html", "Disk Space Pilot", 1000, 620, ud);
                w.Message += (Dictionary<string, object> m) =>
                {
                    string cmd = Convert.ToString(m["cmd"]);
                    if (cmd == "ready") { w.Send(new { type = "info", store = true, ver = App.Version, prev, news = News, auto = WelcomeAuto }); return; }
                    if (cmd == "open" || cmd == "close") w.Close();
                };
                // Blocks in a message loop until the window closes, so Dispose and the folder
                // cleanup below run only afterwards.
                Application.Run(w);
                w.Dispose();
            }
            catch (Exception ex) { App.Log("welcome: " + ex.Message); }
            if (test == null) Store.Set("seenVer", App.Version);
            FxTemp.Remove(ud);
        }
        public static readonly string[] News = new[] { "New: Duplicate finder, similar photos, empty folders", "Light mode (the leaf) for slower or busy PCs", "Your own profile picture or GIF, with a crop tool", "New opening, safer deleting, less memory" };
    }
    static class FxUpdate
    {
        static FxWindow open;
        public static void Show(Form owner, string version)
        {
            // Allows only one update window at a time: a second call brings the existing window
            // forward instead of opening another.
            if (open != null && !open.IsDisposed)
            {
                try { open.Activate(); } catch { }
                return;
            }
            string ud = Path.Combine(Path.GetTempPath(), "DiskSpace-Update-" + Process.GetCurrentProcess().Id);
            FxWindow w = new FxWindow("update.html", "Update Disk Space Pilot", 760, 440, ud);
            open = w;
            w.Message += (Dictionary<string, object> m) =>
            {
                string cmd = Convert.ToString(m["cmd"]);
                if (cmd == "ready") { w.Send(new { type = "info", version, mine = App.Version, store = false }); return; }
                if (cmd == "go")
                {
                    try { Process.Start(Updates.Link); } catch { }
                    w.Close();
                    return;
                }
                if (cmd == "later" || cmd == "close") w.Close();
            };
            w.FormClosed += delegate
            {
                open = null;
                // Disposal and folder removal wait 300 ms on a one-shot timer, so they run after
                // the close event has finished rather than inside it.
                var t = new Timer { Interval = 300 };
                t.Tick += delegate
                {
                    t.Stop();
                    try { w.Dispose(); } catch { }
                    FxTemp.Remove(ud);
                };
                t.Start();
            };
            // With an owner the window is modeless and this returns at once; otherwise the call
            // blocks until the window is closed.
            if (owner != null) { w.Show(owner); return; }
            Application.Run(w);
        }
    }
    static class FxTemp
    {
        /// <summary>
        /// Doubles each percent sign so that cmd takes paths literally; for example, C:\50%off
        /// becomes C:\50%%off inside the script.
        /// </summary>
        public static string Bat(string s) { return s.Replace("%", "%%"); }
        public static void Remove(string ud)
        {
            try
            {
                string cmd = ud + ".cmd";
                // The script retries every 2 s, up to 20 times, while the folder still exists;
                // then the (goto) line lets the running script delete its own file.
                File.WriteAllText(cmd, "@echo off\r\nchcp 65001 >nul\r\nset n=0\r\n:again\r\ntimeout /t 2 /nobreak >nul\r\nrmdir /s /q \"" + Bat(ud) + "\" 2>nul\r\nset /a n+=1\r\nif exist \"" + Bat(ud) + "\" if %n% lss 20 goto again\r\n(goto) 2>nul & del \"%~f0\"\r\n");
                // Using the temp folder as the current directory keeps cmd out of the folder it
                // deletes.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() });
            }
            catch { }
        }
    }
    static class FxRemove
    {
        public static int Run(bool demo, int auto)
        {
            string ud = Path.Combine(Path.GetTempPath(), "DiskSpace-Remove-" + Process.GetCurrentProcess().Id);
            FxWindow w = new FxWindow("uninstall.html", "Remove Disk Space Pilot", 1000, 620, ud);
            // The result stays 1 unless removal succeeds, which sets it to 0; -1 is returned only
            // when the window failed and nothing was removed.
            int result = 1;
            bool removed = false;
            w.Message += (Dictionary<string, object> m) =>
            {
                string cmd = Convert.ToString(m["cmd"]);
                if (cmd == "ready") { w.Send(new { type = "info", items = Remover.Items(), auto }); return; }
                if (cmd == "remove")
                {
                    try
                    {
                        // Passing ud as the extra folder makes the removal script delete this
                        // window's temp folder too; demo mode skips the real removal but still
                        // reports success.
                        if (!demo) Remover.Run(false, ud);
                        removed = true;
                        result = 0;
                        w.Send(new { type = "removed", ok = true });
                    }
                    catch (Exception ex)
                    {
                        App.Log("remove: " + ex.Message);
                        w.Send(new { type = "removed", ok = false, error = "Something went wrong: " + ex.Message });
                    }
                }
                else if (cmd == "keep" || cmd == "close") w.Close();
            };
            Application.Run(w);
            bool failed = w.Failed;
            w.Dispose();
            if (failed && !removed) return -1;
            if (demo || !removed) FxTemp.Remove(ud);
            return result;
        }
    }
}
