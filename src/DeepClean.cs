/*
 * Finds browser cache folders, measures and empties folders, reports the Windows Update download
 * folder, and removes older system restore points. BrowserCaches returns per-browser lists of
 * existing cache folders that feed Measure and Clean; both read files through Walk, and Clean
 * deletes files only, leaving the folders. Unlike BrowserClean, paths here always come from the
 * real AppData. RestoreClean queries WMI for shadow copies on the system volume and measures
 * shadow-storage use before and after deleting them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace DiskSpace
{
    public static class DeepClean
    {
        // browsers

        public static List<KeyValuePair<string, List<string>>> BrowserCaches()
        {
            // Pairs each browser name with its existing cache folders; a browser with none is left
            // out of the list.
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var list = new List<KeyValuePair<string, List<string>>>();
            var chromium = new[] {
                new[] { "Chrome",  Path.Combine(local, @"Google\Chrome\User Data") },
                new[] { "Edge",    Path.Combine(local, @"Microsoft\Edge\User Data") },
                new[] { "Brave",   Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data") },
                new[] { "Vivaldi", Path.Combine(local, @"Vivaldi\User Data") }
            };
            foreach (var b in chromium)
            {
                if (!Directory.Exists(b[1])) continue;
                var dirs = new List<string>();
                foreach (var f in new[] { "ShaderCache", "GrShaderCache", "GraphiteDawnCache" })
                {
                    var d = Path.Combine(b[1], f);
                    if (Directory.Exists(d)) dirs.Add(d);
                }
                string[] profiles;
                try { profiles = Directory.GetDirectories(b[1]); }
                // an unreadable user-data folder must not sink the other browsers
                catch { profiles = new string[0]; }
                // Every subfolder is treated as a profile here; only cache subfolders that exist
                // are taken, so folders that are not profiles add nothing.
                foreach (var p in profiles)
                    foreach (var sub in new[] { "Cache", "Code Cache", "GPUCache", @"Service Worker\CacheStorage", @"Service Worker\ScriptCache" })
                    {
                        var d = Path.Combine(p, sub);
                        if (Directory.Exists(d)) dirs.Add(d);
                    }
                if (dirs.Count > 0) list.Add(new KeyValuePair<string, List<string>>(b[0], dirs));
            }
            // Opera keeps its cache directly under the version folder
            {
                var op = Path.Combine(local, @"Opera Software\Opera Stable\Cache");
                if (Directory.Exists(op)) list.Add(new KeyValuePair<string, List<string>>("Opera", new List<string> { op }));
            }
            {
                // Firefox's cache2 lives in the Local copy of each profile folder.
                var fo = Path.Combine(local, @"Mozilla\Firefox\Profiles");
                if (Directory.Exists(fo))
                {
                    var dirs = new List<string>();
                    try
                    {
                        foreach (var prof in Directory.GetDirectories(fo))
                        {
                            var c = Path.Combine(prof, "cache2");
                            if (Directory.Exists(c)) dirs.Add(c);
                        }
                    }
                    catch { }
                    if (dirs.Count > 0) list.Add(new KeyValuePair<string, List<string>>("Firefox", dirs));
                }
            }
            return list;
        }

        // folders (counts every file, read-only files included)

        public static long[] Measure(IEnumerable<string> dirs)
        {
            // Returns { bytes, files }; a file whose length can't be read still counts as a file
            // but adds 0 bytes.
            long size = 0, count = 0;
            foreach (var dir in dirs)
                foreach (var fi in Walk(dir))
                {
                    try { size += fi.Length; } catch { }
                    count++;
                }
            return new[] { size, count };
        }

        public static long[] Clean(IEnumerable<string> dirs)
        {
            // minAgeDays 0 applies no age filter, so every file found is a candidate.
            return Clean(dirs, 0);
        }

        // removes files not written or created in the last minAgeDays; the folders stay
        // in place. Returns { bytes, files, skipped }
        public static long[] Clean(IEnumerable<string> dirs, int minAgeDays)
        {
            long freed = 0, removed = 0, skipped = 0;
            // Example: minAgeDays 7 at noon UTC puts the cutoff at noon seven days earlier; any
            // file written or created after it is kept.
            var cutoff = DateTime.UtcNow.AddDays(-minAgeDays);
            foreach (var dir in dirs)
                foreach (var fi in Walk(dir))
                {
                    if (minAgeDays > 0)
                    {
                        try
                        {
                            // Either timestamp being newer keeps the file, so a file copied in
                            // recently but last written long ago is kept too.
                            if (fi.LastWriteTimeUtc > cutoff || fi.CreationTimeUtc > cutoff)
                            {
                                skipped++;
                                continue;
                            }
                        }
                        catch { skipped++; continue; }
                    }
                    long len = 0;
                    try { len = fi.Length; } catch { }
                    try
                    {
                        // Read-only files are reset to Normal first so Delete can remove them; a
                        // failure counts as skipped.
                        if ((fi.Attributes & FileAttributes.ReadOnly) != 0) fi.Attributes = FileAttributes.Normal;
                        fi.Delete();
                        freed += len;
                        removed++;
                    }
                    catch { skipped++; }
                }
            return new[] { freed, removed, skipped };
        }

        // Windows Update downloads (SoftwareDistribution\Download).
        public static string WuDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"SoftwareDistribution\Download"); }
        }

        // current size of the folder, or -1 if it cannot be read right now
        public static long WuSize()
        {
            // Unreadable subfolders are passed over by the walk, so the size can come out below
            // the true total rather than -1.
            try { return Measure(new[] { WuDir })[0]; }
            catch { return -1; }
        }

        // restore points on the system drive. The older points are removed; the newest one is
        // spared on purpose.
        //
        // Returns long[4]: { points removed, kept, approximate bytes this frees, points that existed }.
        public static long[] RestoreClean(bool clean)
        {
            var r = new long[4];
            // The system drive root, such as C:\, is turned into its volume GUID path, the form
            // compared against VolumeName below.
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            var vol = new StringBuilder(64);
            GetVolumeNameForVolumeMountPoint(root, vol, 64);

            // Sums UsedSpace over every Win32_ShadowStorage entry, all volumes included; a failing
            // query gives 0.
            Func<long> used = () =>
            {
                long total = 0;
                try
                {
                    using (var s = new System.Management.ManagementObjectSearcher("root\\cimv2", "SELECT UsedSpace FROM Win32_ShadowStorage"))
                        foreach (System.Management.ManagementObject o in s.Get())
                            total += Convert.ToInt64(o["UsedSpace"]);
                }
                catch { }
                return total;
            };
            // Read before any deletion so the drop in usage can be measured afterwards.
            var before = used();

            var all = new List<System.Management.ManagementObject>();
            using (var s = new System.Management.ManagementObjectSearcher("root\\cimv2", "SELECT * FROM Win32_ShadowCopy"))
                foreach (System.Management.ManagementObject o in s.Get())
                {
                    // Trailing backslashes are trimmed on both sides before the case-insensitive
                    // compare.
                    var v = Convert.ToString(o["VolumeName"]).TrimEnd('\\');
                    if (string.Equals(v, vol.ToString().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) all.Add(o);
                }
            // oldest first, so the newest point is the one left standing
            all.Sort((a, b) => string.CompareOrdinal(Convert.ToString(a["InstallDate"]), Convert.ToString(b["InstallDate"])));
            r[3] = all.Count;
            // The loop stops one short of the end, so with 3 points the two oldest are removed and
            // r[1] is 1; a point that fails to delete is logged and counted as kept.
            if (clean)
                for (int i = 0; i < all.Count - 1; i++)
                {
                    try { all[i].Delete(); r[0]++; }
                    catch (Exception e) { App.Log("restore point: " + e.Message); }
                }
            r[1] = all.Count - r[0];
            // Bytes freed is the fall in shadow-storage use, floored at 0 if usage grew in the
            // meantime.
            r[2] = Math.Max(0, before - used());
            if (!clean) r[2] = before; // a preview frees that much, not zero
            return r;
        }

        /// <summary>
        /// Depth-first file walk for folder roots: reparse points are skipped, unreadable folders
        /// are passed over, and a missing root yields nothing.
        /// </summary>
        private static IEnumerable<FileInfo> Walk(string root)
        {
            var stack = new Stack<DirectoryInfo>();
            try { stack.Push(new DirectoryInfo(root)); }
            catch { yield break; }
            while (stack.Count > 0)
            {
                DirectoryInfo d = stack.Pop();
                FileSystemInfo[] items;
                try { items = d.GetFileSystemInfos(); }
                catch { continue; }
                foreach (var it in items)
                {
                    if ((it.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if ((it.Attributes & FileAttributes.Directory) != 0)
                    {
                        stack.Push((DirectoryInfo)it);
                        continue;
                    }
                    yield return (FileInfo)it;
                }
            }
        }

        /// <summary>
        /// Writes the volume GUID path for a mount point into name, up to len characters.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string mount, StringBuilder name, int len);
    }
}
