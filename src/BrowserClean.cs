/*
 * Finds installed Chromium-family, Opera and Firefox browsers by their user-data folders, lists
 * the cache and private-data paths each holds, measures and deletes them, and closes a running
 * browser first. Found builds the Browser records; Items expands one, through Profiles, into paths
 * that exist now, and Size and Clean both walk those paths with the Files enumerator. The static
 * FakeRoot redirects folder lookups, the running check, Close and Icon to a sandbox tree, so it
 * must be set before Found is called for the records to point inside it. Recounted chains Found,
 * Items and Size with only cache paths selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace DiskSpace
{
    public static class BrowserClean
    {
        // Test hook: when set, browsers are looked up in a fake tree instead of the user's live AppData.
        // null = talk to the real OS.
        public static string FakeRoot;
        /// <summary>
        /// Local and Roam are re-read on every access, so a change to FakeRoot takes effect at
        /// once; under test they resolve to FakeRoot\Local and FakeRoot\Roaming.
        /// </summary>
        private static string Local { get { return FakeRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : Path.Combine(FakeRoot, "Local"); } }
        private static string Roam  { get { return FakeRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)      : Path.Combine(FakeRoot, "Roaming"); } }

        /// <summary>
        /// One detected browser, filled in by Found and read by Items, Running, Close and Icon.
        /// </summary>
        public class Browser
        {
            /// <summary>
            /// Key also names the sandbox marker file &lt;Key&gt;.running that Running and Close
            /// use under test.
            /// </summary>
            public string Key;
            public string Name;
            public string Exe;        // looked up under App Paths for the icon
            public string Root;       // user-data folder, or the profiles folder for Firefox
            public bool Firefox;
            public bool Flat;         // single-profile layout (Opera): Root is the profile itself
            /// <summary>
            /// Process names without the .exe suffix, the form GetProcessesByName matches on.
            /// </summary>
            public string[] Proc;
        }

        // The browsers' caches as they are now, after a clean.
        public static long Recounted()
        {
            // Each browser's cache-only item list is sized separately and the totals summed; with
            // no browser found the result is 0.
            return Found().Sum(b => Size(Items(b, false, false, false)));
        }

        /// <summary>Installed browsers, found by their user-data folders.</summary>
        public static List<Browser> Found()
        {
            var list = new List<Browser>();
            // Each row is key, display name, user-data path under Local, and process name; the
            // process name plus .exe also becomes Exe.
            var chromium = new[] {
                new[] { "chrome",  "Chrome",  @"Google\Chrome\User Data",            "chrome"  },
                new[] { "edge",    "Edge",    @"Microsoft\Edge\User Data",           "msedge"  },
                new[] { "brave",   "Brave",   @"BraveSoftware\Brave-Browser\User Data", "brave" },
                new[] { "vivaldi", "Vivaldi", @"Vivaldi\User Data",                  "vivaldi" }
            };
            foreach (var c in chromium)
            {
                var root = Path.Combine(Local, c[2]);
                // A browser counts as installed only when its user-data folder exists; no registry
                // or executable check is made.
                if (!Directory.Exists(root)) continue;
                list.Add(new Browser { Key = c[0], Name = c[1], Root = root, Exe = c[3] + ".exe", Proc = new[] { c[3] } });
            }
            // Opera sits under AppData\Roaming and keeps its cache directly in the version folder
            {
                var root = Path.Combine(Roam, @"Opera Software\Opera Stable");
                if (Directory.Exists(root)) list.Add(new Browser { Key = "opera", Name = "Opera", Root = root, Flat = true, Exe = "opera.exe", Proc = new[] { "opera" } });
            }
            {
                var root = Path.Combine(Roam, @"Mozilla\Firefox\Profiles");
                if (Directory.Exists(root)) list.Add(new Browser { Key = "firefox", Name = "Firefox", Root = root, Firefox = true, Exe = "firefox.exe", Proc = new[] { "firefox" } });
            }
            return list;
        }

        /// <summary>
        /// Returns the profile folders to scan: Root alone for a flat layout, every subfolder for
        /// Firefox, and for Chromium layouts only subfolders named Default or Profile N, or holding
        /// a Preferences file.
        /// </summary>
        private static List<string> Profiles(Browser b)
        {
            var r = new List<string>();
            if (b.Flat) { r.Add(b.Root); return r; }
            // If Root can't be listed, the empty catch returns whatever was gathered so far,
            // possibly nothing, instead of failing the caller.
            try
            {
                foreach (var d in Directory.GetDirectories(b.Root))
                {
                    var n = Path.GetFileName(d);
                    // User Data also holds browser-wide folders such as ShaderCache, so only
                    // folders that look like profiles are taken.
                    if (b.Firefox || n == "Default" || n.StartsWith("Profile ") || File.Exists(Path.Combine(d, "Preferences"))) r.Add(d);
                }
            }
            catch { }
            return r;
        }

        // Everything on disk the browser wrote: cache, history, logins, form fill, sessions.
        public static List<string> Items(Browser b, bool full, bool autofill, bool pw)
        {
            // Cache paths are always listed; full adds history, cookies, site storage and
            // sessions, while autofill and pw add form data and saved logins only when full is
            // also set, because both come after the full check in each profile loop.
            var it = new List<string>();
            // A path is kept only if it exists now as a file or folder, so missing entries never
            // reach Size or Clean.
            Action<string> add = p => { if (File.Exists(p) || Directory.Exists(p)) it.Add(p); };

            if (b.Firefox)
            {
                // Firefox keeps cache2 under AppData\Local in a folder with the same name as the
                // Roaming profile, so only the name is carried across.
                var localProfiles = Path.Combine(Local, @"Mozilla\Firefox\Profiles");
                foreach (var prof in Profiles(b))
                {
                    var n = Path.GetFileName(prof);
                    add(Path.Combine(localProfiles, n, "cache2"));
                    if (!full) continue;
                    foreach (var f in new[] { "cookies.sqlite", "cookies.sqlite-wal", "cookies.sqlite-shm",
                        "webappsstore.sqlite", "webappsstore.sqlite-wal", "webappsstore.sqlite-shm", "sessionstore.jsonlz4",
                        "sessionstore-backups", @"storage\default", @"storage\temporary" }) add(Path.Combine(prof, f));
                    if (autofill) foreach (var f in new[] { "formhistory.sqlite", "formhistory.sqlite-wal", "formhistory.sqlite-shm" }) add(Path.Combine(prof, f));
                    if (pw) foreach (var f in new[] { "logins.json", "logins-backup.json" }) add(Path.Combine(prof, f));
                }
                // Firefox paths return here without the dedupe and nesting filter below.
                return it;
            }
            // Browser-wide GPU caches sit in User Data itself; Opera's flat layout instead keeps
            // its cache under Local, not in its Roaming Root.
            if (!b.Flat)
                foreach (var f in new[] { "ShaderCache", "GrShaderCache", "GraphiteDawnCache" }) add(Path.Combine(b.Root, f));
            else
                add(Path.Combine(Local, @"Opera Software\Opera Stable\Cache"));
            foreach (var prof in Profiles(b))
            {
                foreach (var f in new[] { "Cache", "Code Cache", "GPUCache", @"Service Worker\CacheStorage", @"Service Worker\ScriptCache" }) add(Path.Combine(prof, f));
                if (!full) continue;
                foreach (var f in new[] { "History", "History-journal", "Visited Links", "Top Sites", "Top Sites-journal",
                    "Shortcuts", "Shortcuts-journal", "Favicons", "Favicons-journal", "Network Action Predictor", "Network Action Predictor-journal",
                    "History Provider Cache", "Media History", "Media History-journal" }) add(Path.Combine(prof, f));
                foreach (var f in new[] { @"Network\Cookies", @"Network\Cookies-journal", "Cookies", "Cookies-journal",
                    "Local Storage", "Session Storage", "IndexedDB", "File System", "databases", "Service Worker", "blob_storage", "WebStorage" }) add(Path.Combine(prof, f));
                foreach (var f in new[] { "Sessions", "Current Session", "Current Tabs", "Last Session", "Last Tabs" }) add(Path.Combine(prof, f));
                if (autofill) foreach (var f in new[] { "Web Data", "Web Data-journal" }) add(Path.Combine(prof, f));
                if (pw) foreach (var f in new[] { "Login Data", "Login Data-journal", "Login Data For Account", "Login Data For Account-journal" }) add(Path.Combine(prof, f));
            }
            // Duplicates are dropped case-insensitively, matching how Windows compares paths.
            it = it.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A path lying inside another listed path is dropped: with full set, Profile\Service
            // Worker is listed, so Service Worker\CacheStorage and ScriptCache go and their files
            // are counted once, through the parent.
            var kept = new List<string>();
            foreach (var p in it) {
                bool inside = false;
                foreach (var a in it) {
                    // The appended backslash keeps sibling names apart: X\Cookies is not taken as
                    // the parent of X\Cookies-journal.
                    if (a.Length < p.Length && p.StartsWith(a + @"\", StringComparison.OrdinalIgnoreCase)) { inside = true; break; }
                }
                if (!inside) kept.Add(p);
            }
            return kept;
        }

        /// <summary>
        /// Sums the length of every file under the given paths; a file whose length can't be read
        /// adds nothing, and an empty list gives 0.
        /// </summary>
        public static long Size(List<string> items)
        {
            long n = 0;
            foreach (var p in items)
                foreach (var fi in Files(p))
                    try { n += fi.Length; } catch { }
            return n;
        }

        /// <summary>Deletes files. Returns { bytes, files, skipped }.</summary>
        public static long[] Clean(List<string> items, bool removeFolders)
        {
            long bytes = 0, files = 0, skipped = 0;
            foreach (var p in items)
            {
                // The lazy walk is collected into a list before any file is deleted, so no
                // deletion happens while a folder is still being enumerated.
                foreach (var fi in Files(p).ToList())
                {
                    long len = 0;
                    // The length is read before deleting; if that read fails, the file is still
                    // deleted but adds 0 bytes.
                    try { len = fi.Length; } catch { }
                    try
                    {
                        // Read-only files are reset to Normal first, otherwise Delete fails on
                        // them; any failure counts the file as skipped.
                        if ((fi.Attributes & FileAttributes.ReadOnly) != 0) fi.Attributes = FileAttributes.Normal;
                        fi.Delete();
                        bytes += len;
                        files++;
                    }
                    catch { skipped++; }
                }
                if (removeFolders && Directory.Exists(p))
                    // what is left of the folder goes too; a folder that refuses stays
                    try { Directory.Delete(p, true); } catch { }
            }
            return new[] { bytes, files, skipped };
        }

        /// <summary>Is this browser running for real.</summary>
        public static bool Running(Browser b)
        {
            // under test a simulated browser writes <key>.running in the sandbox instead of starting a process
            if (FakeRoot != null) return File.Exists(Path.Combine(FakeRoot, b.Key + ".running"));
            // Any one listed process name running is enough; every Process object returned is
            // disposed before the answer is given.
            foreach (var p in b.Proc)
            {
                var ps = System.Diagnostics.Process.GetProcessesByName(p);
                bool any = ps.Length > 0;
                foreach (var x in ps) x.Dispose();
                if (any) return true;
            }
            return false;
        }

        /// <summary>Asks it to close, waits, then makes sure. Returns true once it is really gone.</summary>
        public static bool Close(Browser b)
        {
            // In the sandbox, closing means removing the marker file, and it always reports
            // success.
            if (FakeRoot != null)
            {
                try { File.Delete(Path.Combine(FakeRoot, b.Key + ".running")); } catch { }
                return true;
            }
            // First each process with a main window is asked to close through CloseMainWindow;
            // windowless processes are left for the kill below.
            foreach (var p in b.Proc)
                foreach (var proc in System.Diagnostics.Process.GetProcessesByName(p))
                {
                    try { if (proc.MainWindowHandle != IntPtr.Zero) proc.CloseMainWindow(); } catch { }
                    proc.Dispose();
                }
            // Waits up to 40 checks of 200 ms, about 8 seconds, leaving early as soon as no listed
            // process remains.
            for (int i = 0; i < 40 && Running(b); i++) System.Threading.Thread.Sleep(200);
            // Whatever survived is killed, waiting up to 3 seconds per process; errors such as a
            // process that already exited are ignored.
            foreach (var p in b.Proc)
                foreach (var proc in System.Diagnostics.Process.GetProcessesByName(p))
                {
                    try { proc.Kill(); proc.WaitForExit(3000); } catch { }
                    proc.Dispose();
                }
            // A short pause before the final check; the result is true only when no listed process
            // remains.
            System.Threading.Thread.Sleep(400);
            return !Running(b);
        }

        /// <summary>The browser's own icon, taken from its App Paths registration.</summary>
        public static string Icon(Browser b)
        {
            // No icon under test. The current-user App Paths entry is tried before the
            // machine-wide one, and the first non-null result wins.
            if (FakeRoot != null) return null;
            foreach (var k in new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine })
                try
                {
                    using (var r = k.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + b.Exe))
                    {
                        // The key's default value holds the executable path, which may be quoted,
                        // hence the Trim below.
                        var exe = r == null ? null : Convert.ToString(r.GetValue(""));
                        if (!string.IsNullOrEmpty(exe))
                        {
                            var png = Apps.IconData(exe.Trim('"'), null);
                            if (png != null) return png;
                        }
                    }
                }
                catch { }
            return null;
        }

        /// <summary>
        /// Yields one FileInfo for a file path, otherwise walks the folder tree depth-first with an
        /// explicit stack. Unreadable folders are skipped, a missing path yields nothing, and
        /// reparse points (links, junctions) are neither yielded nor followed, so the walk stays
        /// inside the tree and cannot loop.
        /// </summary>
        private static IEnumerable<FileInfo> Files(string p)
        {
            if (File.Exists(p)) { yield return new FileInfo(p); yield break; }
            var stack = new Stack<DirectoryInfo>();
            try { stack.Push(new DirectoryInfo(p)); } catch { yield break; }
            while (stack.Count > 0)
            {
                DirectoryInfo d = stack.Pop();
                FileSystemInfo[] items;
                try { items = d.GetFileSystemInfos(); } catch { continue; }
                foreach (var x in items)
                {
                    if ((x.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if ((x.Attributes & FileAttributes.Directory) != 0) stack.Push((DirectoryInfo)x);
                    else yield return (FileInfo)x;
                }
            }
        }
    }
}
