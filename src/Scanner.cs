/*
 * Scanner builds and maintains the in-memory folder tree behind the disk summary. Run lists every
 * folder with the raw Win32 find API. It folds each folder's totals into its parents, then has
 * ScanData finish the summary. Refresh later patches one folder and its ancestors after a delete
 * or move, so the rest of the tree keeps its numbers. Every path in the tree is kept with a
 * trailing backslash, so a child path is the parent path plus the child's name. Notable, Find and
 * Dominant read the finished tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DiskSpace
{
    // One pass over the disk with FindFirstFileExW + FIND_FIRST_EX_LARGE_FETCH.
    // FindFirstFileEx gives the size and the time with the name.
    internal static class Scanner
    {
        /// <summary>
        /// Level 1 is FindExInfoBasic, so no short name is fetched. Op 0 is a plain name match, and
        /// flag 2 asks for the larger fetch buffer.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr FindFirstFileExW(string name, int level,
            out FIND data, int op, IntPtr filter, int flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool FindNextFileW(IntPtr h, out FIND data);
        [DllImport("kernel32.dll")]
        static extern bool FindClose(IntPtr h);

        /// <summary>
        /// The fields mirror WIN32_FIND_DATAW in declaration order. That order is what lets
        /// marshalling land the attributes, the three FILETIMEs and the high/low size words in the
        /// right fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FIND
        {
            public uint Attr, CreatedLo, CreatedHi, AccessedLo, AccessedHi,
                        WrittenLo, WrittenHi, SizeHigh, SizeLow, R0, R1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string Alt;
        }
        /// <summary>
        /// Holds one listing row so Refresh can close the find handle before it changes the tree.
        /// </summary>
        struct OneFile { public string Name; public long Size; public DateTime W; }

        /// <summary>
        /// FILE_ATTRIBUTE_DIRECTORY and FILE_ATTRIBUTE_REPARSE_POINT.
        /// </summary>
        const uint DIR = 0x10, REPARSE = 0x400;

        // Walk the tree with an explicit stack, skipping junctions.
        public static void Run(ScanData s)
        {
            var t = Stopwatch.StartNew();
            // The root needs its trailing backslash so the "*" pattern and child paths built in
            // Walk come out right.
            string root = s.Root.EndsWith("\\") ? s.Root : s.Root + "\\";
            s.Top = new Node { Name = root };
            Walk(s, s.Top, root, true);
            // Walk only records each folder's own files, so the roll-up must run before Finish
            // reads the tree.
            AddUp(s.Top);
            s.Finish();
            s.Seconds = t.Elapsed.TotalSeconds;
            s.When = DateTime.Now;
        }

        // Walk everything under `start` into `s`.
        internal static void Walk(ScanData s, Node start, string startDir, bool withExt)
        {
            var now = DateTime.Now;
            var yearAgo = now.AddYears(-1);
            var halfYear = now.AddMonths(-6);
            // The Windows-folder test is based on the scan root, not on startDir. A partial walk
            // from Refresh therefore classifies files the same way the full scan did.
            string top = s.Top.Name;
            string winDir = Path.Combine(top, "Windows\\").ToLowerInvariant();
            string downloads = Path.Combine(Environment.GetFolderPath(
                                Environment.SpecialFolder.UserProfile), "Downloads\\").ToLowerInvariant();

            // Each entry pairs a node with its full path ending in a backslash. Because this is a
            // stack, folders are visited depth-first.
            var stack = new Stack<KeyValuePair<Node, string>>();
            stack.Push(new KeyValuePair<Node, string>(start,
                startDir.EndsWith("\\") ? startDir : startDir + "\\"));

            // Counting in months lets AddFile get a file's age with one subtraction.
            int nowMonth = now.Year * 12 + now.Month;

            // Cancel is checked before each folder and after each entry, so a cancelled scan stops
            // partway and leaves a partial tree.
            while (stack.Count > 0 && !s.Cancel)
            {
                var item = stack.Pop();
                Node node = item.Key;
                string dir = item.Value;
                s.NowIn = dir;

                var ld = dir.ToLowerInvariant();
                bool inWin = ld.StartsWith(winDir);
                bool inDownloads = ld.StartsWith(downloads);

                FIND fd;
                // The \\?\ prefix lets paths longer than MAX_PATH be listed.
                IntPtr h = FindFirstFileExW(@"\\?\" + dir + "*", 1, out fd, 0,
                                            IntPtr.Zero, 2);   // FIND_FIRST_EX_LARGE_FETCH
                // A folder that cannot be opened keeps zero files and is flagged rather than
                // aborting the scan.
                if (h == new IntPtr(-1)) { node.Denied = true; continue; }
                try
                {
                    do
                    {
                        string name = fd.Name;
                        // In a do-while, continue jumps to the loop condition, so FindNextFileW
                        // still advances past skipped entries.
                        if (name == "." || name == "..") continue;
                        if ((fd.Attr & DIR) != 0)
                        {
                            // Skipping reparse-point folders keeps linked trees from being counted
                            // twice or looping forever.
                            if ((fd.Attr & REPARSE) != 0) continue;  // junctions & symlinks: skip
                            var kid = new Node { Name = name, Parent = node };
                            node.Kids.Add(kid);   // a list allocates more room as it needs it
                            s.Folders++;
                            stack.Push(new KeyValuePair<Node, string>(kid, dir + name + "\\"));
                            continue;
                        }
                        // For example, SizeHigh 1 and SizeLow 0 give 4 GiB.
                        long size = ((long)fd.SizeHigh << 32) | fd.SizeLow;
                        DateTime w;
                        // FromFileTime throws on times outside DateTime's range; such files are
                        // treated as written now.
                        try { w = DateTime.FromFileTime(((long)fd.WrittenHi << 32) | fd.WrittenLo); }
                        catch { w = now; }
                        AddFile(s, node, dir, name, size, w, inWin, inDownloads,
                                nowMonth, yearAgo, halfYear, withExt);
                    } while (FindNextFileW(h, out fd) && !s.Cancel);
                }
                finally { FindClose(h); }
            }
        }

        // One file counted from a scan row. A download also has to know if it
        // is an installer that has sat around for more than six months.
        internal static void AddFile(ScanData s, Node node, string dir, string n, long size, DateTime w,
            bool inWin, bool inDownloads, int nowMonth, DateTime yearAgo, DateTime halfYear, bool withExt = true)
        {
            // Only the node's own counters change here; parent totals are filled in later by AddUp
            // or by Refresh's own propagation.
            int cat = Cats.Of(n, inWin);
            node.Size += size; node.Files++; node.Cat[cat] += size;
            s.Bytes += size;   s.Files++;    s.Cat[cat] += size; s.CatCount[cat]++;
            if (node.OwnCatN == null) node.OwnCatN = new int[Cats.N];
            node.OwnCatN[cat]++;

            int dot = n.LastIndexOf('.');
            // An extension is at most the dot plus seven characters, so "x.backup" gives ".backup"
            // while a longer tail gives "(none)". With dot > 0, a name that only starts with a
            // dot, like ".profile", also has no extension.
            string ext = dot > 0 && n.Length - dot <= 8 ? n.Substring(dot).ToLowerInvariant() : "(none)";
            // The extension table is for the whole-drive report. A refresh of one
            // folder skips it; the categories already show what kind of files they were.
            long[] e;
            if (withExt)
            {
                if (!s.Ext.TryGetValue(ext, out e)) { e = new long[2]; s.Ext[ext] = e; }
                e[0] += size; e[1]++;
            }

            // Age is in calendar months, not days: a file written last month is age 1 even if it
            // is a day old. Future timestamps give a negative age and skip the month figures.
            int age = nowMonth - (w.Year * 12 + w.Month);
            if (age >= 0 && age < 12)
            {
                s.Month[age] += size;
                if (node.OwnMonth == null) node.OwnMonth = new long[12];
                node.OwnMonth[age] += size;
                // Month candidates start at 1 MiB, and which are kept is left to OfferMonth.
                if (size >= 1048576) s.OfferMonth(age, new BigFile { Path = dir + n, Size = size, Changed = w, Cat = cat });
            }
            // The thresholds are 1 GiB for a big file, 8 MiB for the Large list and 50 MiB for
            // Offer.
            if (size >= 1073741824) { s.BigCount++; node.Big++;
                                      if (w < yearAgo) { s.OldBig++; node.OwnOldBig++; } }
            if (size >= 8L << 20) s.Large.Add(new KeyValuePair<string, long>(dir + n, size));
            // The installer total counts every match, but only the first 400 are kept in the list.
            if (inDownloads && w < halfYear && (ext == ".exe" || ext == ".msi"))
            {
                s.OldInstallers += size;
                if (s.Installers.Count < 400) s.Installers.Add(new BigFile { Path = dir + n, Size = size, Changed = w, Cat = cat });
            }
            if (size >= 50L << 20) s.Offer(new BigFile { Path = dir + n, Size = size, Changed = w, Cat = cat });
            s.Names.Add(node, n, size, w);     // size + when, so filtering by date or size
                                               // re-tests the files in memory
            s.ProgressBytes = s.Bytes; s.ProgressFiles = s.Files;
        }

        // Push sizes up from file-bearing folders. Build the full list in one pass
        // down, then fold each folder into its parent in the other.
        internal static void AddUp(Node top)
        {
            // A node is added before any of its children, because children are pushed only once
            // their parent is popped.
            var all = new List<Node>();
            var st = new Stack<Node>();
            st.Push(top);
            while (st.Count > 0)
            {
                var n = st.Pop();
                all.Add(n);
                foreach (var k in n.Kids) st.Push(k);
            }
            for (int i = all.Count - 1; i >= 0; i--)          // children are appended after their parent
            {
                var n = all[i];
                if (n.Parent == null) continue;
                // Folding from the end of the list means each child already holds its whole
                // subtree before it is added to its parent. The +1 counts the child folder itself.
                n.Parent.Size += n.Size; n.Parent.Files += n.Files; n.Parent.Folders += n.Folders + 1;
                for (int c = 0; c < Cats.N; c++) n.Parent.Cat[c] += n.Cat[c];
            }
            // The children are kept sorted largest first. Notable relies on Kids[0] being the
            // biggest child.
            foreach (var n in all) n.Kids.Sort((a, b) => b.Size.CompareTo(a.Size));
        }

        // ---- Refresh one folder after a delete or a move ------------------------
        // Everything else keeps its numbers; this only pulls out what was removed
        // (or makes room for what arrived) and walks the changed folder fresh.

        // out of the scan's running totals (a folder, after its subtree was unhooked)
        static void OwnOut(ScanData s, Node n)
        {
            // These per-node counts are never rolled up, so every node of a removed subtree must
            // be visited. Sizes and category bytes are handled by the callers through the
            // rolled-up figures.
            if (n.OwnCatN != null) for (int c = 0; c < Cats.N; c++) s.CatCount[c] -= n.OwnCatN[c];
            if (n.OwnMonth != null) for (int m = 0; m < 12; m++) s.Month[m] -= n.OwnMonth[m];
            s.BigCount -= n.Big;
            s.OldBig -= n.OwnOldBig;
        }

        // keep the summary's lists from pointing at what has just been changed
        static void DropLists(ScanData s, Func<string, bool> match)
        {
            s.Biggest.RemoveAll(f => match(f.Path));
            foreach (var l in s.MonthTop) l.RemoveAll(f => match(f.Path));
            // ToList takes a snapshot so Installers can be changed while the matches are looped
            // over. The running installer total falls with each entry removed.
            foreach (var f in s.Installers.Where(f => match(f.Path)).ToList())
            { s.OldInstallers -= f.Size; s.Installers.Remove(f); }
            s.Large.RemoveAll(f => match(f.Key));
        }

        // A folder pulled out of the tree: every size above it falls by its own,
        // the totals fall by its own, and nothing under it keeps a count.
        static void Sub(ScanData s, Node top)
        {
            // Only the subtree's root is subtracted from each ancestor, because its Size already
            // includes everything below it.
            for (var a = top.Parent; a != null; a = a.Parent)
            {
                a.Size -= top.Size; a.Files -= top.Files; a.Folders -= top.Folders + 1;
                for (int c = 0; c < Cats.N; c++) a.Cat[c] -= top.Cat[c];
            }
            s.Bytes -= top.Size; s.Files -= top.Files; s.Folders -= top.Folders + 1;
            for (int c = 0; c < Cats.N; c++) s.Cat[c] -= top.Cat[c];
            var st = new Stack<Node>(); st.Push(top);
            while (st.Count > 0)
            {
                var n = st.Pop();
                OwnOut(s, n);
                foreach (var k in n.Kids) st.Push(k);
            }
            // The trailing backslash keeps a sibling such as "Data2" from matching a removed
            // "Data".
            string p = top.FullPath().TrimEnd('\\') + "\\";
            DropLists(s, f => f.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        }

        // Re-read one folder after something in it (or a folder of its own) was
        // deleted or moved away. Returns false to fall back on a full scan.
        public static bool Refresh(ScanData s, string dir)
        {
            if (s == null || s.Top == null || string.IsNullOrEmpty(dir)) return false;
            // A folder missing from the tree is handled by refreshing its nearest parent instead.
            Node n = Find(s, dir);
            if (n == null)
            {
                string up = dir.TrimEnd('\\');
                // The climb stops at a drive root such as "C:\", so the recursion always ends.
                string par = up.Length > 3 ? Path.GetDirectoryName(up) : null;
                return par != null && par.Length >= 2 && Refresh(s, par);
            }
            string folder = n.FullPath();
            if (!folder.EndsWith("\\")) folder += "\\";
            var ones = new List<OneFile>();
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            FIND fi;
            IntPtr h = FindFirstFileExW(@"\\?\" + folder + "*", 1, out fi, 0, IntPtr.Zero, 2);
            if (h == new IntPtr(-1))
            {
                // The folder itself is gone, so its whole subtree is unhooked. A folder that
                // exists but cannot be read falls back to a full scan.
                if (n.Parent != null && !Directory.Exists(folder)) { Sub(s, n); n.Parent.Kids.Remove(n); Resort(n.Parent); return true; }
                return false;
            }
            try
            {
                do
                {
                    string nm = fi.Name;
                    if (nm == "." || nm == "..") continue;
                    if ((fi.Attr & DIR) != 0) { if ((fi.Attr & REPARSE) == 0) dirs.Add(nm); continue; }
                    DateTime w;
                    try { w = DateTime.FromFileTime(((long)fi.WrittenHi << 32) | fi.WrittenLo); }
                    catch { w = DateTime.Now; }
                    ones.Add(new OneFile { Name = nm, Size = ((long)fi.SizeHigh << 32) | fi.SizeLow, W = w });
                }
                while (FindNextFileW(h, out fi));
            }
            finally { FindClose(h); }
            long osz = n.Size; int ofi = n.Files;
            var oc = (long[])n.Cat.Clone();
            // The rolled-up figures minus the children's give just the files directly in this
            // folder. Those are what this step takes back out before the files are re-added.
            foreach (var k in n.Kids) { osz -= k.Size; ofi -= k.Files; for (int c = 0; c < Cats.N; c++) oc[c] -= k.Cat[c]; }
            for (var a = n; a != null; a = a.Parent)
            {
                a.Size -= osz; a.Files -= ofi;
                for (int c = 0; c < Cats.N; c++) a.Cat[c] -= oc[c];
            }
            s.Bytes -= osz; s.Files -= ofi;
            for (int c = 0; c < Cats.N; c++) s.Cat[c] -= oc[c];
            OwnOut(s, n);
            // Clearing the own counters lets AddFile rebuild them from the new listing.
            n.OwnCatN = null; n.OwnMonth = null; n.Big = 0; n.OwnOldBig = 0;
            string me = folder.TrimEnd('\\');
            // Only entries whose parent folder is this one are dropped, because subfolder entries
            // stay valid.
            DropLists(s, f => string.Equals(Path.GetDirectoryName(f).TrimEnd('\\'), me, StringComparison.OrdinalIgnoreCase));
            var now = DateTime.Now;
            int nowMonth = now.Year * 12 + now.Month;
            string winDir = Path.Combine(s.Top.Name, "Windows\\").ToLowerInvariant();
            string downloads = Path.Combine(Environment.GetFolderPath(
                                Environment.SpecialFolder.UserProfile), "Downloads\\").ToLowerInvariant();
            bool inWin = folder.ToLowerInvariant().StartsWith(winDir);
            bool inDownloads = folder.ToLowerInvariant().StartsWith(downloads);
            // These are captured after the old files were removed, so the difference after AddFile
            // is exactly the re-added bytes for the ancestors.
            long nsz = n.Size; int nfi = n.Files;
            var noc = (long[])n.Cat.Clone();
            // withExt is false here, so the extension table is left unchanged.
            foreach (var f in ones) AddFile(s, n, folder, f.Name, f.Size, f.W, inWin, inDownloads, nowMonth, now.AddYears(-1), now.AddMonths(-6), false);
            for (var a = n.Parent; a != null; a = a.Parent)
            {
                a.Size += n.Size - nsz; a.Files += n.Files - nfi;
                for (int c = 0; c < Cats.N; c++) a.Cat[c] += n.Cat[c] - noc[c];
            }
            // A subfolder missing from the new listing is pulled out with its whole subtree.
            // Subfolders still present keep their old numbers and are not re-walked.
            foreach (var k in n.Kids.Where(k => !dirs.Contains(k.Name)).ToList()) { Sub(s, k); n.Kids.Remove(k); }
            foreach (var x in dirs.Where(x => !n.Kids.Any(k => string.Equals(k.Name, x, StringComparison.OrdinalIgnoreCase))).ToList())
            {
                var kid = new Node { Name = x, Parent = n };
                n.Kids.Add(kid);
                s.Folders++;
                // s.Folders counts the new folder here, while Walk counts its descendants.
                Walk(s, kid, folder + x, false);
                var all = new List<Node>();
                var st = new Stack<Node>(); st.Push(kid);
                while (st.Count > 0) { var q = st.Pop(); all.Add(q); foreach (var k in q.Kids) st.Push(k); }
                // Stopping at index 1 leaves the new folder itself out; its totals reach n and the
                // ancestors in the loop below.
                for (int i = all.Count - 1; i >= 1; i--)
                {
                    var q = all[i];
                    q.Parent.Size += q.Size; q.Parent.Files += q.Files; q.Parent.Folders += q.Folders + 1;
                    for (int c = 0; c < Cats.N; c++) q.Parent.Cat[c] += q.Cat[c];
                }
                foreach (var q in all) q.Kids.Sort((a, b) => b.Size.CompareTo(a.Size));
                for (var a = n; a != null; a = a.Parent)
                {
                    // The ancestor loop starts at n, since the new folder's figures are not yet in
                    // n itself.
                    a.Size += kid.Size; a.Files += kid.Files; a.Folders += kid.Folders + 1;
                    for (int c = 0; c < Cats.N; c++) a.Cat[c] += kid.Cat[c];
                }
            }
            Resort(n);
            s.Finish();
            return true;
        }

        static void Resort(Node n)
        {
            // Sizes changed along the whole chain up to the root, so every level is re-sorted to
            // keep Kids largest-first.
            for (var c = n; c != null; c = c.Parent) c.Kids.Sort((a, b) => b.Size.CompareTo(a.Size));
        }
        // ---- Where space is pooling ---------------------------------------------------

        public static List<Node> Notable(ScanData s, int count)
        {
            var hits = new List<Node>();
            var stack = new Stack<Node>();
            stack.Push(s.Top);
            // The floor is 1 MiB or a thousandth of the drive, whichever is larger. For example, a
            // 500 GB scan only considers folders of 500 MB and up.
            long min = Math.Max(1L << 20, s.Top.Size / 1000);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                if (n != s.Top && n.Size >= min) hits.Add(n);
                // Folders at depth 7 can still be picked, but nothing below them is explored.
                if (n.Depth >= 7) continue;
                // A folder below the floor is pruned with its subtree, because rolled-up sizes
                // never grow going down.
                foreach (var k in n.Kids) if (k.Size >= min) stack.Push(k);
            }
            hits.Sort((a, b) => b.Size.CompareTo(a.Size));
            var keep = new List<Node>();
            foreach (var n in hits)
            {
                // For example, a 10 GB folder whose biggest child holds 8 GB is skipped, since 80%
                // is over the 70% cut. The child then stands for that space on its own.
                if (n.Kids.Count > 0 && n.Kids[0].Size >= n.Size * 0.7) continue;  // one subfolder explains it all
                bool overlap = false;
                foreach (var k in keep)
                    if (n.IsUnder(k) || k.IsUnder(n)) { overlap = true; break; }
                if (overlap) continue;
                keep.Add(n);
                if (keep.Count >= count) break;
            }

            return keep;
        }

        // ---- Tree helpers -------------------------------------------------------------

        public static Node Find(ScanData s, string path)
        {
            // Paths are matched one segment at a time, ignoring case. The root path itself returns
            // Top.
            if (s == null || s.Top == null) return null;
            string root = s.Top.Name.TrimEnd('\\');
            path = path.TrimEnd('\\');
            // A path outside the scanned root has no node.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
            Node cur = s.Top;
            string rest = path.Substring(root.Length);
            foreach (var part in rest.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Node next = null;
                foreach (var k in cur.Kids)
                    if (string.Equals(k.Name, part, StringComparison.OrdinalIgnoreCase)) { next = k; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        /// <summary>
        /// Returns the index of the category with the most bytes.
        /// </summary>
        public static int Dominant(Node n)
        {
            int best = 7; long bv = -1;
            // The comparison is strict, so a tie goes to the lower index. The default of 7 is
            // returned only when no entry exceeds -1.
            for (int i = 0; i < Cats.N; i++) if (n.Cat[i] > bv) { bv = n.Cat[i]; best = i; }
            return best;
        }

    }
}
