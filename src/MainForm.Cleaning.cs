/*
 * Hosts the app's web UI in WebView2 and runs its longer jobs off the UI thread. Start creates the
 * WebView2 environment, serves page files from embedded resources, hands page messages to
 * OnMessage and schedules update checks. The snapshot compare, peeks, trial activation, privacy
 * clearing and junk and browser cleaning each do their work on a thread-pool or Task thread, then
 * report back through UI(...) calls that Send typed message objects to the page. privBusy guards
 * privacy passes, while deepBusy is shared by the junk and browser cleaners. Each busy flag is set
 * before work is queued and cleared on the worker before its final report.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using Microsoft.Web.WebView2.Core;

namespace DiskSpace
{
    internal partial class MainForm : Form
    {
        static readonly bool Flow = true;
        static readonly bool PanelShape = false;

        /// <summary>
        /// The page learns the maximized state on every resize. On returning to Normal from
        /// Maximized or Minimized, the last saved normal size is put back; while already Normal,
        /// each resize records the size so there is one to restore.
        /// </summary>
        void WindowResized(object sender, EventArgs e)
        {
            Send(new { type = "window", max = WindowState == FormWindowState.Maximized });
            if (WindowState == FormWindowState.Normal)
            {
                if (lastState != FormWindowState.Normal)
                {
                    // Copied to a local so the deferred lambda restores the size saved at this
                    // moment, even if keepSize changes before it runs.
                    var s = keepSize;
                    UI(() => { if (WindowState == FormWindowState.Normal && Size != s) Size = s; });
                }
                else keepSize = Size;
            }
            lastState = WindowState;
            if (WindowState == FormWindowState.Minimized) DeskAway();
        }

        /// <summary>
        /// Start is awaited here so its exceptions are caught and logged rather than escaping an
        /// async void method.
        /// </summary>
        async void Boot()
        {
            try { await Start(); }
            catch (Exception e) { App.Log("start: " + e); }
        }

        async System.Threading.Tasks.Task Start()
        {
            try
            {
                // The browser profile lives under App.DataDir\WebView2, and the arguments allow
                // media autoplay without a user gesture and raise the GPU memory WebView2 may
                // assume.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(App.DataDir, "WebView2"),
                    new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required --force-gpu-mem-available-mb=1536"));
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception e)
            {
                App.Log("webview2: " + e.Message);
                // Without WebView2 there is no UI, so the user may open the download page and the
                // form closes; the return keeps the code below from touching a CoreWebView2 that
                // was never created.
                if (MessageBox.Show(this, "Disk Space Pilot needs Microsoft Edge WebView2, which is part of Windows 11 and up-to-date Windows 10.\n\n" +
                    "Open Microsoft's download page for it?", "Disk Space Pilot", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Win.OpenUrl("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Close(); return;
            }
            var core = web.CoreWebView2;
            // Browser features the page does not use are turned off: dev tools, default context
            // menus, zoom, status bar, browser shortcut keys and autofill.
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Everything is served from our own assembly - nothing is fetched from the internet.
            core.AddWebResourceRequestedFilter(Host + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (s, e) =>
            {
                // Drops the Host prefix and any query string, so Host + "app.js?v=2" becomes
                // "app.js", which is then looked up as the manifest resource "ui/app.js"; a name
                // with no matching resource gets a 404.
                var p = e.Request.Uri.Substring(Host.Length).Split('?')[0];
                var asm = Assembly.GetExecutingAssembly();
                // hj-shot.png is NOT an embedded resource - it's the live window-snap in memory.
                System.IO.Stream st = p == "hj-shot.png" && hjShot != null ? new System.IO.MemoryStream(hjShot) : asm.GetManifestResourceStream("ui/" + p);
                e.Response = st == null
                    ? core.Environment.CreateWebResourceResponse(null, 404, "Not found", "")
                    : core.Environment.CreateWebResourceResponse(st, 200, "OK", "Content-Type: " + Mime(p) + "\r\nCache-Control: no-store");
            };
            // Links that would open a new window go to the system browser instead.
            core.NewWindowRequested += (s, e) => { e.Handled = true; Win.OpenUrl(e.Uri); };
            // Any navigation away from Host is cancelled and handed to the system browser, so the
            // view only ever shows the app's own pages.
            core.NavigationStarting += (s, e) => { if (!e.Uri.StartsWith(Host)) { e.Cancel = true; Win.OpenUrl(e.Uri); } };
            core.WebMessageReceived += (s, e) =>
            {
                // Each page message arrives as JSON and is parsed into a key/value dictionary; a
                // parse or handler error is logged so it does not leave the event handler.
                try { OnMessage(json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson)); }
                catch (Exception x) { App.Log("msg: " + x.Message); }
            };
            core.Navigate(Host + "index.html");

            // One quiet check shortly after launch, then once an hour while it's open.
            var t = new System.Windows.Forms.Timer();
            // The first tick comes 8 seconds after launch; that tick resets the interval to one
            // hour for every later check.
            t.Interval = 8000;
            t.Tick += (a, b) =>
            {
                t.Interval = 3600 * 1000;
                Updates.Check(v =>
                {
                    UI(() =>
                    {
                        if (v == null || v == "failed") return;      // "failed" = couldn't say; never a lie
                        // Remembers the version in updateVersion and tells the page so it can
                        // offer the update.
                        updateVersion = v; Send(new { type = "update", version = v, url = "https://updates.example/#diskspace" });
                    });
                });
            };
            t.Start();
        }

        void CompareSnapshot(string snap)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The comparison runs on a pool thread and its result is passed to Send unchanged.
                var c = Snapshots.Compare(snap);
                UI(() => Send(c));
            });
        }

        void RegPeek(IEnumerable<Leftover> leftovers, int id)
        {
            // An id not in the list does nothing and sends no reply.
            var lo = leftovers.FirstOrDefault(x => x.Id == id);
            if (lo == null) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // When Apps.FakeRoot is set, a placeholder is sent instead of reading the
                // registry.
                string info = Apps.FakeRoot != null ? "(test PC)" : Apps.RegInfo(lo.Path, lo.Value, lo.Kind);
                UI(() => Send(new { type = "regPeek", id = lo.Id, info }));
            });
        }

        void AppPeek(IEnumerable<Leftover> leftovers, int id)
        {
            var lo = leftovers.FirstOrDefault(x => x.Id == id);
            if (lo == null) return;
            System.Threading.Tasks.Task.Run(() =>
            {
                var kids = Apps.Peek(lo.Path);
                // The reply carries the id that was asked for and whatever Apps.Peek found under
                // the leftover's path.
                UI(() => Send(new { type = "appPeek", id, items = kids }));
            });
        }

        void ScanInBackground(int lv)
        {
            // There is no busy guard here, so a second request starts another DoScan alongside the
            // first.
            System.Threading.Tasks.Task.Run(() => DoScan(lv));
        }

        void ActivateTrial(string ak)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string err = Trial.Activate(ak);
                // Trial.Activate returns null on success or an error text, so ok is true exactly
                // when there was no error; the page also gets fresh trial details.
                UI(() => Send(new { type = "trialKey", ok = err == null, error = err, trial = Trial.Info() }));
            });
        }

        void SendDeep(List<Dictionary<string, object>> list, long total, long wu)
        {
            UI(() => Send(new { type = "deep", browsers = list, browserBytes = total, wu, admin = MftScanner.IsAdmin }));
        }

        void ClearPrivacy(string keys, bool quiet)
        {
            // one pass at a time: privBusy is cleared below once this one is done
            if (privBusy) return;
            privBusy = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                int n = 0;
                // Each pass gets its own backup folder named by local time, e.g. "2024-05-01
                // 14-30-00", so clearing only ever adds to a new folder.
                string backup = Path.Combine(App.DataDir, "privacy-backup", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
                try
                {
                    // keys is a comma list; null means nothing, empty entries are dropped and any
                    // key not in Privacy.Keys is ignored. n adds up the counts Privacy.Clear
                    // returns.
                    foreach (var k in (keys ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        if (Privacy.Keys.Contains(k)) n += Privacy.Clear(k, backup);
                    string root = Path.Combine(App.DataDir, "privacy-backup");
                    if (Directory.Exists(root))
                        foreach (var d in Directory.GetDirectories(root).OrderByDescending(x => x).Skip(3))
                        {
                            try { Directory.Delete(d, true); } catch { }
                        }
                }
                catch (Exception e) { App.Log("privacy: " + e); }
                // Reached even after an exception, because the catch is inside, so a failed pass
                // does not block later ones.
                privBusy = false;
                UI(() =>
                {
                    // quiet only suppresses the privDone message; PrivInfo still refreshes the
                    // page's privacy figures.
                    if (!quiet) Send(new { type = "privDone", count = n, keys });
                    PrivInfo();
                });
            });
        }

        void PickApp(string exe, string nm)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                AppInfo a = null;
                try
                {
                    var all = Apps.List();
                    // The app owning the exe is tried first, then a match by name; any exception
                    // leaves the result null.
                    var found = exe != null ? Hunter.Owner(exe, all) : null;
                    if (found == null) found = Hunter.ByName(all, new[] { nm });
                    a = found;
                }
                catch { }
                UI(() => Send(new
                {
                    type = "pick",
                    id = a != null ? a.Id : "",
                    name = a != null ? a.Name : !string.IsNullOrEmpty(nm) ? nm : exe != null ? Path.GetFileNameWithoutExtension(exe) : ""
                }));
            });
        }

        void CleanJunk(List<string> keys, bool explorer)
        {
            // deepBusy is shared with CleanBrowsers and DeepJob, so only one of them runs at a time.
            if (deepBusy) return;
            deepBusy = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Every cleaner result is a three-slot array: bytes freed, files deleted, files
                // skipped.
                long freed = 0, deleted = 0, skipped = 0;
                string err = null;
                try
                {
                    foreach (var key in keys)
                    {
                        UI(() => Send(new { type = "junkStep", key, state = "run" }));
                        var started = DateTime.UtcNow;
                        long[] r;
                        if (key == "types")
                        {
                            r = new long[3];
                            // Each entry is a path and its size as text; Win.Recycle returning
                            // null counts as success and the file is logged, otherwise it counts
                            // as skipped.
                            foreach (var f in JunkTypes(5000))
                            {
                                long size = long.Parse(f[1]);
                                if (Win.Recycle(f[0]) == null)
                                {
                                    r[0] += size;
                                    r[1]++;
                                    DeletedLog.Add(f[0], size, "Junk file types");
                                }
                                else r[2]++;
                            }
                        }
                        else r = key == "thumbs" && explorer ? JunkClean.CleanThumbsWithExplorer() : JunkClean.Clean(new[] { key }, false);

                        // The "types" step never needs admin; other keys need it when any of their
                        // parts is marked Admin.
                        bool needsAdmin = key != "types" && JunkClean.Parts(key).Any(x => x.Admin);
                        if (needsAdmin && MftScanner.IsAdmin)
                        {
                            var more = JunkClean.Clean(new[] { key }, true);
                            for (int i = 0; i < 3; i++) r[i] += more[i];
                        }
                        else if (needsAdmin)
                        {
                            // The elevated helper is given a path unique to this process, writes
                            // its tab-separated totals to io.txt or an error to io.err, and both
                            // files are removed afterwards.
                            string io = Path.Combine(App.DataDir, "junk-" + Process.GetCurrentProcess().Id);
                            Directory.CreateDirectory(App.DataDir);
                            int rc = Program.RunElevated("--clean-junk " + key + " \"" + io + "\"");
                            // A return code of -2 means the user declined the elevation prompt, so
                            // the admin part is skipped with a note.
                            if (rc == -2)
                                err = "Some of it needs Windows' permission - you said no, so that part stayed.";
                            else if (rc == 0 && File.Exists(io + ".txt"))
                            {
                                // The three tab-separated numbers are added to this step's freed,
                                // deleted and skipped counts.
                                var parts = File.ReadAllText(io + ".txt").Split('\t');
                                r[0] += long.Parse(parts[0]);
                                r[1] += long.Parse(parts[1]);
                                r[2] += long.Parse(parts[2]);
                            }
                            else err = "Some of it could not be cleaned" + (File.Exists(io + ".err") ? " (" + File.ReadAllText(io + ".err") + ")" : "") + ".";
                            try { File.Delete(io + ".txt"); } catch { }
                            try { File.Delete(io + ".err"); } catch { }
                        }
                        freed += r[0];
                        deleted += r[1];
                        skipped += r[2];
                        // Each step lasts at least 1200 ms so the page can show it; a step that
                        // took 300 ms sleeps a further 900.
                        int wait = 1200 - (int)(DateTime.UtcNow - started).TotalMilliseconds;
                        if (wait > 0) Thread.Sleep(wait);
                        // Copied so the lambda reports this step's numbers rather than variables
                        // later steps change.
                        long fr = r[0], sk = r[2];
                        UI(() => Send(new { type = "junkStep", key, state = "done", freed = fr, skipped = sk }));
                    }
                }
                catch (Exception x)
                {
                    // An exception stops the remaining keys; err holds only the latest message, so
                    // an earlier step's error can be replaced.
                    err = x.Message;
                    App.Log("junk: " + x);
                }
                // The system drive in "C:" form: a system folder of C:\Windows\system32 gives the
                // root "C:\", cut to two characters.
                string sysDrive = Path.GetPathRoot(Environment.SystemDirectory).Substring(0, 2);
                if (freed > 0)
                {
                    Store.AddFreed(sysDrive, freed, "Junk files");
                    DeletedLog.Add("", freed, "Junk files - " + deleted + " files deleted for good (not in the Recycle Bin)");
                }
                // Cleared before the final report so the page can start another job once it hears
                // junkDone.
                deepBusy = false;
                UI(() =>
                {
                    Send(new { type = "junkDone", freed, deleted, skipped, error = err });
                    JunkInfo();
                });
            });
        }

        void CleanBrowsers(HashSet<string> want, bool full, bool autofill, bool pw)
        {
            if (deepBusy) return;
            deepBusy = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                long freed = 0, deleted = 0, skipped = 0;
                var blocked = new List<string>();
                var done = new List<string>();
                try
                {
                    // Only browsers that were both found and asked for are cleaned.
                    foreach (var browser in BrowserClean.Found())
                    {
                        if (!want.Contains(browser.Key)) continue;
                        // A full clean does not touch a running browser; it is listed as blocked
                        // and reported with state "running".
                        if (full && BrowserClean.Running(browser))
                        {
                            blocked.Add(browser.Name);
                            UI(() => Send(new { type = "browserStep", key = browser.Key, state = "running" }));
                            continue;
                        }
                        UI(() => Send(new { type = "browserStep", key = browser.Key, state = "run" }));
                        var started = DateTime.UtcNow;
                        // Which items are cleaned depends on the full, autofill and pw choices;
                        // the result uses the same three-slot layout as the junk cleaner.
                        var r = BrowserClean.Clean(BrowserClean.Items(browser, full, autofill, pw), full);
                        freed += r[0];
                        deleted += r[1];
                        skipped += r[2];
                        done.Add(browser.Name);
                        // Each browser step is stretched to at least 1400 ms for the page's
                        // progress display.
                        int wait = 1400 - (int)(DateTime.UtcNow - started).TotalMilliseconds;
                        if (wait > 0) Thread.Sleep(wait);
                        long fr = r[0], sk = r[2];
                        UI(() => Send(new { type = "browserStep", key = browser.Key, state = "done", freed = fr, skipped = sk }));
                    }
                }
                catch (Exception x) { App.Log("browser clean: " + x); }
                string sysDrive = Path.GetPathRoot(Environment.SystemDirectory).Substring(0, 2);
                string what = full ? "Browser full clean" : "Browser caches";
                if (freed > 0)
                {
                    Store.AddFreed(sysDrive, freed, what);
                    // The log entry names each browser that was cleaned.
                    DeletedLog.Add("", freed, what + " (" + string.Join(", ", done) + ") - " + deleted + " files deleted for good (not in the Recycle Bin)");
                }
                deepBusy = false;
                UI(() =>
                {
                    Send(new { type = "browserDone", full, freed, deleted, skipped, blocked, done });
                    BrowserInfo();
                    // Both the browser and deep-scan figures are refreshed, since freed cache
                    // space changes each.
                    DeepInfo();
                });
            });
        }

        /// <summary>
        /// Static, so these caches are shared by every MainForm instance for the life of the
        /// process.
        /// </summary>
        static Dictionary<string, string> startIcons = new Dictionary<string, string>();
        static Dictionary<string, string> browserIcons = new Dictionary<string, string>();
        /// <summary>
        /// Matches names ending in .tmp, .chk, ._mp, .~mp, .$$$, .gid or .fts; no IgnoreCase option
        /// is set, so the match is case-sensitive.
        /// </summary>
        static readonly Regex junkRx = new Regex("\\.(tmp|chk|_mp|~mp|\\$\\$\\$|gid|fts)$");
    }
}
