/*
 * Handles the removal side of the form: listing installed programs and Store apps, uninstalling a
 * program, forced removal, registry-only checks, re-checking recorded leftovers, and deleting or
 * scheduling their removal, plus the form's activation and closing handlers. AppUninstall,
 * AppForce, RegScan and LeftScan each return at once while appBusy is set; otherwise they set
 * appCur, empty appLeft, reset Apps.StopNow and continue on a background thread that reports
 * progress through AppStep. AppForce, RegScan and LeftScan always go on to DoScan; AppUninstall
 * reaches it only once the program is no longer listed. DoScan fills appLeft and sends the
 * results, and AppDelete later picks items from appLeft by their ids. Slow size measurements run
 * on pool threads, and results are sent again once they are known.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace DiskSpace
{
    internal partial class MainForm : Form
    {
        private void AppsList()
        {
            // The listing, icon loading and folder measuring run on a pool thread, so the caller
            // returns at once.
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<AppInfo> l;
                // A failing listing is logged and treated as no programs, so the page still gets
                // an (empty) apps message.
                try { l = Apps.List(); }
                catch (Exception x) { App.Log("apps: " + x); l = new List<AppInfo>(); }
                foreach (AppInfo a in l) a.Icon = Apps.IconData(a.IconSpec, null);
                // Sizes measured in an earlier run are reused from appSizeKnown for entries that
                // report no size. The lock is needed because the measuring loop below writes to
                // the same dictionary.
                lock (appSizeKnown) foreach (AppInfo a in l) { long kb; if (a.Size == 0 && appSizeKnown.TryGetValue(a.Id, out kb)) a.Size = kb; }
                // appList is replaced and the list is sent before any folder is measured, so the
                // page shows programs straight away and sizes arrive later.
                UI(delegate
                {
                    appList = l;
                    Send(new { type = "apps", items = System.Linq.Enumerable.Select(l, AppJson).ToList() });
                });
                // measure the ones whose size is not known - by their folder
                foreach (AppInfo a in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(l, delegate (AppInfo x) { return x.Size == 0 && x.Location.Length > 3 && Directory.Exists(x.Location); })))
                {
                    // Only entries with no size and an existing folder are measured.
                    // Location.Length > 3 leaves out a bare drive root such as "C:\", whose length
                    // is 3.
                    long kb = Apps.FolderSize(a.Location, 80000);
                    // A result of zero or less is neither stored nor sent, so the entry stays
                    // unmeasured and is tried again on the next listing.
                    if (kb > 0)
                    {
                        a.Size = kb;
                        lock (appSizeKnown) appSizeKnown[a.Id] = kb;
                        // Each measured program is sent on its own as an appSize message, in the
                        // same order as the list.
                        UI(delegate { Send(new { type = "appSize", id = a.Id, size = a.Size }); });
                    }
                }
            });
        }

        private void AppUninstall(string id, bool restore, int level)
        {
            // Unknown ids, and any request made while another job is running, are ignored without
            // a message.
            AppInfo app = System.Linq.Enumerable.FirstOrDefault<AppInfo>(appList, delegate (AppInfo x) { return x.Id == id; });
            if (app == null || appBusy)
                return;
            appBusy = true;
            appCur = app;
            appLeft = new List<Leftover>();
            // StopNow is cleared here because every step below checks it to decide whether to give
            // up.
            Apps.StopNow = false;
            new Thread(delegate ()
            {
                try
                {
                    // 1) restore point
                    if (restore)
                    {
                        rpSkip = false;
                        AppStep("restore", "run", "Making a restore point - Windows asks your permission…");
                        string why = "skipped";
                        if (Apps.FakeRoot != null)
                        {
                            // On the test PC no real restore point is made. The loop waits in 250
                            // ms steps, up to DirtyMax times, and stops early when Skip sets
                            // rpSkip.
                            for (int i = 0; i < DirtyMax && !rpSkip; i++)
                                Thread.Sleep(250);
                            why = rpSkip ? "you pressed Skip" : "made";
                        }
                        else
                        {
                            string got = Path.Combine(Path.GetTempPath(), "DiskSpace-rp-" + Process.GetCurrentProcess().Id);
                            string arg = "--restore-point \"Before uninstalling " + app.Name.Replace("\"", "") + "\" \"" + got + "\"";
                            // The elevated helper is told where to write its result. The delegate
                            // lets the wait end early on Skip, when the form is closing, or on
                            // stop.
                            int r = Program.RunElevated(arg, delegate () { return rpSkip || closing || Apps.StopNow; });
                            why = r == -3 ? "you pressed Skip (Windows may still finish it by itself)" : r == -2 ? "you said no in Windows' window" : File.Exists(got + ".txt") ? File.ReadAllText(got + ".txt") : File.Exists(got + ".err") ? File.ReadAllText(got + ".err") : "it did not work";
                            // After Skip the result files are left in place, since the helper may
                            // still be running.
                            if (r != -3)
                                try { File.Delete(got + ".txt"); File.Delete(got + ".err"); } catch { }
                        }
                        AppStep("restore", why == "made" ? "ok" : "skip", why == "made" ? "Restore point made" : "Skipped - " + why);
                    }
                    else
                        AppStep("restore", "skip", "Skipped - you turned it off");

                    // 2) note what this app has on the PC now, before its uninstaller runs
                    AppStep("uninst", "run", "Noting what " + app.Name + " has, before its uninstaller runs…");
                    // The state before uninstalling is kept with the app's id. DoScan lists items
                    // as removed only when appPreId matches the app it scans, so a failed scan
                    // clears appPreId.
                    try { appPre = Apps.Scan(app, level, appList); appPreId = app.Id; }
                    catch (Exception e) { App.Log("before-scan: " + e); appPre = new List<Leftover>(); appPreId = null; }
                    if (Apps.StopNow)
                        return;

                    // 3) its own uninstaller
                    AppStep("uninst", "run", app.Name + "'s own uninstaller is opening - follow its steps");
                    // The ids of processes already running are captured before the uninstaller
                    // starts and passed to WaitUninstall.
                    HashSet<int> before = new HashSet<int>(System.Linq.Enumerable.Select(
                        Process.GetProcesses(), (Process p) => p.Id));
                    Process opened = null;
                    string msg = null;
                    try { opened = Apps.StartUninstall(app); }
                    catch (Win32Exception we) { msg = we.NativeErrorCode == 1223 ? "you said no in Windows' window" : we.Message; }
                    catch (Exception we) { msg = we.Message; }
                    if (opened != null)
                    {
                        AppStep("uninst", "run", app.Name + "'s own uninstaller is open - follow its steps, Disk Space Pilot waits");
                        Apps.WaitUninstall(opened, app, before, delegate () { return closing || Apps.StopNow; });
                    }

                    if (Apps.StopNow)
                        return;
                    // The uninstaller's exit code is not used; success is judged only by whether
                    // the program is still listed.
                    if (!Apps.StillListed(app))
                        AppStep("uninst", "ok", app.Name + " removed itself");
                    else
                    {
                        // In the still-listed case no leftover scan is done. The page gets
                        // appWait, and the finally block still clears appBusy.
                        AppStep("uninst", "warn", opened == null ? "Its uninstaller did not start (" + msg + ")" : "It is still installed - its uninstaller was cancelled or wants a restart");
                        UI(delegate { Send(new { type = "appWait" }); });
                        return;
                    }

                    // 4) look for leftovers
                    DoScan(level);
                }
                catch (Exception e)
                {
                    App.Log("uninstall: " + e);
                    AppStep("uninst", "fail", "Something went wrong: " + e.Message);
                }
                finally
                {
                    // Clearing appBusy in finally lets the next job start even after an early
                    // return or an exception.
                    appBusy = false;
                }
            })
            { IsBackground = true }.Start();
        }

        // Remove a program without running its uninstaller - also one that is not in
        // the list, given by its name or folder. Nothing is run - its leftovers are
        // only looked for.
        private void AppForce(string id, string name, string folder, int level)
        {
            if (appBusy) return;
            // An empty id, or one not found in appList, falls through to building an entry from
            // the given name and folder.
            AppInfo app = string.IsNullOrEmpty(id) ? null : System.Linq.Enumerable.FirstOrDefault<AppInfo>(appList, delegate (AppInfo x) { return x.Id == id; });
            if (app == null)
            {
                // Example: name "" and folder " C:\Tools\Foo\ " become folder "C:\Tools\Foo" and
                // name "Foo". Name "ab" with folder "C:\" gives folder "C:", and the request is
                // dropped.
                name = (name ?? "").Trim(); folder = (folder ?? "").Trim().TrimEnd('\\');
                if (name.Length < 3 && folder.Length < 4) return;
                if (name.Length < 3) name = Path.GetFileName(folder);
                string icon = "";
                // The icon is taken from the largest .exe in the folder whose name does not start
                // with an uninstaller, setup, update, helper or crash prefix. For example, app.exe
                // at 5 MB is picked over unins000.exe. Any error leaves the icon empty.
                try { if (folder.Length > 3 && Directory.Exists(folder)) icon = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(Directory.GetFiles(folder, "*.exe"), delegate (string f) { return !Regex.IsMatch(Path.GetFileNameWithoutExtension(f), "^(unins|uninst|uninstall|setup|update|helper|crash)", RegexOptions.IgnoreCase); }), delegate (string f) { return new FileInfo(f).Length; })) ?? ""; } catch { }
                // The id is "force:" plus the name. Location stays empty when the folder does not
                // exist, so the scan cannot work from a missing path.
                app = new AppInfo { Id = "force:" + name, Name = name, Version = "", Publisher = "", Date = "", Location = folder.Length > 3 && Directory.Exists(folder) ? folder : "", Uninstall = "", Url = "", IconSpec = icon, Icon = "", Bits = "", RegPath = "", Comment = "" };
            }
            appBusy = true;
            appCur = app;
            appLeft = new List<Leftover>();
            // appPreId is cleared so DoScan shows no removed items left over from an earlier
            // uninstall.
            appPreId = null;
            Apps.StopNow = false;
            new Thread(delegate ()
            {
                try
                {
                    AppStep("restore", "skip", "Not needed - nothing is run, only leftovers are looked for");
                    AppStep("uninst", "skip", "Forced uninstall - its own uninstaller is not used");
                    DoScan(level);
                }
                catch (Exception e)
                {
                    App.Log("force: " + e);
                    AppStep("scan", "fail", "Something went wrong: " + e.Message);
                }
                finally
                {
                    appBusy = false;
                }
            })
            { IsBackground = true }.Start();
        }

        // Registry-only leftovers: entries whose program or file is gone.
        private void RegScan()
        {
            if (appBusy) return;
            appBusy = true;
            // The fixed id "reg" is what DoScan tests to run the registry-only search and to skip
            // recording leftovers.
            appCur = new AppInfo { Id = "reg", Name = "Registry leftovers", Version = "", Publisher = "", Date = "", Location = "", Uninstall = "", Url = "", IconSpec = "", Icon = "", Bits = "", RegPath = "", Comment = "" };
            appLeft = new List<Leftover>();
            appPreId = null;
            Apps.StopNow = false;
            new Thread(delegate ()
            {
                try
                {
                    AppStep("restore", "skip", "Not needed - only entries for things that are gone");
                    AppStep("uninst", "skip", "Registry check - nothing is uninstalled");
                    // This check always runs at level 2, whatever level the page is set to.
                    DoScan(2);
                }
                catch (Exception e)
                {
                    App.Log("regscan: " + e);
                    AppStep("scan", "fail", "Something went wrong: " + e.Message);
                }
                finally
                {
                    appBusy = false;
                }
            })
            { IsBackground = true }.Start();
        }

        // Look again at what an already uninstalled program left, as recorded - at
        // least at the level the record was made at.
        private void LeftScan(string key, int level)
        {
            if (appBusy) return;
            LeftRec r = LeftRecs.Get(key);
            // An unknown record key is ignored.
            if (r == null) return;
            // The id is "left:" plus the record key; DoScan strips those five characters to find
            // the record again. Missing record fields become empty strings.
            AppInfo app = new AppInfo { Id = "left:" + r.Key, Name = r.Name, Publisher = r.Publisher ?? "",
                Location = r.Location ?? "", IconSpec = r.IconSpec ?? "", Icon = r.Icon ?? "",
                Version = r.Version ?? "", Date = "", Uninstall = "", Url = "", Bits = "", RegPath = "", Comment = "" };
            appBusy = true;
            appCur = app;
            appLeft = new List<Leftover>();
            appPreId = null;
            Apps.StopNow = false;
            new Thread(delegate ()
            {
                try
                {
                    AppStep("restore", "skip", "Not needed - nothing is run, only leftovers are looked for");
                    AppStep("uninst", "skip", "Already uninstalled - looking again at what it left");
                    // The level is never lower than the level stored in the record. For example, a
                    // request at 0 for a record made at 2 scans at 2.
                    DoScan(Math.Max(level, r.Level));
                }
                catch (Exception e) { App.Log("leftscan: " + e); AppStep("scan", "fail", "Something went wrong: " + e.Message); }
                finally { appBusy = false; }
            }) { IsBackground = true }.Start();
        }

        private static void Locate(string path)
        {
            try
            {
                // Trailing backslashes are trimmed, and anything shorter than three characters,
                // such as "C:", is ignored.
                path = (path ?? "").TrimEnd('\\');
                if (path.Length < 3) return;
                if (File.Exists(path) || Directory.Exists(path))
                    Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else
                {
                    // For a missing path, its parent folders are tried in turn and the nearest
                    // existing one is opened. For example, a missing C:\a\b\c.txt opens C:\a when
                    // only that exists. The walk stops at null once past the root.
                    string p = System.IO.Path.GetDirectoryName(path);
                    while (p != null && !Directory.Exists(p)) p = System.IO.Path.GetDirectoryName(p);
                    if (p != null) Process.Start("explorer.exe", "\"" + p + "\"");
                }
            }
            catch (Exception e) { App.Log("locate: " + e.Message); }
        }

        // Open regedit at a registry key. regedit opens where it was last left, so that
        // place (its LastKey value under HKCU) is written first, and /m lets it open
        // even when a copy is already running. A key that does not exist is cut back
        // one step at a time to the nearest one that does.
        private void RegJump(string path)
        {
            // The test PC has no real keys, so only a notice is sent.
            if (Apps.FakeRoot != null)
            {
                Send(new { type = "notice", text = "Test PC - there is no real registry key to open" });
                return;
            }
            try
            {
                path = (path ?? "").Trim().TrimEnd('\\');
                if (path.Length < 4)
                    return;
                // The path is shortened at its last backslash until Apps.Open finds the key. The
                // loop stops when no backslash is left, so a bare hive such as "HKCU" is kept. For
                // example, HKCU\Software\Gone\Sub becomes HKCU\Software when Gone is missing.
                while (path.IndexOf('\\') > 0)
                {
                    bool exists = false;
                    try { using (RegistryKey k = Apps.Open(path, false)) exists = k != null; } catch { }
                    if (exists) break;
                    path = path.Substring(0, path.LastIndexOf('\\'));
                }
                // Short hive names are expanded to the full names regedit shows. The lookahead
                // matches only a whole first part, so "HKU" does not match the start of "HKUX".
                string p = Regex.Replace(path, @"^HKCU(?=\\|$)", "HKEY_CURRENT_USER");
                p = Regex.Replace(p, @"^HKLM(?=\\|$)", "HKEY_LOCAL_MACHINE");
                p = Regex.Replace(p, @"^HKCR(?=\\|$)", "HKEY_CLASSES_ROOT");
                p = Regex.Replace(p, @"^HKU(?=\\|$)", "HKEY_USERS");
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit"))
                    k.SetValue("LastKey", "Computer\\" + p);
                Process.Start(new ProcessStartInfo("regedit.exe", "/m") { UseShellExecute = true });
            }
            catch (Win32Exception e) { if (e.NativeErrorCode != 1223) App.Log("regjump: " + e.Message); }
            catch (Exception e) { App.Log("regjump: " + e.Message); }
        }

        // Look for leftovers at the given level (0 Safe, 1 Moderate, 2 Advanced) and
        // send them to the page.
        private void DoScan(int level)
        {
            List<Leftover> l;
            // appCur is read once, so all later steps use the same entry.
            AppInfo app = appCur;
            if (app == null)
                return;
            AppStep("scan", "run", app.Id == "reg" ? "Looking for registry entries whose program or file is gone…" : "Looking for leftovers (" + (level == 0 ? "Safe" : level == 1 ? "Moderate" : "Advanced") + ")…");
            // The search is heavy - it runs with its priority lowered so the PC stays usable.
            ThreadPriority was = Thread.CurrentThread.Priority;
            // The old priority is restored in the finally block, because this thread may be reused
            // after the scan.
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            try
            {
                try
                {
                    // The registry check uses the shown list, or a fresh listing when none has
                    // been loaded.
                    if (app.Id == "reg")
                        l = Apps.RegScan(appList != null && appList.Count > 0 ? appList : Apps.List());
                    else
                        l = Apps.Scan(app, level, appList);
                }
                catch (Exception e) { App.Log("leftovers: " + e); l = new List<Leftover>(); }
            }
            finally { Thread.CurrentThread.Priority = was; }
            // On stop, appLeft is emptied and nothing is recorded or sent.
            if (Apps.StopNow)
            {
                appLeft = new List<Leftover>();
                return;
            }
            // For a recorded program, add what the record says it left that is still
            // there and this look did not find.
            if (app.Id.StartsWith("left:"))
            {
                LeftRec r = LeftRecs.Get(app.Id.Substring(5));
                if (r != null)
                    foreach (LeftItem it in r.Items)
                    {
                        // An item counts as already found when its kind, path and value all match,
                        // ignoring case. A null value matches an empty one.
                        if (l.Any(delegate (Leftover x) { return x.Kind == it.Kind && x.Path.Equals(it.Path, StringComparison.OrdinalIgnoreCase) && (x.Value ?? "").Equals((it.Value ?? ""), StringComparison.OrdinalIgnoreCase); })) continue;
                        Leftover lo = LeftRecs.AsLeftover(it, l.Count);
                        // Recorded items that no longer exist are skipped, so only things still on
                        // the PC are added.
                        if (!Apps.Exists(lo)) continue;
                        try
                        {
                            // Sizing errors are ignored, so the item is still added even when its
                            // size or date could not be read.
                            if (lo.Kind == "dir") { int files, dirs; lo.Size = Apps.FolderSize(lo.Path, out files, out dirs, 300000); lo.Files = files; lo.Dirs = dirs; lo.When = Directory.GetLastWriteTime(lo.Path).ToString("yyyy-MM-dd"); }
                            else if (lo.Kind == "file") { lo.Size = new FileInfo(lo.Path).Length; lo.When = File.GetLastWriteTime(lo.Path).ToString("yyyy-MM-dd"); }
                        }
                        catch { }
                        // HKCU paths never need admin and HKLM paths always do. Other paths, such
                        // as files, are decided by Apps.NeedsAdmin.
                        lo.Admin = !lo.Path.StartsWith("HKCU", StringComparison.OrdinalIgnoreCase)
                            && (lo.Path.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) || Apps.NeedsAdmin(lo.Path));
                        lo.Note = Apps.Explain(lo) + (it.Deleted ? " - put back after it was deleted on " + it.DeletedOn : "");
                        l.Add(lo);
                    }
            }
            // Remember what it left - not for Registry leftovers.
            if (app.Id != "reg")
                LeftRecs.Found(app, level, l);
            if (Apps.FakeRoot != null)
                foreach (Leftover x in l)
                    x.Admin = false;
            appLeft = l;
            long bytes = System.Linq.Enumerable.Sum(l, delegate (Leftover x) { return x.Size; });
            // Example: three leftovers totalling 5,242,880 bytes give "3 leftovers found · 5 MB".
            AppStep("scan", "ok", l.Count == 0 ? "Nothing left behind" : string.Concat(l.Count, l.Count == 1 ? " leftover" : " leftovers", " found · ", Fmt(bytes)));
            AppStep("review", l.Count == 0 ? "ok" : "run", l.Count == 0 ? "Nothing to delete - it's clean" : "Tick what goes, then Delete");
            // What the app had before its uninstaller ran and is gone now - shown as
            // removed, never offered for deleting.
            List<Leftover> removed = (appPreId == app.Id) ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(appPre,
                delegate (Leftover p)
                {
                    return !l.Any(delegate (Leftover x) { return x.Kind == p.Kind && x.Path.Equals(p.Path, StringComparison.OrdinalIgnoreCase) && (x.Value ?? "").Equals((p.Value ?? ""), StringComparison.OrdinalIgnoreCase); }) && !Apps.Exists(p);
                })) : new List<Leftover>();
            UI(delegate
            {
                Send(new
                {
                    type = "appLeft",
                    level = level,
                    name = app.Name,
                    items = System.Linq.Enumerable.Select(l, delegate (Leftover x) { return new { id = x.Id, kind = x.Kind, path = x.Path, value = x.Value, place = x.Place, why = x.Why, sure = x.Sure, size = x.Size, admin = x.Admin, when = x.When ?? "", note = x.Note ?? "", files = x.Files, dirs = x.Dirs }; }).ToList(),
                    removed = System.Linq.Enumerable.Select(removed, delegate (Leftover x) { return new { kind = x.Kind, path = x.Path, value = x.Value, place = x.Place, size = x.Size, files = x.Files, note = x.Note ?? "" }; }).ToList()
                });
            });
        }

        /// <summary>
        /// Sizes below 1 MB are shown in whole KB and below 1 GB in whole MB, both truncated;
        /// larger sizes get one decimal in GB. Example: 5,000,000 gives "4 MB", 1,610,612,736 gives
        /// "1.5 GB", and a negative value gives "0 KB".
        /// </summary>
        private static string Fmt(long b)
        {
            if (b >= 1024L * 1024 * 1024) return (b / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB";
            if (b >= 1024L * 1024) return (b / (1024 * 1024)) + " MB";
            return Math.Max(0, b / 1024) + " KB";
        }

        private void StoreList()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<StoreApps.Pkg> l;
                try { l = StoreApps.List(); }
                catch (Exception e) { App.Log("store: " + e.Message); l = new List<StoreApps.Pkg>(); }
                // sizes measured before are kept
                if (storeCache != null)
                    foreach (StoreApps.Pkg p in l)
                    { StoreApps.Pkg old = storeCache.FirstOrDefault(delegate (StoreApps.Pkg x) { return x.Full == p.Full; }); if (old != null) p.Size = old.Size; }
                // The cache is replaced before measuring. StoreRemove reads sizes from it, and the
                // measuring below updates the same objects.
                storeCache = l;
                // pack builds the message from l each time it is called, so the second send
                // includes sizes measured in between.
                Func<object> pack = delegate { return System.Linq.Enumerable.Select(l, delegate (StoreApps.Pkg d) { return new { full = d.Full, name = d.Display, publisher = d.Publisher ?? "", version = d.Version, icon = d.Icon, size = d.Size, family = d.Family }; }).ToList(); };
                UI(delegate { Send(new { type = "storeApps", list = pack() }); });
                // not measured yet: measure them one at a time, then send the list again
                bool asked = false;
                // Packages are measured one after another, and the list is sent only once at the
                // end rather than per package.
                foreach (StoreApps.Pkg p in System.Linq.Enumerable.Where(l, delegate (StoreApps.Pkg x) { return x.Size == 0; }))
                { p.Size = StoreApps.Size(p); asked = true; }
                if (asked)
                    UI(delegate { Send(new { type = "storeApps", list = pack() }); });
            });
        }

        private void StoreRemove(string full, string name)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                long size = 0;
                // The size is read from the cache before removal, because the cache is replaced by
                // the StoreList call afterwards.
                StoreApps.Pkg app = storeCache == null ? null : System.Linq.Enumerable.FirstOrDefault(storeCache, delegate (StoreApps.Pkg x) { return x.Full == full; });
                if (app != null)
                    size = app.Size;
                string err = null;
                try { err = StoreApps.Remove(full); }
                catch (Exception e) { err = e.Message; }
                if (err == null && size > 0)
                    try { Store.AddFreed(Path.GetPathRoot(Environment.SystemDirectory).Substring(0, 2), size, "Store app " + name); } catch { }
                UI(delegate
                {
                    // freed is 0 whenever there is an error. StoreList is then started again so
                    // the page gets a fresh list.
                    Send(new { type = "storeDone", full = full, name = name, error = err, freed = err == null ? size : 0L });
                    StoreList();
                });
            });
        }

        // Have what could not be deleted removed at the next restart - this needs admin.
        private void AppDelayDelete()
        {
            // The list is copied on the calling thread, so later changes to appStuck do not affect
            // this job.
            List<string> paths = new List<string>(appStuck);
            if (paths.Count == 0)
                return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = null;
                int done = 0;
                try
                {
                    string got = Path.Combine(Path.GetTempPath(), "DiskSpace-delay-" + Process.GetCurrentProcess().Id);
                    File.WriteAllLines(got + ".list", paths);
                    // Without admin rights the list file is handed to an elevated copy of the
                    // program, with -2 meaning the permission window was declined. Any other
                    // negative result is a failure; every other result counts all paths as
                    // scheduled.
                    int r = MftScanner.IsAdmin ? Program.DelayDelete(got + ".list") : Program.RunElevated("--delay-delete \"" + got + ".list\"");
                    if (r == -2)
                        err = "Nothing was changed - you said no in Windows' permission window.";
                    else if (r < 0)
                        err = "That did not work.";
                    else
                        done = paths.Count;
                    try { File.Delete(got + ".list"); }
                    catch { }
                }
                catch (Exception e) { err = e.Message; }
                // The error text is sent when there is one; otherwise the count, with "item"
                // pluralised for any number but 1.
                UI(delegate { Send(new { type = "notice", text = err ?? (done + " item" + (done == 1 ? "" : "s") + " will be removed when you RESTART your PC (Restart - not Shut down)") }); });
            });
        }

        private void AppDelete(System.Collections.IList ids)
        {
            // Nothing happens without a current job, because the ids refer to items in its
            // appLeft.
            if (ids == null || appCur == null)
                return;
            HashSet<int> want = new HashSet<int>();
            foreach (object d in ids)
            {
                int n;
                // Ids arrive as untyped objects and are matched through their text. Ones that are
                // not integers are dropped, and duplicates count once.
                if (int.TryParse(d.ToString(), out n))
                    want.Add(n);
            }
            List<Leftover> pick = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(appLeft, delegate (Leftover x) { return want.Contains(x.Id); }));
            // The name is read now, because appCur may change before the pool thread runs.
            string name = appCur.Name;
            AppStep("review", "run", "Deleting " + pick.Count + " items…");
            ThreadPool.QueueUserWorkItem(delegate { AppDeleteWork(want, pick, name); });
        }

        private void ClearData()
        {
            string dir = App.DataDir;
            try
            {
                // Files that cannot be deleted are skipped, so the remaining files are still
                // attempted.
                foreach (string f in Directory.GetFiles(dir))
                    try { File.Delete(f); }
                    catch { }
                // A hidden cmd waits about three seconds before removing the whole folder, leaving
                // time for the Close below to run.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + dir + "\"")
                { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true });
            }
            catch (Exception x) { App.Log("clear: " + x.Message); }
            Close();
        }

        private void PickLoop()
        {
            while (true)
            {
                // The loop blocks until pickEvent is signalled, then reads and deletes the pick
                // file.
                pickEvent.WaitOne();
                string exe = null;
                // A missing or locked pick file leaves exe null, so the signal is ignored.
                try { exe = File.ReadAllText(Hunter.PickFile); File.Delete(Hunter.PickFile); } catch { }
                if (exe != null)
                {
                    UI(delegate
                    {
                        // A minimized window is restored before activation, so the pick is
                        // visible.
                        if (WindowState == FormWindowState.Minimized)
                            WindowState = FormWindowState.Normal;
                        Activate();
                        Pick(exe);
                    });
                }
            }
        }

        private void ProgressTick(object sender, EventArgs e)
        {
            Progress();
        }

        private void WhenDeactivated(object sender, EventArgs e)
        {
            Send(new { type = "active", on = false });
            DeskAway();
        }

        private void WhenActivated(object sender, EventArgs e)
        {
            DeskBack();
            Send(new { type = "active", on = true });
            BinCheck();
            // DeepInfo runs on activation at most once every 20 seconds. It runs only when a scan
            // exists and no worker thread is running.
            if (scan != null && (worker == null || !worker.IsAlive) && (DateTime.Now - deepAt).TotalSeconds > 20)
            {
                deepAt = DateTime.Now;
                DeepInfo();
            }
        }

        private void BinTick(object sender, EventArgs e)
        {
            BinCheck();
        }

        private void WhenClosing(object sender, FormClosingEventArgs e)
        {
            // These flags are the ones checked by the running loops and waits, including the
            // closing check passed to RunElevated and WaitUninstall above.
            if (scan != null)
                scan.Cancel = true;
            twinsStop = true;
            closing = true;
            // Watchers are switched off before disposal, and errors are ignored so every watcher
            // and pane gets closed.
            foreach (FileSystemWatcher x in watchers)
                try { x.EnableRaisingEvents = false; x.Dispose(); } catch { }
            watchers.Clear();
            foreach (Pane x in panes)
                try { x.Close(); } catch { }
            panes.Clear();
        }
    }
}
