using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DiskSpace
{
    // The things Windows will say, but only through code - the size of
    // the Recycle Bin of one drive, and whether a drive is failing.
    internal static class Win
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHQUERYRBINFO { public int cbSize; public long Size; public long Items; }
        // A 32-bit shell32 packs the same struct to 1 byte: 20 bytes, with no gap after cbSize.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct SHQUERYRBINFO32 { public int cbSize; public long Size; public long Items; }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHQueryRecycleBin(string root, ref SHQUERYRBINFO info);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHQueryRecycleBin(string root, ref SHQUERYRBINFO32 info);

        // Asks Windows how full the Recycle Bin of one drive is.
        // { size, items }; both -1 when it cannot be asked.
        public static long[] RecycleBin(string root)
        {
            var info = new SHQUERYRBINFO();
            var info32 = new SHQUERYRBINFO32();
            // cbSize must hold the struct's size before the call. A return of 0 means success.
            info.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO));
            info32.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO32));
            try
            {
                if (IntPtr.Size == 4) { if (SHQueryRecycleBin(root, ref info32) == 0) return new long[] { info32.Size, info32.Items }; }
                else if (SHQueryRecycleBin(root, ref info) == 0)
                    return new long[] { info.Size, info.Items };
            }
            catch { }
            return new long[] { -1, -1 };
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPoint(
            string root, System.Text.StringBuilder name, int len);

        // { health, type, name, bus, bytes } for a drive letter: the
        // state Windows itself keeps, not a guess about it.
        public static string[] Health(string letter)
        {
            string health = "Unknown", type = "", name = "", bus = "", bytes = "";
            try
            {
                // Ask for the partition by its DriveLetter, not by guessing
                // the disk - the C: drive is not on disk 0 on every PC.
                string number = null;
                using (var s = new System.Management.ManagementObjectSearcher(
                    @"root\Microsoft\Windows\Storage",
                    "SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter='" + letter.Substring(0, 1) + "'"))
                    foreach (System.Management.ManagementObject pt in s.Get()) { number = Convert.ToString(pt["DiskNumber"]); break; }
                if (number != null)
                using (var s = new System.Management.ManagementObjectSearcher(
                    @"root\Microsoft\Windows\Storage",
                    "SELECT FriendlyName, HealthStatus, MediaType, DeviceId, BusType, Size FROM MSFT_PhysicalDisk"))
                    foreach (System.Management.ManagementObject d in s.Get())
                    {
                        // DeviceId is compared as a string against DiskNumber.
                        if (Convert.ToString(d["DeviceId"]) != number) continue;
                        int h = Convert.ToInt32(d["HealthStatus"]); // 0 healthy, 1 warning, 2 unhealthy
                        int media = Convert.ToInt32(d["MediaType"]); // 3 HDD, 4 SSD, 5 SCM
                        health = h == 0 ? "Healthy" : h == 1 ? "Warning" : h == 2 ? "Unhealthy" : "Unknown";
                        type = media == 4 ? "SSD" : media == 3 ? "HDD" : media == 5 ? "SCM" : "";
                        name = Convert.ToString(d["FriendlyName"]);
                        // Say what carries it - a USB bridge is not SATA.
                        int bt = 0; try { bt = Convert.ToInt32(d["BusType"]); } catch { }
                        bus = bt == 17 ? "NVMe" : bt == 11 ? "SATA" : bt == 7 ? "USB" : bt == 3 ? "ATA" : bt == 8 ? "RAID" : bt == 10 ? "SAS" : bt == 15 ? "virtual" : "";
                        try { bytes = Convert.ToString(Convert.ToUInt64(d["Size"])); } catch { }
                        break;
                    }
            }
            catch (Exception ex) { App.Log("health: " + ex.Message); }
            return new string[] { health, type, name, bus, bytes };
        }

        public static long FolderSize(string dir)
        {
            long total = 0;
            // A folder that cannot be listed counts as empty; the folders beside it are still counted.
            try { foreach (var f in Directory.EnumerateFiles(dir))
            { try { total += new FileInfo(f).Length; } catch { } }
            foreach (var d in Directory.EnumerateDirectories(dir)) total += FolderSize(d); }
            catch { }
            return total;
        }

        public static void ShowInFolder(string path)
        {
            try
            {
                // "/select," opens the parent folder with the file highlighted. The quotes keep
                // paths with spaces whole.
                if (File.Exists(path)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else if (Directory.Exists(path)) System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch { }
        }

        public static void OpenRecycleBin()
        {
            try { System.Diagnostics.Process.Start("explorer.exe", "shell:RecycleBinFolder"); }
            catch { }
        }

        public static void OpenUrl(string url)
        {
            // Only https links are opened. Anything else does nothing.
            if (url.StartsWith("https://"))
                try { System.Diagnostics.Process.Start(url); } catch { }
        }

        public static string Recycle(string path)
        {
            if (Safety.Protected(path)) return Safety.Why(path);
            try
            {
                // Ask for the size BEFORE deleting: afterwards the file is gone and there is nothing to measure.
                string gone = BinProblem(path, File.Exists(path) ? new FileInfo(path).Length : (Directory.Exists(path) ? DirSize(path) : 0));
                if (gone != null) return gone;
                if (File.Exists(path))
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                else if (Directory.Exists(path))
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                else return "It is not there any more.";
                // If it is still there, Windows did not move it (the user said no, or it is read-only).
                return (File.Exists(path) || Directory.Exists(path)) ? "Windows did not move it." : null;
            }
            catch (OperationCanceledException) { return "Cancelled."; }
            catch (Exception ex) { return ex.Message; }
        }

        // Why something can NOT go to the Recycle Bin, or null when it can.
        // SendToRecycleBin will only offer the Recycle Bin on a FIXED local
        // drive: on a network share it silently deletes the file for good,
        // with nothing kept and nothing written down - a tick that says
        // "kept" for something since erased. Never let that happen.
        // Unknown means "no": this is a deleter, and it fails closed.
        public static string BinProblem(string path, long size)
        {
            string leftAlone = " - left alone (it would be deleted for good).";
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                // A path starting with two backslashes is a UNC share, which has no letter and no
                // Recycle Bin.
                if (root.StartsWith("\\\\"))
                    return "A network folder has no Recycle Bin" + leftAlone;
                var drive = new DriveInfo(root);
                // This is the letter and colon, such as "C:", used only in the messages.
                string letter = root.Substring(0, 2);
                if (drive.DriveType != DriveType.Fixed)
                    return "Drive " + letter + " has no Recycle Bin" + leftAlone;

                // Switched off by policy (NoRecycleFiles). The key is absent on
                // a normal PC, which is the common case.
                var roots = new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine };
                // The current user is checked first, then the machine. A value of 1 under either
                // one refuses.
                foreach (var r in roots)
                {
                    using (var k = r.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer"))
                        if (k != null && Convert.ToString(k.GetValue("NoRecycleFiles")) == "1")
                            return "The Recycle Bin is switched off on this PC" + leftAlone;
                }

                // A deleted file is only as big as this bin has room for -
                // otherwise Windows keeps nothing at all for it, and the tick
                // would say "kept" for a file that is gone. The room is the
                // SIZE the Recycle Bin of THIS drive is set to. Reading
                // that setting keeps the guard and the message true on a
                // drive the user set to something else; guessing is only for
                // when the setting cannot be read.
                long maxBin = -1;
                var vol = new System.Text.StringBuilder(80);
                // 80 characters is room enough for a volume name of the form shown below.
                if (GetVolumeNameForVolumeMountPoint(root, vol, vol.Capacity))
                {
                    string v = vol.ToString(); // "\\?\Volume{GUID}\"
                    int a = v.IndexOf('{'), b = v.IndexOf('}');
                    // The BitBucket key is named by the "{GUID}" part alone, braces included.
                    if (a >= 0 && b > a)
                        using (var binKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                            @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\" + v.Substring(a, b - a + 1)))
                        {
                            if (binKey != null)
                            {
                                if (Convert.ToString(binKey.GetValue("NukeOnDelete")) == "1")
                                    return "The Recycle Bin of " + letter + " is switched off" + leftAlone;
                                object cap = binKey.GetValue("MaxCapacity"); // per-drive, in MB
                                // The registry hands back a DWORD as an int, so it goes through
                                // uint to keep a value above int.MaxValue from turning negative,
                                // then MB becomes bytes: 5000 becomes 5,242,880,000.
                                if (cap is int) maxBin = (uint)(int)cap * 1048576L;
                            }
                        }
                }
                if (maxBin < 0)
                {
                    // Never set: the default rule - 10 % of a drive this big
                    // or smaller, 10 % of the first 40 GB plus 5 % of the
                    // rest on a bigger one, with a safety margin.
                    long cap = 42949672960L; //  40 GB
                    // On a 500 GB drive this is 4 GB for the first 40 GB plus 23 GB for the other
                    // 460 GB, 27 GB in all. On a 100 GB drive it is 10 GB.
                    maxBin = drive.TotalSize <= cap ? drive.TotalSize / 10
                        : (cap / 10) + ((drive.TotalSize - cap) / 20);
                    // This keeps nine tenths as the margin, so 27 GB becomes 24.3 GB. The integer
                    // division drops at most a few bytes.
                    maxBin = maxBin / 10 * 9;
                }
                if (size > maxBin)
                    return "It is bigger than the Recycle Bin of " + letter + " can hold (" + (maxBin >= 1073741824L ? (maxBin / 1073741824.0).ToString("0.#") + " GB" : (maxBin / 1048576L) + " MB") + ")" + leftAlone;
                return null;
            }
            catch { return "Windows did not say whether the Recycle Bin can take it - left alone."; }
        }

        // The size of a folder: every file counted, and junctions not
        // followed.
        public static long DirSize(string dir)
        {
            long total = 0;
            var walk = new Stack<string>();
            walk.Push(dir);
            while (walk.Count > 0)
                try
                {
                    foreach (var fsi in new DirectoryInfo(walk.Pop()).GetFileSystemInfos())
                    {
                        // A reparse point, such as a junction, is not walked into. Following one
                        // could count another volume or loop forever. An unreadable folder adds
                        // nothing.
                        if ((fsi.Attributes & FileAttributes.Directory) == 0)
                            total += ((FileInfo)fsi).Length;
                        else if ((fsi.Attributes & FileAttributes.ReparsePoint) == 0)
                            walk.Push(fsi.FullName);
                    }
                }
                catch { }
            return total;
        }

        // Move a file, and only let go of the original once the copy is
        // whole: the sizes are compared, a cut-off copy is removed, and
        // only then does the original go to the Recycle Bin.
        public static string Move(string path, string toDir)
        {
            if (Safety.Protected(path)) return Safety.Why(path);
            try
            {
                string dest = Path.Combine(toDir, Path.GetFileName(path));
                // File.Copy below does not overwrite, so a file that appears after this check
                // makes it throw and its message is returned.
                if (File.Exists(dest)) return "A file with that name is already there.";
                long want = new FileInfo(path).Length;
                File.Copy(path, dest);
                // The length is taken before copying and compared after, so a short copy is
                // removed and the original is left untouched.
                if (new FileInfo(dest).Length != want)
                {
                    try { File.Delete(dest); } catch { }
                    return "The copy was not complete - nothing was moved.";
                }
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                      return null;
            }
            catch (Exception ex) { return ex.Message; }
        }
    }

    // What this program has deleted, and is deleting right now: kept as a
    // line per file so the log is written the moment it happens, and is not
    // lost when the program is shut down in the middle of a run. The file
    // is done under a lock.
    public static class DeletedLog
    {
        static readonly object gate = new object();
        static string LogFile { get { return Path.Combine(App.DataDir, "deleted-by-disk-space.txt"); } }

        public static void Add(string path, long size, string from)
        {
            lock (gate)
                try
                {
                    Directory.CreateDirectory(App.DataDir);
                    // Each line holds four tab-separated fields. Tabs in the folder are replaced
                    // so the field count holds, and the time is in round-trip format.
                    File.AppendAllText(LogFile, DateTime.Now.ToString("o") + "\t" + size + "\t" + (from ?? "").Replace('\t', ' ') + "\t" + (path ?? "") + "\r\n");
                }
                catch { }
        }

        // { when, size, folder, path }
        public static List<string[]> All()
        {
            lock (gate)
                try
                {
                    return File.Exists(LogFile)
                        ? File.ReadAllLines(LogFile).Select(l => l.Split('\t')).Where(p => p.Length >= 4).ToList()
                        : new List<string[]>();
                }
                catch { return new List<string[]>(); }
        }

        public static void Clear()
        {
            lock (gate) try { File.Delete(LogFile); } catch { }
        }
    }

    // The files marked "keep" - one path per line, so that a file stays
    // marked after the program is closed. Removing a line that is not
    // there is not an error.
    public static class Kept
    {
        static readonly object gate = new object();
        static string ListFile { get { return Path.Combine(App.DataDir, "kept.txt"); } }

        public static List<string> All()
        {
            lock (gate)
                try
                {
                    return File.Exists(ListFile)
                        ? File.ReadAllLines(ListFile).Where(l => l.Length > 2).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                        : new List<string>();
                }
                catch { return new List<string>(); }
        }

        public static void Set(string path, bool keep)
        {
            lock (gate)
                try
                {
                    var l = File.Exists(ListFile) ? File.ReadAllLines(ListFile).ToList() : new List<string>();
                    // Every copy of the path is removed first, ignoring case, so setting keep
                    // twice still leaves one line and unsetting clears all of them.
                    l.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
                    if (keep) l.Add(path);
                    Directory.CreateDirectory(App.DataDir);
                    File.WriteAllLines(ListFile, l);
                }
                catch { }
        }
    }

    // What a drive's Recycle Bin holds, read the way Windows keeps it: for
    // every drive, the per-user folder $Recycle.Bin\{SID} holds $I files
    // (original path, size, when deleted) and $R files (the data) in pairs.
    // Anything this program did not record is in the same list - and two
    // different files can carry the same name, so the result is a LIST: a
    // reply with one entry could hand back the wrong file.
    public static class Bin
    {
        public class Item
        {
            public string From, Data, Info;
            public DateTime When;
            public long Size;
        }

        public static List<Item> All()
        {
            var list = new List<Item>();
            string sid = "";
            try { sid = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; }
            catch { return list; }
            foreach (DriveInfo dr in DriveInfo.GetDrives())
            {
                try
                {
                    // Only fixed and removable drives are read. A drive that is not ready is
                    // passed over.
                    if (!dr.IsReady || (dr.DriveType != DriveType.Fixed && dr.DriveType != DriveType.Removable)) continue;
                    string dir = Path.Combine(dr.RootDirectory.FullName, "$Recycle.Bin", sid);
                    if (!Directory.Exists(dir)) continue;
                    foreach (string info in Directory.GetFiles(dir, "$I*"))
                    {
                        try
                        {
                            byte[] b = File.ReadAllBytes(info);
                            // A file shorter than 28 bytes cannot hold the three header values
                            // plus the count, so it is skipped rather than misread.
                            if (b.Length < 28) continue;
                            long ver = BitConverter.ToInt64(b, 0);
                            long size = BitConverter.ToInt64(b, 8);
                            long when = BitConverter.ToInt64(b, 16);
                            string from;
                            if (ver == 2)
                            {
                                int n = BitConverter.ToInt32(b, 24);
                                // Version 2 keeps a character count at offset 24. This reads one
                                // character fewer than that count, two bytes each, and never past
                                // the end of the file.
                                from = System.Text.Encoding.Unicode.GetString(b, 28, Math.Min(b.Length - 28, Math.Max(0, n - 1) * 2));
                            }
                            else
                                from = System.Text.Encoding.Unicode.GetString(b, 24, Math.Min(520, b.Length - 24)).TrimEnd('\0');
                            // The data file has the same name with "$I" swapped for "$R".
                            string data = Path.Combine(dir, "$R" + Path.GetFileName(info).Substring(2));
                            if (!File.Exists(data) && !Directory.Exists(data)) continue; // nothing left to restore
                            list.Add(new Item { From = from.TrimEnd('\0'), Data = data, Info = info,
                                When = DateTime.FromFileTime(when), Size = size });
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return list;
        }

        // The entry this program deleted: the exact original path, and of
        // those the one whose time is closest (within five minutes), so
        // that two deletions of one file are not mixed up.
        public static Item Find(List<Item> all, string path, DateTime when)
        {
            // The match must be strictly under 300 seconds apart. The closest one wins, and null
            // comes back when none is close enough.
            return all.Where(x => string.Equals(x.From, path, StringComparison.OrdinalIgnoreCase)
                    && Math.Abs((x.When - when).TotalSeconds) < 300)
                .OrderBy(x => Math.Abs((x.When - when).TotalSeconds)).FirstOrDefault();
        }

        // Back to where it was. { error or null }
        public static string Restore(Item it, out string to)
        {
            to = it.From;
            try
            {
                if (File.Exists(to) || Directory.Exists(to))
                {
                    // Something is already there: keep both rather than overwrite.
                    string dir = Path.GetDirectoryName(to), name = Path.GetFileNameWithoutExtension(to), ext = Path.GetExtension(to);
                    // The tries are "name (restored).ext", then "name (restored 2).ext", and so on
                    // up to 99. If all are taken, the move below throws and its message is
                    // returned.
                    for (int i = 1; i < 100 && (File.Exists(to) || Directory.Exists(to)); i++)
                        to = Path.Combine(dir, name + " (restored" + (i > 1 ? " " + i : "") + ")" + ext);
                }
                // The original folder may be gone since the deletion, so it is made again first.
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                if (Directory.Exists(it.Data)) Directory.Move(it.Data, to);
                else File.Move(it.Data, to);
                try { File.Delete(it.Info); } catch { } // tidy up, it no longer matches an item
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }
    }

    // The same file twice in two places - the easiest copy to find, because
    // the scan already has the sizes. Only bigger ones are looked at: hashing
    // every small file on the drive would take minutes for almost nothing.
    internal static class Twins
    {
        public static List<List<string>> Find(ScanData s, Action<string> progress, Func<bool> cancel)
        {
            var groups = new List<List<string>>();
            // Biggest first, and at most 40 GB of candidates are hashed,
            // so a run finishes.
            var candidates = s.Large.GroupBy(k => k.Value).Where(g => g.Count() > 1).OrderByDescending(g => g.Key).ToList();
            long done = 0, cap = 40L * 1024 * 1024 * 1024;
            foreach (var same in candidates)
            {
                // The cap is only checked between size groups, so the last group can take the
                // total past 40 GB.
                if (cancel() || done > cap) break;
                var byHash = new Dictionary<string, List<string>>();
                foreach (var k in same)
                {
                    if (cancel()) break;
                    if (Safety.Protected(k.Key)) continue;
                    progress(Path.GetFileName(k.Key));
                    string h = Hash(k.Key);
                    if (h == null) continue;
                    // Only files that were actually hashed count toward the cap. Skipped and
                    // unreadable ones add nothing.
                    done += k.Value;
                    List<string> here;
                    if (!byHash.TryGetValue(h, out here)) { here = new List<string>(); byHash[h] = here; }
                    here.Add(k.Key);
                }
                foreach (var g in byHash.Values)
                    if (g.Count() > 1) groups.Add(g);
            }
            return groups;
        }

        static string Hash(string path)
        {
            try
            {
                // FileShare.ReadWrite lets a file that another program has open still be read, and
                // the buffer is 1 MB.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
                using (var sha = System.Security.Cryptography.SHA1.Create())
                    return BitConverter.ToString(sha.ComputeHash(stream));
            }
            catch { return null; }
        }
    }
}
