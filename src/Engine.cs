/*
 * Reads an NTFS drive's file index straight off the volume and turns it into the same folder tree
 * that a live scan gives. It also keeps small text records of folder sizes, so that two scans
 * about a week apart can be set side by side. Read opens the volume, finds the index from the boot
 * sector and record 0, and passes every record through Fix and Parse into one MftData. Build takes
 * that MftData, links named folders to their parents starting from record 5, and hands each file
 * to Scanner.AddFile. Save writes one record per scan, and Compare loads the newest record and an
 * older one and lists the folders that grew or shrank the most.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace DiskSpace
{
    // ---- The drive index -----------------------------------------------
    // Every NTFS volume keeps a list of every file on it - the MFT. We read
    // that list straight off the disk in one long stream instead of asking
    // Windows about each file one at a time. Only an administrator may open
    // the drive like this.
    public static class MftScanner
    {
        /// <summary>
        /// These are plain kernel32 calls: one opens the volume itself, and the other two move to a
        /// byte offset on it and read a block from there.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share,
            IntPtr sec, uint disp, uint flags, IntPtr tmpl);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFilePointerEx(Microsoft.Win32.SafeHandles.SafeFileHandle h, long dist, IntPtr newPos, uint method);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadFile(Microsoft.Win32.SafeHandles.SafeFileHandle h, byte[] buf, int n, out int read, IntPtr ov);

        /// <summary>
        /// This is false when the check itself throws, as well as when the user is not in the
        /// Administrators group.
        /// </summary>
        public static bool IsAdmin
        {
            get
            {
                try
                {
                    return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
                        .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Only the first two characters of the root, such as "C:", are used to name the drive. Any
        /// failure, such as a drive that is not ready, gives false.
        /// </summary>
        public static bool IsNtfs(string root)
        {
            try { return string.Equals(new System.IO.DriveInfo(root.Substring(0, 2)).DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Seeks to an absolute byte offset and reads exactly n bytes. A failed seek, a failed read
        /// or a short read all throw, and the message carries the last Win32 error.
        /// </summary>
        static void ReadAt(Microsoft.Win32.SafeHandles.SafeFileHandle h, long off, byte[] buf, int n)
        {
            int read;
            if (!SetFilePointerEx(h, off, IntPtr.Zero, 0) || !ReadFile(h, buf, n, out read, IntPtr.Zero) || read < n)
                throw new System.IO.IOException("could not read the drive (error " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ")");
        }
        static ushort U16(byte[] b, int p) { return BitConverter.ToUInt16(b, p); }
        static uint U32(byte[] b, int p) { return BitConverter.ToUInt32(b, p); }
        static long I64(byte[] b, int p) { return BitConverter.ToInt64(b, p); }

        // A damaged sector looks like a broken record: the pieces stored at
        // the end of each sector do not match. Check for that and repair it.
        static bool Fix(byte[] b, int p, int rec)
        {
            if (U32(b, p) != 0x454C4946) return false;          // "FILE"
            // off is where the saved sector-end values start, and num counts them, with the first
            // being the signature that every sector end must hold.
            int off = U16(b, p + 4), num = U16(b, p + 6);
            if (num < 2 || off + num * 2 > rec) return false;
            // per is the sector length inside the record. With rec 1024 and num 3, per is 512, so
            // the ends at bytes 510 and 1022 are checked and then given back their saved values.
            int per = rec / (num - 1);
            ushort sig = U16(b, p + off);
            for (int i = 1; i < num; i++)
            {
                int end = p + i * per - 2;
                if (end + 2 > p + rec) break;
                if (U16(b, end) != sig) return false;
                b[end] = b[p + off + i * 2];
                b[end + 1] = b[p + off + i * 2 + 1];
            }
            return true;
        }

        // The attribute tells us where the index itself lives on the disk -
        // it is not stored in one place, so we read its list of pieces.
        static List<long[]> MftRuns(byte[] b, int rec, out long dataSize)
        {
            dataSize = 0;
            // Attributes start at the offset stored at 20. The used length at 24 is capped at the
            // record size, so a bad value can never send the walk past the buffer.
            int pos = U16(b, 20), end = Math.Min(rec, (int)U32(b, 24));
            while (pos + 16 <= end)
            {
                uint t = U32(b, pos);
                if (t == uint.MaxValue) break;
                int len = (int)U32(b, pos + 4);
                if (len <= 0 || pos + len > end) break;
                // Only the attribute of type 0x80 that has no name and is stored outside the
                // record carries the list of places where the index lives.
                if (t == 0x80 && b[pos + 9] == 0 && b[pos + 8] == 1)
                {
                    dataSize = I64(b, pos + 48);
                    int p = pos + U16(b, pos + 32), stop = pos + len;
                    long at = 0;
                    var runs = new List<long[]>();
                    while (p < stop && b[p] != 0)
                    {
                        // The low four bits of each run header give how many bytes hold the run
                        // length, and the high four bits give how many bytes hold the jump. A
                        // header of 0x31 means a 1-byte length followed by a 3-byte jump.
                        int head = b[p++], lenSize = head & 0xF, offSize = head >> 4;
                        long runLen = 0, runOff = 0;
                        for (int i = 0; i < lenSize; i++) { runLen |= (long)b[p + i] << (8 * i); }
                        p += lenSize;
                        // A run with no jump has no place on the disk, and the code does not
                        // follow such runs, so the whole list is refused.
                        if (offSize == 0) return null;
                        for (int i = 0; i < offSize; i++) { runOff |= (long)b[p + i] << (8 * i); }
                        if ((b[p + offSize - 1] & 0x80) != 0 && offSize < 8)
                            runOff |= (long)-1 << (8 * offSize);          // negative jump
                        p += offSize;
                        // Each jump is counted from the start of the run before it. Adding it to
                        // at gives the absolute cluster, so a list of jumps 100 and then -20 gives
                        // runs at clusters 100 and 80.
                        at += runOff;
                        runs.Add(new[] { at, runLen });
                    }
                    return runs;
                }
                pos += len;
            }
            return null;
        }

        // One record: the file's name, its parent folder, its size, whether
        // it is a folder, and its date. An entry can have several names (a
        // short one and a long one), so the long one is kept.
        static void Parse(byte[] b, int p, int rec, int idx, MftData m, byte[] rank)
        {
            if (!Fix(b, p, rec)) return;
            int flags = U16(b, p + 22);
            if ((flags & 1) == 0) return;                       // empty slot
            // The low 48 bits give the base record. When they are non-zero, this record only holds
            // spill-over attributes, and its name and size are credited to that base record
            // instead.
            long baseRef = I64(b, p + 32) & 0xFFFFFFFFFFFFL;
            int id = baseRef == 0 ? idx : (int)baseRef;
            if (id < 0 || id >= m.Count) return;
            // The in-use and folder bits are taken only from base records, so a spill-over record
            // never marks another entry.
            if (baseRef == 0)
            {
                m.Flags[idx] |= 1;
                if ((flags & 2) != 0) m.Flags[idx] |= 2;
            }
            int pos = p + U16(b, p + 20), end = p + Math.Min(rec, (int)U32(b, p + 24));
            while (pos + 16 <= end)
            {
                uint t = U32(b, pos);
                if (t == uint.MaxValue) return;
                int len = (int)U32(b, pos + 4);
                if (len <= 0) break;
                if (pos + len > end) return;
                byte nonResident = b[pos + 8], nameLen = b[pos + 9];
                if (t == 0x10 && nonResident == 0 && baseRef == 0)
                {
                    int q = pos + U16(b, pos + 20);
                    m.Time[idx] = I64(b, q + 8);
                    // Bit 4 marks a reparse point, and Build later refuses to walk through any
                    // folder that has it.
                    if ((U32(b, q + 32) & 0x400) != 0) m.Flags[idx] |= 4;     // a reparse point: never walk in
                }
                else if (t == 0x30 && nonResident == 0)
                {
                    int q = pos + U16(b, pos + 20);
                    byte ns = b[q + 65];
                    byte r = ns == 1 || ns == 3 ? (byte)3 : (ns == 0 ? (byte)2 : (byte)1);   // Win32 beats POSIX beats DOS
                    // rank keeps the best namespace seen so far for each entry. A later name
                    // replaces the kept one only when its rank is strictly higher, so the first of
                    // two equal names is the one kept.
                    if (r > rank[id])
                    {
                        rank[id] = r;
                        m.Parent[id] = I64(b, q) & 0xFFFFFFFFFFFFL;
                        m.Name[id] = Encoding.Unicode.GetString(b, q + 66, b[q + 64] * 2);
                        m.Flags[id] |= 8;
                    }
                }
                else if (t == 0x80 && nameLen == 0)
                {
                    // A resident value gives its length at 16. A non-resident value gives its real
                    // size at 48, and the code reads it only from the piece that starts at
                    // position 0 of the file.
                    if (nonResident == 0) { m.Size[id] = U32(b, pos + 16); }
                    else if (I64(b, pos + 16) == 0) m.Size[id] = I64(b, pos + 48);
                }
                pos += len;
            }
        }

        public static MftData Read(string root, ScanData progress)
        {
            // 0x80000000 asks for read access, and 3 as the creation setting opens only a volume
            // that already exists. Sharing is open so that Windows can go on using the drive.
            using (var h = CreateFile(@"\\.\" + root.Substring(0, 2), 0x80000000u, 3 /*share read+write*/, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if (h.IsInvalid) throw new System.IO.IOException("Windows did not allow reading the drive index (error " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ")");
                var boot = new byte[4096];
                ReadAt(h, 0, boot, 4096);
                if (Encoding.ASCII.GetString(boot, 3, 4) != "NTFS") throw new System.IO.IOException("this drive is not NTFS");
                int bps = U16(boot, 11);
                long clus = (long)bps * boot[13];
                long first = I64(boot, 48);
                sbyte recClusters = (sbyte)boot[64];
                // A positive byte counts clusters per record. A negative one gives the size as a
                // power of two, so -10 gives 1 << 10, which is 1024 bytes.
                int rec = recClusters > 0 ? (int)(recClusters * clus) : 1 << -recClusters;

                // At least one whole sector is read, because raw volume reads must come in
                // sector-sized pieces.
                var r0 = new byte[Math.Max(rec, bps)];
                ReadAt(h, first * clus, r0, r0.Length);
                if (!Fix(r0, 0, rec)) throw new System.IO.IOException("the drive index looks damaged");
                long dataSize;
                var runs = MftRuns(r0, rec, out dataSize);
                if (runs == null || dataSize <= 0) throw new System.IO.IOException("the drive index could not be located");
                long covered = 0;
                foreach (var rn in runs) covered += rn[1] * clus;
                // The runs must together reach the index's stated size. If they fall short,
                // records beyond the last run would be missed.
                if (covered < dataSize) throw new System.IO.IOException("the drive index is in too many pieces");

                // Records are numbered in the order they are read across the runs, and count stops
                // the reading at the end of the index's data even when the last cluster runs on
                // past it.
                int count = (int)(dataSize / rec);
                var m = new MftData(count);
                var rank = new byte[count];
                const int chunkMax = 4 * 1024 * 1024;
                // Reads are 4 MiB cut down to whole clusters, but never smaller than one record.
                // With 4096-byte clusters this gives exactly 4194304 bytes.
                int aligned = (int)Math.Max(rec, chunkMax / clus * clus);
                var buf = new byte[aligned];
                long done = 0;
                foreach (var rn in runs)
                {
                    long at = rn[0] * clus, left = rn[1] * clus;
                    while (left > 0 && done < count)
                    {
                        int take = (int)Math.Min(aligned, left);
                        ReadAt(h, at, buf, take);
                        at += take; left -= take;
                        // Only whole records inside the block are parsed. Any part-record left at
                        // the end of a block is dropped.
                        int whole = take / rec;
                        for (int k = 0; k < whole && done < count; k++, done++)
                            Parse(buf, k * rec, rec, (int)done, m, rank);
                        if (progress != null) { progress.ProgressFiles = done; progress.NowIn = "the drive index"; }
                    }
                }
                return m;
            }
        }

        // Turn the index into a folder tree with its files, the same as a
        // live scan gives - top folders and biggest files.
        public static void Build(ScanData s, MftData m)
        {
            var sw = Stopwatch.StartNew();
            var now = DateTime.Now;
            var yearAgo = now.AddYears(-1);
            var halfAgo = now.AddMonths(-6);
            int nowMonths = now.Year * 12 + now.Month;
            // The root always ends with a backslash, so that joining names onto it gives valid
            // paths.
            string root = s.Root.EndsWith("\\") ? s.Root : s.Root + "\\";
            string winLow = System.IO.Path.Combine(root, "Windows\\").ToLowerInvariant();
            string dlLow = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads\\").ToLowerInvariant();

            int n = m.Count;
            // The walk below treats record 5 as the drive's root folder, so an index too short to
            // hold record 5 is refused.
            if (n <= 5) throw new System.IO.IOException("empty index");

            // Build each folder by walking back up its parents. The folders
            // on the way share the fate of the first one already looked at.
            s.Top = new Node { Name = root };
            var nodes = new Node[n];
            var paths = new string[n];
            var state = new byte[n];        // 0 not looked at, 1 build it, 2 skip
            var place = new byte[n];        // 1 windows folder, 2 downloads
            nodes[5] = s.Top; paths[5] = root; state[5] = 1;
            var stack = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // A walk starts only from an in-use folder that no earlier walk has settled. The
                // walk climbs parents until it meets a record that is already settled.
                if ((m.Flags[i] & 3) != 3 || state[i] != 0) continue;
                stack.Clear();
                int c = i;
                while (c >= 0 && c < n && state[c] == 0)
                {
                    // A climb stops and marks the record as skipped when the record is not an
                    // in-use named folder, is a reparse point, is one of the first 16 reserved
                    // records, or is more than 4000 levels deep, which guards against parent
                    // loops. Record 5 is already settled, so reaching it also ends the climb.
                    if ((m.Flags[c] & 11) != 11 || (m.Flags[c] & 4) != 0 || c < 16 || stack.Count > 4000) { state[c] = 2; break; }
                    stack.Add(c);
                    c = (int)m.Parent[c];
                }
                // The settled record at the top of the climb decides the outcome for everything on
                // the stack. A parent outside the index counts as skipped.
                byte fate = (c >= 0 && c < n) ? state[c] : (byte)2;
                // The stack is walked from the end so that each folder's parent is built before
                // the folder itself.
                for (int k = stack.Count - 1; k >= 0; k--)
                {
                    int f = stack[k];
                    if (fate != 1) { state[f] = 2; continue; }
                    int par = (int)m.Parent[f];
                    var nd = new Node { Name = m.Name[f], Parent = nodes[par] };
                    nodes[par].Kids.Add(nd);
                    nodes[f] = nd;
                    paths[f] = paths[par] + m.Name[f] + "\\";
                    s.Folders++;
                    state[f] = 1;
                    var low = paths[f].ToLowerInvariant();
                    // Each folder is tagged by its lower-case path: 1 means it lies under the
                    // drive's Windows folder, and 2 means it lies under the user's Downloads
                    // folder.
                    place[f] = (byte)((low.StartsWith(winLow) ? 1 : 0) | (low.StartsWith(dlLow) ? 2 : 0));
                }
            }

            for (int i = 16; i < n; i++)
            {
                // The first 16 reserved records are passed over, and so is any file whose parent
                // folder was not built.
                if ((m.Flags[i] & 11) != 9) continue;           // a file in use, with a name
                int par = (int)m.Parent[i];
                if (par < 0 || par >= n || state[par] != 1) continue;
                DateTime changed;
                // A missing or out-of-range timestamp falls back to the current time, so every
                // file still gets a date.
                try { changed = m.Time[i] > 0 ? DateTime.FromFileTime(m.Time[i]) : now; } catch { changed = now; }
                Scanner.AddFile(s, nodes[par], paths[par], m.Name[i], m.Size[i], changed,
                    (place[par] & 1) != 0, (place[par] & 2) != 0,
                    nowMonths, yearAgo, halfAgo, true);
            }
            Scanner.AddUp(s.Top);
            s.Finish();
            s.Seconds = sw.Elapsed.TotalSeconds;
            s.When = DateTime.Now;
        }
    }

    // ---- the record of how a drive changes over time ---------------------
    // We set down how much of every sizeable folder there is. When she asks
    // what has grown, we set the latest record beside one from about a
    // week before.
    public static class Snapshots
    {
        /// <summary>
        /// Records are kept in a snapshots folder under the app's data folder. Each file name
        /// starts with the drive letter.
        /// </summary>
        static string Dir { get { return Path.Combine(App.DataDir, "snapshots"); } }

        public static void Save(ScanData s, string letter, long used)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var buf = new StringBuilder();
                // The header line holds the time in ticks, the used space and the scanned byte
                // total, with tabs between them. Load and Compare both expect this layout.
                buf.Append("#\t").Append(DateTime.Now.Ticks).Append('\t').Append(used).Append('\t').Append(s.Bytes).Append("\r\n");
                var stack = new Stack<Node>();
                foreach (var k in s.Top.Kids) stack.Push(k);
                while (stack.Count > 0)
                {
                    var d = stack.Pop();
                    // Folders under 32 MiB are not written and not walked into. Below depth 5,
                    // child folders are not walked into either.
                    if (d.Size < 32L << 20) continue;
                    buf.Append(d.FullPath()).Append('\t').Append(d.Size).Append("\r\n");
                    if (d.Depth < 5) foreach (var c in d.Kids) stack.Push(c);
                }
                // The time in the file name has a fixed width, so sorting the names also sorts the
                // files by time.
                File.WriteAllText(Path.Combine(Dir, letter.Substring(0, 1) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt"),
                    buf.ToString(), Encoding.UTF8);
                var old = Directory.GetFiles(Dir, letter.Substring(0, 1) + "_*.txt");
                Array.Sort(old);
                // Only the newest 20 records for this drive letter are kept. A file that cannot be
                // deleted is left in place without any error.
                for (int i = 0; i < old.Length - 20; i++) { try { File.Delete(old[i]); } catch { } }
            }
            catch (Exception ex) { App.Log("snapshot: " + ex.Message); }
        }

        class Snap { public DateTime When; public long Used, Bytes; public Dictionary<string, long> Sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase); }
        static Snap Load(string f)
        {
            var s = new Snap();
            foreach (var line in File.ReadAllLines(f, Encoding.UTF8))
            {
                var bits = line.Split('\t');
                // A header line has at least four fields. A folder line must have exactly two
                // fields, and a size that cannot be read is skipped.
                if (bits.Length >= 4 && bits[0] == "#") { s.When = new DateTime(long.Parse(bits[1])); s.Used = long.Parse(bits[2]); s.Bytes = long.Parse(bits[3]); }
                else if (bits.Length == 2) { long v; if (long.TryParse(bits[1], out v)) s.Sizes[bits[0]] = v; }
            }
            return s;
        }

        static Dictionary<string, object> Row(string path, long then, long now)
        {
            // The name is the last part of the path with any trailing backslash removed. A path
            // with no backslash is used as the name unchanged.
            var t = path.TrimEnd('\\'); int cut = t.LastIndexOf('\\');
            return new Dictionary<string, object> { { "path", path }, { "name", cut < 0 ? path : path.Substring(cut + 1) }, { "then", then }, { "now", now }, { "delta", now - then } };
        }

        public static Dictionary<string, object> Compare(string letter)
        {
            var o = new Dictionary<string, object> { {"type","changes"}, {"drive",letter} };
            try
            {
                var files = Directory.Exists(Dir) ? Directory.GetFiles(Dir, letter.Substring(0,1) + "_*.txt") : new string[0];
                Array.Sort(files);
                o["count"] = files.Length;
                var hist = new List<Dictionary<string, object>>();
                foreach (var f in files)
                {
                    // Every record's header goes into a history of used space for a chart. A
                    // record that cannot be read is left out of the history.
                    try { var h = File.ReadLines(f, Encoding.UTF8).First().Split('\t'); if (h[0] == "#") hist.Add(new Dictionary<string, object> { { "t", new DateTime(long.Parse(h[1])).ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture) }, { "used", long.Parse(h[2]) } }); } catch { }
                }
                o["history"] = hist;
                if (files.Length < 2) { o["none"] = true; return o; }
                var now = Load(files[files.Length - 1]);
                Snap then = null;
                // The search walks back from the newest record to the first one that is at least
                // six days older. When none is that old, the oldest record is used.
                for (int i = files.Length - 2; i >= 0; i--)
                {
                    var s = Load(files[i]);
                    then = s;
                    if (s.When <= now.When.AddDays(-6)) break;
                }
                o["since"] = then.When.ToString("d MMM yyyy, h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
                o["days"] = Math.Round((now.When - then.When).TotalDays, 1);
                o["usedThen"] = then.Used; o["usedNow"] = now.Used;
                var delta = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                // A folder found only in the newest record counts its whole size as growth. One
                // found only in the older record counts its whole size as a loss.
                foreach (var k in now.Sizes) { long was; then.Sizes.TryGetValue(k.Key, out was); delta[k.Key] = k.Value - was; }
                foreach (var k in then.Sizes) { if (!now.Sizes.ContainsKey(k.Key)) delta[k.Key] = -k.Value; }
                o["grew"] = Pick(delta, now, then, 1);
                o["shrank"] = Pick(delta, now, then, -1);
            }
            catch (Exception ex) { o["error"] = ex.Message; }
            return o;
        }

        // Drop any folder whose parent has changed by nearly as much, so we
        // show where something came from rather than every way down to it.
        static List<Dictionary<string, object>> Pick(Dictionary<string, long> delta, Snap now, Snap then, int sign)
        {
            var kids = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in delta.Keys)
            {
                // Children are grouped by the part of the path before the last backslash. Keys
                // whose last backslash is at position 2 or earlier are not given a parent.
                int cut = k.LastIndexOf('\\'); if (cut <= 2) continue;
                var par = k.Substring(0, cut);
                List<string> list; if (!kids.TryGetValue(par, out list)) kids[par] = list = new List<string>();
                list.Add(k);
            }
            var rows = new List<Dictionary<string, object>>();
            // Only changes of at least 50 MiB in the chosen direction are listed, biggest first.
            foreach (var kv in delta.Where(d => d.Value * sign >= 50L << 20).OrderByDescending(d => d.Value * sign))
            {
                bool dup = false;
                List<string> same;
                // A folder is dropped when any child changed by at least 70% as much. If a folder
                // grew 1000 MB and one subfolder grew 800 MB, then 800 is at least 700, so only
                // the subfolder is shown.
                if (kids.TryGetValue(kv.Key, out same)) foreach (var sub in same) if (delta[sub] * sign >= kv.Value * sign * 0.7) { dup = true; break; }
                if (dup) continue;
                long was, isNow; then.Sizes.TryGetValue(kv.Key, out was); now.Sizes.TryGetValue(kv.Key, out isNow);
                rows.Add(Row(kv.Key, was, isNow));
                // At most 14 rows are returned for each direction.
                if (rows.Count >= 14) break;
            }
            return rows;
        }
    }

}
