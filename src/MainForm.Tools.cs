/*
 * Background handlers for the form's tool pages. Each handler takes a request, does its work on a
 * thread-pool thread and posts one reply object back through UI(() => Send(...)). TypeFiles and
 * JunkTypes read the shared scan snapshot, meaning its node tree and its name index, to pick
 * folders and files. The start-up, privacy, junk, browser and deep-clean handlers call helper
 * classes. When a step needs more rights, the handler re-runs this program elevated with a
 * command-line verb and a report path built from App.DataDir and the process id, then reads and
 * deletes the .txt and .err files there. JunkJob, BrowserJob and DeepJob share the deepBusy flag
 * and return at once while it is set, PrivClear has its own privBusy flag, and most finished jobs
 * re-send fresh state through the matching Info method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace DiskSpace
{
    internal partial class MainForm : Form
    {
        // files and folders worth a look for one category, and the usual
        // places to browse for it
        void TypeFiles(string catS)
        {
            // The scan field is copied before the worker starts, so the whole pass reads one
            // snapshot even if scan is replaced meanwhile. A non-number or a category outside
            // 0..Cats.N-1 returns with no reply sent.
            int c;
            ScanData sc = scan;
            if (!int.TryParse(catS, out c) || c < 0 || c >= Cats.N) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The three lists are still sent when empty or partly filled: an exception stops
                // the filling, but the reply at the end is always posted.
                var files = new List<Dictionary<string, object>>();
                var dirs = new List<Dictionary<string, object>>();
                var places = new List<Dictionary<string, object>>();
                try
                {
                    // A folder lookup that throws gives an empty string, and the filter below
                    // drops empty paths, so that place is simply left out.
                    Func<Environment.SpecialFolder, string> folderPath = f =>
                    {
                        try { return Environment.GetFolderPath(f); }
                        catch { return ""; }
                    };
                    string profile = folderPath(Environment.SpecialFolder.UserProfile);
                    string localApp = folderPath(Environment.SpecialFolder.LocalApplicationData);

                    // places worth browsing, named the way people think of them
                    var wanted = new List<string[]>();
                    // The category number picks the places: 0 to 3 each get one library folder, 4
                    // gets the program folders and 6 the Windows folder. Downloads and Desktop are
                    // added below for the numbers listed there.
                    if (c == 0) wanted.Add(new[] { "Videos", folderPath(Environment.SpecialFolder.MyVideos) });
                    else if (c == 1) wanted.Add(new[] { "Pictures", folderPath(Environment.SpecialFolder.MyPictures) });
                    else if (c == 2) wanted.Add(new[] { "Music", folderPath(Environment.SpecialFolder.MyMusic) });
                    else if (c == 3) wanted.Add(new[] { "Documents", folderPath(Environment.SpecialFolder.Personal) });
                    else if (c == 4)
                    {
                        wanted.Add(new[] { "Program Files", folderPath(Environment.SpecialFolder.ProgramFiles) });
                        wanted.Add(new[] { "Program Files (x86)", folderPath(Environment.SpecialFolder.ProgramFilesX86) });
                        wanted.Add(new[] { "Apps just for you", Path.Combine(localApp, "Programs") });
                        try
                        {
                            // Steam's folder is read from the current user's registry. Any forward
                            // slashes in the value become backslashes before steamapps\common is
                            // appended, and any registry error skips this place.
                            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam"))
                            {
                                string steamPath = k == null ? null : k.GetValue("SteamPath") as string;
                                if (!string.IsNullOrEmpty(steamPath))
                                    wanted.Add(new[] { "Steam games", Path.Combine(steamPath.Replace('/', '\\'), "steamapps", "common") });
                            }
                        }
                        catch { }
                    }
                    else if (c == 6) wanted.Add(new[] { "Windows", folderPath(Environment.SpecialFolder.Windows) });
                    // Example: c = 1 gets Pictures, then Downloads (because c <= 3), then Desktop
                    // (because c is 1), which is three places before filtering.
                    if (c <= 3 || c == 5 || c == 7) wanted.Add(new[] { "Downloads", Path.Combine(profile, "Downloads") });
                    if (c == 1 || c == 3 || c == 7) wanted.Add(new[] { "Desktop", folderPath(Environment.SpecialFolder.DesktopDirectory) });

                    // Only existing paths are kept. When two entries resolve to the same folder,
                    // compared case-insensitively, only the first entry's name is used.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var place in wanted)
                        if (!string.IsNullOrEmpty(place[1]) && Directory.Exists(place[1]) && seen.Add(place[1]))
                            places.Add(new Dictionary<string, object> { { "name", place[0] }, { "path", place[1] } });

                    if (sc != null && sc.Top != null)
                    {
                        // Windows' own top-level folders, named loosely (Windows, Windows.old...)
                        var win = sc.Top.Kids.Where(k => k.Name.StartsWith("windows", StringComparison.OrdinalIgnoreCase)).ToList();
                        // Walks up from d to its ancestor directly under the root and reports
                        // whether that top-level folder is one of the windows* ones. A walk that
                        // never passes such a node gives false.
                        Func<Node, bool> inWin = d =>
                        {
                            for (Node node = d; node != null; node = node.Parent)
                                if (node.Parent == sc.Top) return win.Contains(node);
                            return false;
                        };

                        // folders: folders big enough to matter whose files mostly
                        // fall in this category - others get reached by clicking in
                        long total = sc.Cat[c];
                        // Example: 10 GiB in this category gives a floor of about 205 MiB
                        // (total/50). With 1 GiB the fiftieth is about 20 MiB, so the 50 MiB
                        // minimum applies.
                        long floor = Math.Max(50L * 1024 * 1024, total / 50);
                        var top = new List<Node>();
                        var stk = new Stack<Node>();
                        stk.Push(sc.Top);
                        // Depth-first walk from the root. A folder below the floor is neither
                        // listed nor expanded, so its children are never visited.
                        while (stk.Count > 0)
                        {
                            Node n = stk.Pop();
                            if (n.Cat[c] < floor) continue;
                            // A folder qualifies when none of its children holds three quarters of
                            // its category bytes, so the bytes are spread out at this level.
                            // Example: 400 MB with one child at 300 MB gives 1200 >= 1200, so the
                            // folder is passed over and the walk reaches the child. The root is
                            // never listed.
                            if (n.Parent != null && !n.Kids.Any(k => k.Cat[c] * 4 >= n.Cat[c] * 3))
                                top.Add(n);
                            foreach (Node k in n.Kids) stk.Push(k);
                        }
                        var chosen = new List<Node>();
                        foreach (Node n in top.OrderByDescending(x => x.Cat[c]))
                        {
                            // Candidates are taken largest first, up to six. A candidate inside or
                            // above a folder already chosen is dropped, so no bytes are counted
                            // twice.
                            if (chosen.Count >= 6) break;
                            // not inside or above one already chosen
                            if (!chosen.Any(p => n.IsUnder(p) || p.IsUnder(n))) chosen.Add(n);
                        }
                        foreach (Node n in chosen)
                        {
                            // Folders removed since the scan are skipped. size is this category's
                            // bytes and files is the node's Files value.
                            string p = n.FullPath();
                            if (!Directory.Exists(p)) continue;
                            dirs.Add(new Dictionary<string, object> {
                                { "name", n.Name }, { "path", p },
                                { "size", n.Cat[c] }, { "files", n.Files } });
                        }

                        // files: biggest files of this category outside Windows'
                        // folders (inside them for the Windows category)
                        var hits = sc.Names.Top(
                            (nm, d) => c == 6 ? inWin(d) :
                                (!inWin(d) && Cats.Of(nm, false) == c), 160);
                        DateTime now = DateTime.Now;
                        foreach (var h in hits)
                        {
                            if (files.Count >= 100) break;
                            string folder = h.Dir.FullPath();
                            // The separator is added only when missing, so a drive root such as
                            // C:\ does not get a doubled backslash.
                            string p = (folder.EndsWith("\\") ? folder : folder + "\\") + h.Name;
                            FileInfo fi;
                            try
                            {
                                fi = new FileInfo(p);
                                if (!fi.Exists) continue;
                                // Looking the file up again through its directory listing gives
                                // the entry as the disk stores it, so the name and path shown use
                                // its stored spelling. Any access error skips the file.
                                var real = fi.Directory.GetFiles(fi.Name);
                                if (real.Length > 0) fi = real[0];
                            }
                            catch { continue; }
                            bool prot = Safety.Protected(fi.FullName);
                            // Protected files are still listed, flagged, with Safety.Why's reason.
                            // days is whole days since the last write, truncated, so 36 hours
                            // gives 1.
                            files.Add(new Dictionary<string, object> {
                                { "name", fi.Name }, { "path", fi.FullName },
                                { "folder", fi.DirectoryName }, { "size", fi.Length },
                                { "days", (int)((now - fi.LastWriteTime).TotalDays) }, { "cat", c },
                                { "protected", prot }, { "why", prot ? Safety.Why(fi.FullName) : "" } });
                        }
                    }
                }
                catch (Exception e) { App.Log("typeFiles: " + e.Message); }
                // Runs on the UI thread even when the work above threw. The category is echoed so
                // the page can match the reply to its request.
                UI(() => Send(new { type = "typeFiles", cat = c, files = files, folders = dirs, places = places }));
            });
        }

        // open with the PC's own program; for programs and scripts, show them
        // in their folder instead of running them
        void OpenPath(string path)
        {
            try
            {
                // Folders open in Explorer, with the path quoted so spaces survive.
                if (Directory.Exists(path))
                    Process.Start("explorer.exe", "\"" + path + "\"");
                else if (File.Exists(path))
                {
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    // Programs, scripts, installers, registry files, shortcuts and libraries are
                    // only shown in their folder. Any other file goes to its associated program
                    // through the shell.
                    if (new[] { ".exe", ".msi", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".com", ".scr", ".reg", ".lnk", ".sys", ".dll" }.Contains(ext))
                        Win.ShowInFolder(path);
                    else
                        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }
            catch (Exception e) { App.Log("open: " + e.Message); }
        }

        // files matching the junk pattern, at least a day old, outside Windows,
        // the program folders, the Recycle Bin and System Volume Information
        List<string[]> JunkTypes(int max)
        {
            // Returns pairs of path and size in bytes as text. With no scan yet the list is empty.
            var found = new List<string[]>();
            ScanData sc = scan;
            if (sc == null) return found;
            // TrimEnd plus one backslash gives exactly one trailing separator, so the prefix test
            // below does not also match a sibling such as C:\Windows2.
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
            string[] systemRoot = { win,
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\",
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\",
                "\\$recycle.bin\\", "\\system volume information\\" };
            // Files written within the last 24 hours are left alone.
            DateTime cut = DateTime.Now.AddDays(-1);
            // Up to 5000 name hits matching junkRx are examined, and the loop stops once max paths
            // are found.
            foreach (var h in sc.Names.Find(null, 5000, junkRx))
            {
                string folder = h.Dir.FullPath();
                string path = (folder.EndsWith("\\") ? folder : folder + "\\") + h.Name;
                string low = path.ToLowerInvariant();
                // Entries starting with a backslash are matched anywhere in the lowered path,
                // which excludes the Recycle Bin and System Volume Information on every drive. The
                // other entries match only as a prefix.
                if (systemRoot.Any(s => { string sl = s.ToLowerInvariant(); return sl.StartsWith("\\") ? low.Contains(sl) : low.StartsWith(sl); })) continue;
                try
                {
                    var fi = new FileInfo(path);
                    // The file must still exist, be older than the cut-off and not be protected.
                    // An I/O error skips the file silently.
                    if (!fi.Exists || fi.LastWriteTime > cut || Safety.Protected(path)) continue;
                    found.Add(new[] { path, fi.Length.ToString() });
                    if (found.Count >= max) break;
                }
                catch { }
            }
            return found;
        }

        // ---------------------------------------------------------------------
        //  START WITH WINDOWS
        //  what runs by itself when Windows starts (see StartupApps)
        // ---------------------------------------------------------------------
        void StartInfo()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                var list = new List<Dictionary<string, object>>();
                try
                {
                    foreach (var a in StartupApps.List())
                    {
                        string icon = null;
                        if (a.Exe != null)
                        {
                            // startIcons can be reached by overlapping refreshes, so the lookup
                            // and insert happen under its lock. A null icon is cached too, so a
                            // missing exe is not checked again on later refreshes.
                            lock (startIcons)
                            {
                                if (!startIcons.TryGetValue(a.Exe, out icon))
                                {
                                    icon = File.Exists(a.Exe) ? Apps.IconData(a.Exe, null) : null;
                                    startIcons[a.Exe] = icon;
                                }
                            }
                        }
                        // where is Startup folder for that group; otherwise it is All users for
                        // machine-wide entries and You for the current user's own.
                        list.Add(new Dictionary<string, object> {
                            { "id", a.Id }, { "name", a.Name }, { "publisher", a.Publisher ?? "" },
                            { "exe", a.Exe ?? "" }, { "cmd", a.Command ?? "" },
                            { "on", a.On }, { "machine", a.Machine }, { "locked", a.Locked },
                            { "check", a.Check }, { "impact", a.Impact }, { "icon", icon },
                            { "where", a.Group == "StartupFolder" ? "Startup folder"
                                       : a.Machine ? "All users" : "You" } });
                    }
                }
                catch (Exception e) { App.Log("startup: " + e.Message); }
                // Sent even if listing failed part way, with whatever was collected plus
                // StartupApps.Dry.
                UI(() => Send(new { type = "startup", list = list, dry = StartupApps.Dry }));
            });
        }

        // turn one on or off - anything Windows needs for itself is refused
        void StartSet(string id, bool on)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = null;
                try
                {
                    // The id is a prefix (M for machine-wide), the group, then the name. The name
                    // is joined back, so names containing '|' survive. Example: M|Run|A|B is a
                    // machine entry in group Run named A|B.
                    string[] parts = (id ?? "").Split('|');
                    bool machine = parts[0] == "M";
                    string group = parts[1];
                    string name = string.Join("|", parts.Skip(2).ToArray());
                    // The list is read again here, so a locked entry is refused by the current
                    // state rather than by what the page sent.
                    if (StartupApps.List().Any(x => x.Id == id && x.Locked))
                        err = "Windows needs this one - it stays on.";
                    else if (machine && !MftScanner.IsAdmin && !StartupApps.Dry)
                    {
                        // Machine-wide changes without admin rights go through an elevated copy of
                        // this program. The request M|group|name|1-or-0 is packed as Base64 so it
                        // passes as one argument with no spaces or quotes, and rep is the report
                        // path next to which the helper may leave a .err file.
                        string rep = Path.Combine(App.DataDir, "start-" + Process.GetCurrentProcess().Id);
                        Directory.CreateDirectory(App.DataDir);
                        var tok = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                            "M|" + group + "|" + name + "|" + (on ? "1" : "0")));
                        int code = Program.RunElevated("--startup-set " + tok + " \"" + rep + "\"");
                        // -2 is reported as the permission prompt being declined. Any other
                        // non-zero code shows the helper's .err text when one exists.
                        if (code == -2) err = "Nothing was changed - you said no in Windows' permission window.";
                        else if (code != 0) err = "That did not work" + (File.Exists(rep + ".err") ? ": " + File.ReadAllText(rep + ".err") : ".");
                        // Both report files are removed whatever the outcome.
                        try { File.Delete(rep + ".txt"); } catch { }
                        try { File.Delete(rep + ".err"); } catch { }
                    }
                    else StartupApps.Set(machine, group, name, on);
                }
                catch (Exception e) { err = e.Message; App.Log("startup set: " + e); }
                // The result goes out first, and then StartInfo re-reads the whole list, so the
                // page shows the state after the change.
                UI(() => { Send(new { type = "startSet", id = id, on = on, error = err }); StartInfo(); });
            });
        }

        // ---------------------------------------------------------------------
        //  PRIVATE
        //  switches Windows uses to watch people (see Privacy)
        // ---------------------------------------------------------------------
        void PrivInfo()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                var list = new List<Dictionary<string, object>>();
                foreach (string k in Privacy.Keys)
                {
                    int count = -1; bool stopped = false;
                    // A key whose query throws is still listed, with count -1 and stopped false.
                    try { count = Privacy.Count(k); stopped = Privacy.Stopped(k); } catch { }
                    list.Add(new Dictionary<string, object> {
                        { "key", k }, { "count", count }, { "stopped", stopped } });
                }
                // auto is true only when the stored privAuto value is "1".
                UI(() => Send(new {
                    type = "privacy", list = list,
                    auto = Store.Get("privAuto", "0") == "1", dry = Privacy.Dry }));
            });
        }

        void PrivStop(string[] keys, bool on, string clearAfter)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = null;
                var asAdmin = new List<string>();
                // Keys not in Privacy.Keys are ignored. Access refusals are collected for an
                // elevated retry, and for any other error only the last message is kept.
                foreach (string k in keys)
                    if (Privacy.Keys.Contains(k))
                        try { Privacy.Stop(k, on); }
                        catch (UnauthorizedAccessException) { asAdmin.Add(k); }
                        catch (System.Security.SecurityException) { asAdmin.Add(k); }
                        catch (Exception e) { err = e.Message; }
                // the ones access was refused for are retried with the PC's
                // own permission
                foreach (string k in asAdmin)
                {
                    // Each refused key gets its own elevated run with the key, 1 or 0, the SID of
                    // the account running this process and the report path. A declined prompt (-2)
                    // ends the retries for the remaining keys.
                    string rep = Path.Combine(App.DataDir, "priv-" + Process.GetCurrentProcess().Id);
                    Directory.CreateDirectory(App.DataDir);
                    int code = Program.RunElevated("--privacy-stop " + k + " " + (on ? "1" : "0") + " "
                        + WindowsIdentity.GetCurrent().User.Value + " \"" + rep + "\"");
                    if (code == -2) { err = "Some switches were not changed - you said no in Windows' permission window."; break; }
                    if (code != 0)
                        err = "That did not work" + (File.Exists(rep + ".err") ? ": " + File.ReadAllText(rep + ".err") : ".");
                    try { File.Delete(rep + ".txt"); } catch { }
                    try { File.Delete(rep + ".err"); } catch { }
                }
                // When clearAfter is given, ClearPrivacy(clearAfter, false) is called instead of
                // the plain PrivInfo refresh. An error notice goes out first in either case.
                UI(() => {
                    if (err != null) Send(new { type = "notice", text = err });
                    if (clearAfter != null) ClearPrivacy(clearAfter, false);
                    else PrivInfo();
                });
            });
        }

        // clear the chosen traces - skipped while another pass is still running
        void PrivClear(string keys, bool quiet)
        {
            // privBusy is set before the worker is queued, so a second call arriving meanwhile
            // returns at once. It is cleared before the reply is posted.
            if (privBusy) return;
            privBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = null;
                // ShowFrequent and ShowRecent are skipped here even when asked for.
                var keepWatch = new[] { "ShowFrequent", "ShowRecent" };
                foreach (string k in (keys ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!Privacy.Keys.Contains(k) || keepWatch.Contains(k)) continue;
                    // The backup folder name is taken from the clock for each key, so keys cleared
                    // across a second boundary land in different timestamped folders. A failing
                    // key does not stop the rest, and only the last message is shown.
                    try { Privacy.Clear(k, Path.Combine(App.DataDir, "privacy-backup", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"))); }
                    catch (Exception e) { err = e.Message; }
                }
                privBusy = false;
                UI(() => {
                    if (err != null) Send(new { type = "notice", text = err });
                    // quiet skips the refresh, but errors are still shown.
                    if (!quiet) PrivInfo();
                });
            });
        }

        void HunterInfo()
        {
            // Sent directly on the calling thread, reporting whether the desktop and start
            // shortcuts exist.
            Send(new {
                type = "hunter",
                desktop = Hunter.HasShortcut("desktop"), start = Hunter.HasShortcut("start") });
        }

        // a chosen program, as "exe|name" or just the exe
        void Pick(string pick)
        {
            // Splits at the first '|'. "C:\a.exe|Name" gives both parts, "|Name" leaves exe null,
            // and a string with no bar is all exe with name null.
            string name = null, exe = pick;
            int bar = pick.IndexOf('|');
            if (bar >= 0) { exe = pick.Substring(0, bar); name = pick.Substring(bar + 1); }
            if (exe == "") exe = null;
            // Hunter.Select runs on a worker, and PickApp below is called on this thread without
            // waiting for it.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string sel = null;
                try { sel = Hunter.Select(); }
                catch (Exception e) { App.Log("hunter select: " + e.Message); }
                UI(() => Send(new { type = "hunterSelect", keys = sel ?? "", exe }));
            });
            // the installed program it belongs to
            PickApp(exe, name);
        }

        // how much each kind of junk holds, plus the junk-type files found
        // by the scan
        void JunkInfo()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                var list = new List<Dictionary<string, object>>();
                // measure holds bytes, then files, then two flags where 1 means the size is
                // unknown (index 2) or admin rights are needed (index 3).
                foreach (string k in JunkClean.Keys)
                {
                    long[] measure = JunkClean.Measure(k);
                    list.Add(new Dictionary<string, object> {
                        { "key", k }, { "bytes", measure[0] }, { "files", measure[1] },
                        { "unknown", measure[2] == 1 }, { "admin", measure[3] == 1 } });
                }
                try
                {
                    // The scan-based junk files form an extra types row. Its bytes are the sum of
                    // the sizes JunkTypes returns as text, and it is marked unknown while no scan
                    // exists.
                    var files = JunkTypes(5000);
                    list.Add(new Dictionary<string, object> { { "key", "types" },
                        { "bytes", files.Sum(x => long.Parse(x[1])) },
                        { "files", files.Count }, { "unknown", scan == null },
                        { "admin", false } });
                }
                catch (Exception e) { App.Log("junk types: " + e.Message); }
                UI(() => Send(new { type = "junk", list = list, isAdmin = MftScanner.IsAdmin }));
            });
        }

        // clears the chosen kinds of junk in the background
        void JunkJob(string keys, bool explorer)
        {
            // Returns with no reply while another deepBusy job runs. Only JunkClean keys and types
            // pass the filter, so unknown keys are dropped silently.
            if (deepBusy) return;
            deepBusy = true;
            var ks = (keys ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(k => JunkClean.Keys.Contains(k) || k == "types").ToList();
            ThreadPool.QueueUserWorkItem(delegate
            {
                long freed = 0, deleted = 0, skipped = 0;
                string err = null;
                var did = new List<string>();
                try
                {
                    foreach (string k in ks)
                    {
                        if (k == "types")
                        {
                            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                            long fileFreed = 0, typesDeleted = 0;
                            foreach (var f in JunkTypes(5000))
                            {
                                // The types entry is cleaned in-process, file by file. A file
                                // skipped before according to Store, or already gone, counts as
                                // skipped.
                                if (Store.WasSkipped(typeFileKey(f[0])) || !File.Exists(f[0])) { skipped++; continue; }
                                string key = typeFileKey(f[0]);
                                // PastWindows, given the file's key and the desktop path, decides
                                // whether CleanFile gets FULL or LIGHT.
                                string result = JunkClean.CleanFile(f[0],
                                    DiskSpace.JunkClean.PastWindows(key, desktop) ? "FULL" : "LIGHT", explorer);
                                string why;
                                // Each file that freed bytes adds exactly one to deleted, because
                                // Math.Min caps the freed count at 1. A failed file goes to
                                // DeletedLog with the reason.
                                if (JunkClean.ParseFile(result, out fileFreed, out why)) { freed += fileFreed; typesDeleted += deleted += Math.Min(fileFreed, 1); }
                                else { skipped++; DeletedLog.Add(f[0], 0, "Not deleted - " + why); }
                            }
                            did.Add(k);
                            continue;
                        }
                        // Every other key runs through the elevated helper with its own report. A
                        // declined prompt (-2) abandons the remaining keys.
                        string job = Path.Combine(App.DataDir, "job-" + Process.GetCurrentProcess().Id);
                        Directory.CreateDirectory(App.DataDir);
                        int code = Program.RunElevated("--clean-junk " + k + " " + (explorer ? "1" : "0") + " \"" + job + "\"");
                        if (code == -2) { err = "Nothing was changed - you said no in Windows' permission window."; break; }
                        string report = File.Exists(job + ".txt") ? File.ReadAllText(job + ".txt") : null;
                        try { File.Delete(job + ".txt"); } catch { }
                        try { File.Delete(job + ".err"); } catch { }
                        long keyFreed, keyDeleted;
                        // A key counts as cleared only with exit code 0 and a report that Parse
                        // accepts. Each failure appends the key's label to err, joined by "; ".
                        if (code == 0 && report != null && JunkClean.Parse(report, out keyFreed, out keyDeleted)) { freed += keyFreed; deleted += keyDeleted; did.Add(k); }
                        else err = (err == null ? "" : err + "; ") + JunkClean.Label(k) + " could not be cleared.";
                    }
                    // When bytes were freed, App.WaitForScans gets up to 15000 ms before the
                    // totals are read.
                    if (freed > 0) App.WaitForScans(15000);
                }
                catch (Exception e) { err = e.Message; App.Log("junk job: " + e); }
                // Freed bytes are credited to the system drive's root, for example C:\.
                if (freed > 0) Store.AddFreed(
                    Path.GetPathRoot(Environment.SystemDirectory), freed, "Leftover files");
                // deepBusy is cleared before the reply, so a new job can start once junkDone
                // arrives. JunkInfo then re-measures every row.
                deepBusy = false;
                UI(() => { Send(new { type = "junkDone",
                    freed = Store.GetI("freed_total"),
                    j = Store.Get("job_last", ""), error = err,
                    cleared = did.ToArray() });
                    JunkInfo(); });
            });
        }

        // runs the chosen browser and Explorer clean-ups in one background pass
        void BrowserJob(string keys, bool full, bool autofill, bool pw)
        {
            if (deepBusy) return;
            deepBusy = true;
            // Empty entries are kept by this split, and the set ignores case, so Bin and bin both
            // match.
            var want = new HashSet<string>((keys ?? "").Split(','), StringComparer.OrdinalIgnoreCase);
            ThreadPool.QueueUserWorkItem(delegate {
                long freed = 0, deleted = 0, skipped = 0;
                var done = new List<string>();
                string err = null;
                try
                {
                    if (want.Contains("detective"))
                    {
                        // Hunter.Sweep's count goes out as a need message for the detective phase,
                        // right after a recount.
                        int n = Hunter.Sweep();
                        UI(() => Send(new { type = "recounted", cat = BrowserClean.Recounted() }));
                        UI(() => Send(new { type = "need", phase = "detective", count = n }));
                    }
                    if (want.Contains("explorer"))
                    {
                        string job = Path.Combine(App.DataDir, "hidden-" + Process.GetCurrentProcess().Id);
                        Directory.CreateDirectory(App.DataDir);
                        int code = Program.RunElevated("--clean-hidden \"" + job + "\"");
                        string report = File.Exists(job + ".txt") ? File.ReadAllText(job + ".txt") : "";
                        try { File.Delete(job + ".txt"); } catch { }
                        try { File.Delete(job + ".err"); } catch { }
                        // Exit code 2 makes the worker poll in 50 ms steps for up to five seconds
                        // while deepBusy stays set. The Chrome and Recycle Bin passes below do the
                        // same.
                        if (code == 2) for (int ms = 0; ms < 5000 && deepBusy; ms += 50) Thread.Sleep(50);
                        if (code == 0) done.Add("explorer");
                        UI(() => Send(new { type = "recounted", cat = BrowserClean.Recounted() }));
                        // The Explorer pass counts as 1 only when its report reads exactly
                        // cleared. It joins done only on exit code 0.
                        UI(() => Send(new { type = "need", phase = "hidden", count = (report == "cleared" ? 1 : 0) }));
                    }
                    if (want.Contains("languages") || want.Contains("extensions"))
                    {
                        string job = Path.Combine(App.DataDir, "chrome-" + Process.GetCurrentProcess().Id);
                        Directory.CreateDirectory(App.DataDir);
                        // languages and extensions are passed as extra words. chrome is added to
                        // done whatever the exit code or report.
                        int code = Program.RunElevated("--clean-chrome \"" + job + "\"" + (want.Contains("languages") ? " languages" : "") + (want.Contains("extensions") ? " extensions" : ""));
                        string report = File.Exists(job + ".txt") ? File.ReadAllText(job + ".txt") : "";
                        try { File.Delete(job + ".txt"); } catch { }
                        try { File.Delete(job + ".err"); } catch { }
                        if (code == 2) for (int ms = 0; ms < 5000 && deepBusy; ms += 50) Thread.Sleep(50);
                        done.Add("chrome");
                    }
                    if (full || autofill)
                    {
                        string job = Path.Combine(App.DataDir, "browsers-" + Process.GetCurrentProcess().Id);
                        Directory.CreateDirectory(App.DataDir);
                        // full becomes 1 or 0. autofill and passwords are extra words, and
                        // passwords is sent only when pw is set.
                        int code = Program.RunElevated("--clean-browsers " + (full ? "1" : "0") + " \"" + job + "\"" + (autofill ? " autofill" : "") + (pw ? " passwords" : ""));
                        string report = File.Exists(job + ".txt") ? File.ReadAllText(job + ".txt") : null;
                        try { File.Delete(job + ".txt"); } catch { }
                        try { File.Delete(job + ".err"); } catch { }
                        long browserFreed, browserDeleted, browserSkipped;
                        // Counts are added only with exit code 0 and a report that Parse accepts.
                        // A later failure replaces an earlier err rather than joining it.
                        if (code == 0 && report != null && JunkClean.Parse(report, out browserFreed, out browserDeleted, out browserSkipped)) { freed += browserFreed; deleted += browserDeleted; skipped += browserSkipped; done.Add("browsers"); }
                        else err = "Browser caches could not be cleared.";
                        UI(() => Send(new { type = "recounted", cat = BrowserClean.Recounted() }));
                    }
                    // The Recycle Bin pass runs only when it was chosen and this process is
                    // already elevated.
                    if (want.Contains("bin") && MftScanner.IsAdmin)
                    {
                        string job = Path.Combine(App.DataDir, "bin-" + Process.GetCurrentProcess().Id);
                        Directory.CreateDirectory(App.DataDir);
                        int code = Program.RunElevated("--clean-bin \"" + job + "\"");
                        string report = File.Exists(job + ".txt") ? File.ReadAllText(job + ".txt") : null;
                        try { File.Delete(job + ".txt"); } catch { }
                        try { File.Delete(job + ".err"); } catch { }
                        long binFreed, binDeleted;
                        if (code == 2) for (int ms = 0; ms < 5000 && deepBusy; ms += 50) Thread.Sleep(50);
                        // The bin report's first tab-separated field is read as the freed byte
                        // count.
                        if (code == 0 && report != null && long.TryParse(report.Split('\t')[0], out binFreed)) { freed += binFreed; done.Add("bin"); }
                        else err = "The Recycle Bin could not be emptied.";
                    }
                }
                catch (Exception e) { err = e.Message; App.Log("browser job: " + e); }
                deepBusy = false;
                // Only the browsers and bin passes add to freed. That total is credited to the
                // system drive's root.
                if (freed > 0) Store.AddFreed(Path.GetPathRoot(Environment.SystemDirectory), freed, "Browser data");
                UI(() => { Send(new { type = "browserDone", freed = Store.GetI("freed_total"), error = err,
                    cleared = done.ToArray() }); BrowserInfo(); });
            });
        }

        void BrowserCloseJob(string key)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                // name falls back to key when no found browser matches. When several share the
                // key, the last close result is the one reported.
                bool ok = false;
                string name = key;
                try
                {
                    foreach (var b in BrowserClean.Found())
                        if (b.Key == key) { name = b.Name; ok = BrowserClean.Close(b); }
                }
                catch (Exception e) { App.Log("browser close: " + e.Message); }
                UI(() => { Send(new { type = "browserClosed", key = key, name = name, ok = ok }); BrowserInfo(); });
            });
        }

        // browser caches, Windows Update leftovers or old restore points.
        // Runs in its own background ride; the page keeps its spinner until
        // "deepDone" comes back
        void DeepJob(string what)
        {
            if (deepBusy) return;
            deepBusy = true;
            // The busy text is sent on the calling thread before the worker is queued, so the page
            // shows it at once.
            Send(new { type = "busy", text = what == "browsers" ? "Cleaning browser caches..."
                : what == "wu" ? "Waiting for your OK, then cleaning Windows Update leftovers..."
                : "Waiting for your OK, then removing old restore points..." });
            ThreadPool.QueueUserWorkItem(delegate
            {
                long freed = 0, deleted = 0, skipped = 0, kept = 0;
                string err = null;
                try
                {
                    if (what == "browsers")
                    {
                        var all = new List<string>();
                        // Browser caches are cleaned in-process from every path
                        // DeepClean.BrowserCaches lists. counts holds freed, deleted and skipped,
                        // in that order.
                        foreach (var kv in DeepClean.BrowserCaches()) all.AddRange(kv.Value);
                        long[] counts = DeepClean.Clean(all);
                        freed = counts[0]; deleted = counts[1]; skipped = counts[2];
                    }
                    else
                    {
                        string job = Path.Combine(App.DataDir, "job-" + Process.GetCurrentProcess().Id);
                        Directory.CreateDirectory(App.DataDir);
                        // wu runs --clean-wu, and any other value of what runs --restore-clean
                        // through the elevated helper.
                        int code = Program.RunElevated((what == "wu" ? "--clean-wu" : "--restore-clean") + " \"" + job + "\"");
                        if (code == -2)
                            err = "Nothing was changed - you said no in Windows' permission window.";
                        else if (code != 0 || !File.Exists(job + ".txt"))
                            err = "That did not work" + (File.Exists(job + ".err") ? ": " + File.ReadAllText(job + ".err") : ".");
                        else
                        {
                            // The field order differs: wu writes freed, deleted, skipped, while
                            // restore writes deleted, kept, freed.
                            string[] parts = File.ReadAllText(job + ".txt").Split('\t');
                            if (what == "wu") { freed = long.Parse(parts[0]); deleted = long.Parse(parts[1]); skipped = long.Parse(parts[2]); }
                            else { deleted = long.Parse(parts[0]); kept = long.Parse(parts[1]); freed = long.Parse(parts[2]); }
                        }
                        try { File.Delete(job + ".txt"); } catch { }
                        try { File.Delete(job + ".err"); } catch { }
                    }
                }
                catch (Exception e) { err = e.Message; App.Log("deep job: " + e); }
                // The first two characters of the system root, so C:\ gives C:, the form that
                // drive.Letter is compared in below.
                string letter = Path.GetPathRoot(Environment.SystemDirectory).Substring(0, 2);
                if (freed > 0)
                {
                    string label = what == "browsers" ? "Browser caches" : what == "wu" ? "Windows Update leftovers" : "Old restore points";
                    Store.AddFreed(letter, freed, label);
                    // Restore points are logged as removed by Windows. Other jobs log their
                    // deleted-file count and a note that the files skipped the Recycle Bin.
                    DeletedLog.Add("", freed, label + (what == "restore" ? " - removed by Windows" : " - " + deleted + " files deleted for good (not in the Recycle Bin)"));
                }
                deepBusy = false;
                UI(() => {
                    Send(new { type = "deepDone", what = what, freed = freed,
                        deleted = deleted, skipped = skipped, kept = kept,
                        error = err });
                    DeepInfo();
                    // The drive summary is rebuilt only when bytes were freed on the drive
                    // currently shown. A new DriveSnap reads that drive again, and Summary.Build
                    // resends the view.
                    if (freed > 0 && scan != null && drive != null &&
                        string.Equals(drive.Letter, letter, StringComparison.OrdinalIgnoreCase))
                    {
                        drive = new DriveSnap(drive.Letter + "\\");
                        Send(Summary.Build(scan, drive, true, health));
                    }
                });
            });
        }
    }
}
