using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DiskSpace
{
    // ------------------------------------------------------------
    //  Kinds of file
    // ------------------------------------------------------------
    internal static class Cats
    {
        /// <summary>
        /// N must equal the length of Names. Of relies on 6 being Windows and 7 being Other.
        /// </summary>
        public const int N = 8;
        public static readonly string[] Names = { "Videos", "Pictures", "Music", "Documents", "Apps and games", "Archives", "Windows", "Other" };
        static readonly Dictionary<string, int> Map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        static Cats()
        {
            Add(0, "mp4 mkv avi mov wmv flv webm m4v mpg mpeg ts m2ts mts 3gp vob");
            Add(1, "jpg jpeg png gif bmp tif tiff webp heic heif raw cr2 cr3 nef arw dng psd svg ico");
            Add(2, "mp3 wav flac aac m4a ogg wma opus aiff aif mid");
            Add(3, "pdf doc docx xls xlsx ppt pptx txt rtf odt ods odp csv md epub one");
            Add(4, "exe dll msi sys pak bin dat vpk upk ucas utoc bundle assets resource cab appx msix msixbundle so lib ocx pdb jar apk");
            Add(5, "zip rar 7z iso tar gz bz2 xz img vhd vhdx wim esd");
        }
        /// <summary>
        /// Keys carry the leading dot so they match Substring(LastIndexOf('.')). A repeated
        /// extension goes to the later list.
        /// </summary>
        static void Add(int c, string list) { foreach (string e in list.Split(' ')) Map["." + e] = c; }

        public static int Of(string name, bool inWindows)
        {
            // Any file in a Windows folder counts as Windows, whatever its extension.
            if (inWindows) return 6;
            int i = name.LastIndexOf('.');
            if (i < 0) return 7;
            // Only the last extension counts: "a.tar.gz" gives ".gz", so Archives. "notes." gives
            // "." and ".bashrc" gives itself, both Other.
            return Map.TryGetValue(name.Substring(i), out int c) ? c : 7;
        }
    }

    // ------------------------------------------------------------
    //  Folder tree
    //
    //  One node per folder.
    // ------------------------------------------------------------
    public class Node
    {
        public string Name;
        public Node Parent;
        public long Size;             // includes everything below
        public int Files;
        public int Folders;
        public int Big;
        public bool Denied;
        public List<Node> Kids = new List<Node>();

        public int[] OwnCatN;         // per kind, this folder's own files only
        public long[] OwnMonth;
        public int OwnOldBig;

        public long[] Cat = new long[Cats.N];

        /// <summary>
        /// A root has depth 0. Each call walks the whole parent chain.
        /// </summary>
        public int Depth { get { int d = 0; for (Node p = Parent; p != null; p = p.Parent) d++; return d; } }
        public string FullPath()
        {
            if (Parent == null) return Name;                      // already the full path for a drive root / custom scope
            string p = Parent.FullPath();
            return p.EndsWith("\\") ? p + Name : p + "\\" + Name; // a scope is "E:\" — don't double the separator
        }
        /// <summary>
        /// This is inclusive, so a node counts as under itself.
        /// </summary>
        public bool IsUnder(Node a) { for (Node n = this; n != null; n = n.Parent) if (n == a) return true; return false; }
    }

    // A flat list of every file name, in lower case, with nothing attached but
    // its folder, size and last-change day. Searching it reads streams that sit
    // side by side in memory instead of one object per file.
    public class NameIndex
    {
        /// <summary>
        /// Text stays null until Freeze. Before that, names go into sb; after it, into extra.
        /// start, dir, size and day stay parallel: row i is start[i], dir[i], size[i], day[i].
        /// </summary>
        private string text;
        StringBuilder sb = new StringBuilder(1 << 20);   // the space is reserved up front — millions of appends growing one string
        List<int> start = new List<int>();
        List<Node> dir = new List<Node>();
        List<long> size = new List<long>();   // its size, kept with it
        List<int> day = new List<int>();      // the day it last changed — an int, since the range is only a few years
        readonly object lk = new object();
        List<Extra> extra = new List<Extra>();
        public int Count { get { return start.Count + extra.Count; } }
        public void Add(Node d, string name, long sz, DateTime w)
        {
            // This gives whole days since 0001-01-01: 864,000,000,000 ticks is 86,400 seconds at
            // 10,000,000 ticks each. The time of day is dropped.
            int day = (int)(w.Ticks / 864000000000L);
            lock (lk)
            {
                // Once frozen, the text never changes. Later names go to extra, and past 200,000
                // of them they are not kept.
                if (text != null) { if (extra.Count < 200000) extra.Add(new Extra { Dir = d, Name = name.ToLowerInvariant(), Size = sz, Day = day }); return; }
                // Each name is followed by '\n', and start[i] is the offset of its first
                // character.
                start.Add(sb.Length); sb.Append(name.ToLowerInvariant()).Append('\n'); dir.Add(d); size.Add(sz); this.day.Add(day);
            }
        }
        public void Freeze()
        {
            lock (lk)
                if (text == null)
                {
                    // Dropping sb lets the builder's memory be freed. The null check makes a
                    // second Freeze do nothing.
                    text = sb.ToString(); sb = null;
                    start.TrimExcess(); dir.TrimExcess(); size.TrimExcess(); day.TrimExcess();
                }
        }
        // The largest files that pass keep, straight from the index.
        public List<Hit> Top(Func<string, Node, bool> keep, int max)
        {
            string t; int n; List<Extra> ex;
            // Freeze takes lk again, and C# locks are re-entrant. Copying extra lets the search
            // run outside the lock while Add goes on.
            lock (lk) { Freeze(); t = text; n = start.Count; ex = new List<Extra>(extra); }
            List<Hit> hits = new List<Hit>();
            long cut = -1;                                    // the cut-off — only once there are three times max, so the sort stays rare
            Action<Node, string, long, int> take = (d, nm, sz, dd) =>
            {
                if (sz <= cut) return;
                if (!keep(nm, d)) return;
                hits.Add(new Hit { Dir = d, Name = nm, Size = sz, Changed = new DateTime((long)dd * 864000000000L) });
                // With max 50: at 150 hits, sort and keep 100, and the cut becomes the 100th size.
                // Later files must be strictly larger.
                if (hits.Count >= max * 3) { hits.Sort((a, b) => b.Size.CompareTo(a.Size)); hits.RemoveRange(max * 2, hits.Count - max * 2); cut = hits[hits.Count - 1].Size; }
            };
            for (int i = 0; i < n; i++)
            {
                long sz = size[i];
                if (sz <= cut) continue;                       // no name needed first — most rows lose to the cut-off
                // A name ends one character before the next start, at its own '\n'. The last name
                // ends just before the end of the text.
                int e = (i + 1 < n ? start[i + 1] : t.Length) - 1;
                take(dir[i], t.Substring(start[i], e - start[i]), sz, day[i]);
            }
            foreach (var x in ex) take(x.Dir, x.Name, x.Size, x.Day);
            hits.Sort((a, b) => b.Size.CompareTo(a.Size));
            if (hits.Count > max) hits.RemoveRange(max, hits.Count - max);
            return hits;
        }
        public class Hit { public Node Dir; public string Name; public long Size; public DateTime Changed; }
        public List<Hit> Find(string q, int max) { return Find(q, max, null); }
        public List<Hit> Find(string q, int max, System.Text.RegularExpressions.Regex given)
        {
            List<Hit> hits = new List<Hit>();
            // An empty query with no regex finds nothing. When a regex is given it wins, and q is
            // only kept from being null.
            if (string.IsNullOrEmpty(q) && given == null) return hits;
            if (q == null) q = "*";
            string t; int n; List<Extra> ex;
            lock (lk) { Freeze(); t = text; n = start.Count; ex = new List<Extra>(extra); }
            // the query compiled once, not once per file
            var rx = given;
            // Here * means any run of characters, ? means one character, and the whole name must
            // match: "*.iso" finds "win.iso" but not "win.iso.bak". Names are stored in lower case
            // and matching is ordinal, so a query is expected in lower case.
            if (rx == null && (q.IndexOf('*') >= 0 || q.IndexOf('?') >= 0))
                rx = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(q).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                                                              System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            Func<int, string> nameAt = k => { int e = (k + 1 < n ? start[k + 1] : t.Length) - 1; return t.Substring(start[k], e - start[k]); };
            var idx = new List<int>();
            if (rx == null)
            {
                // entry i is [start[i] .. next start - 1], the i-th '\n' being its separator
                int from = 0;                               // one pass through the text, not one search per file
                // The 20,000 cap counts rows in index order, before the sort by size.
                while (idx.Count < 20000 && from < t.Length && (from = t.IndexOf(q, from, StringComparison.Ordinal)) >= 0)
                {
                    // With starts [0, 6, 12] and a match at 8, ~i is 2, so i is 1, the second
                    // name.
                    int i = start.BinarySearch(from); if (i < 0) i = ~i - 1;         // the file that holds this character
                    int e = i + 1 < n ? start[i + 1] - 1 : t.Length - 1;             // its '\n' (or the end of the text)
                    if (i >= 0 && from + q.Length <= e) idx.Add(i);                  // inside its name — not across two files
                    // Skipping to the next name counts each file once, however often q occurs in
                    // it.
                    from = e + 1;                                                    // the next file
                }
            }
            else
            {
                for (int i = 0; i < n && idx.Count < 20000; i++)             // the same cap as above
                    if (rx.IsMatch(nameAt(i))) idx.Add(i);
            }
            foreach (int i in idx) hits.Add(new Hit { Dir = dir[i], Name = nameAt(i), Size = size[i], Changed = new DateTime((long)day[i] * 864000000000L) });
            // Names added after the freeze are searched in full and are not part of the cap.
            foreach (var x in ex) if (rx != null ? rx.IsMatch(x.Name) : x.Name.Contains(q)) hits.Add(new Hit { Dir = x.Dir, Name = x.Name, Size = x.Size, Changed = new DateTime((long)x.Day * 864000000000L) });
            hits.Sort((a, b) => b.Size.CompareTo(a.Size));
            if (hits.Count > max) hits.RemoveRange(max, hits.Count - max);
            return hits;
        }
        class Extra { public Node Dir; public string Name; public long Size; public int Day; }   // names added after the freeze; they take the slow path above
    }

    /// <summary>
    /// Cat indexes Cats.Names.
    /// </summary>
    public class BigFile
    {
        public string Path;           // full path
        public long Size;
        public DateTime Changed;
        public int Cat;
    }

    // ------------------------------------------------------------
    //  The scan
    //
    //  An index of every file: name, folder, size, kind and last change.
    // ------------------------------------------------------------
    public class ScanData
    {
        public string Root;

        public Node Top;
        public long Bytes;
        public int Files;
        public int Folders;

        public long[] Cat = new long[Cats.N];       // bytes by kind
        public int[] CatCount = new int[Cats.N];
        public Dictionary<string, long[]> Ext = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase); // bytes and count per extension
        public long[] Month = new long[12];         // bytes by months since last change
        public List<BigFile>[] MonthTop = Enumerable.Range(0, 12).Select(i => new List<BigFile>()).ToArray();   // the largest of each of those months
        public NameIndex Names = new NameIndex();   // every file name, findable without a second walk
        public List<BigFile> Biggest = new List<BigFile>();   // the biggest files
        long cut;
        public int BigCount;
        public int OldBig;
        public long OldInstallers;
        public List<KeyValuePair<string, long>> Large = new List<KeyValuePair<string, long>>();   // large folders
        public List<BigFile> Installers = new List<BigFile>();
        /// <summary>
        /// Volatile, so another thread showing progress reads the latest folder.
        /// </summary>
        public volatile string NowIn = "";

        public double Seconds;
        public DateTime When;

        /// <summary>
        /// Set from another thread and read by the walk, hence volatile.
        /// </summary>
        public volatile bool Cancel;
        public long ProgressBytes;    // what has been walked so far — updated live
        public long ProgressFiles;    // and how many files

        // Keeps the largest files of one month: trimmed to 40 whenever it reaches 80.
        public void OfferMonth(int ago, BigFile f)
        {
            var m = MonthTop[ago]; m.Add(f);
            if (m.Count >= 80) { m.Sort((a, b) => b.Size.CompareTo(a.Size)); m.RemoveRange(40, m.Count - 40); }
        }
        public void Offer(BigFile f)    // kept until the scan ends, then cut down — so a drive with hundreds of thousands of files doesn't keep every one of them
        {
            // Until the first trim, cut is 0, so once 300 are held only empty files are turned
            // away.
            if (Biggest.Count >= 300 && f.Size <= cut) return;
            Biggest.Add(f);
            // At 600 the list keeps the 300 largest. The cut becomes the 300th size, and later
            // files equal to it are rejected.
            if (Biggest.Count >= 600) { Biggest.Sort((a, b) => b.Size.CompareTo(a.Size)); Biggest.RemoveRange(300, Biggest.Count - 300); cut = Biggest[Biggest.Count - 1].Size; }
        }
        /// <summary>
        /// Call this once the walk ends. After it, Biggest and every MonthTop list are sorted
        /// largest first, and new names go to NameIndex's extra list.
        /// </summary>
        public void Finish()
        {
            Biggest.Sort((a, b) => b.Size.CompareTo(a.Size));
            if (Biggest.Count > 300) Biggest.RemoveRange(300, Biggest.Count - 300);
            Names.Freeze();
            foreach (var m in MonthTop)
            {
                m.Sort((a, b) => b.Size.CompareTo(a.Size));
                if (m.Count > 40) m.RemoveRange(40, m.Count - 40);
            }
        }
    }
}
