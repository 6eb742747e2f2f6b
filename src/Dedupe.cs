using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace DiskSpace {
  // Dupes: finds identical files in the folders where people keep copies.
  // A walk of those folders picks up every file of a chosen kind that weighs
  // at least 100 KB. Print samples 64 KB from each end, Full reads the whole
  // file with SHA-1. Nothing here takes a file away.
  internal static class Dupes {
    private const System.IO.FileAttributes Cloud = FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;   // offline, recall on open, recall on data access
    public class Hit {
      public string Path;
      public long Size;
      public DateTime Made;
      public DateTime Changed;   // last write time
      public string Id;
    }

    // File kinds by extension; anything else is "other".
    public static readonly Dictionary<string, string[]> Kinds = new Dictionary<string, string[]>() {
      {"video",  new[]{"mp4","mkv","avi","mov","wmv","m4v","webm","flv","mpg","mpeg","3gp","ts","mts","m2ts","vob"}},
      {"image",  new[]{"jpg","jpeg","png","gif","bmp","webp","heic","heif","tif","tiff","raw","cr2","cr3","nef","arw","dng","orf","rw2","psd","svg","ico","jfif","avif"}},
      {"audio",  new[]{"mp3","wav","flac","aac","m4a","ogg","wma","opus","aiff","aif","alac","mid","amr"}},
      {"doc",    new[]{"pdf","doc","docx","xls","xlsx","ppt","pptx","txt","rtf","odt","ods","odp","csv","epub","md","pages","key","numbers","xps","one"}},
    };

    public static string KindOf(string path) {
      string x = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
      foreach (var kv in Kinds) if (Array.IndexOf(kv.Value, x) >= 0) return kv.Key;
      return "other";
    }

    // The folders where people keep copies. Under a fake root (demos) the
    // subfolders of Dupes stand in, or those of Drive-X for one drive. On a
    // drive other than the user folder's, its suitable top folders count.
    public static List<string[]> Places(string drive = null) {
      var list = new List<string[]>();
      // "d", "D:" and "D:\" all give "D".
      string dl = string.IsNullOrEmpty(drive) ? null : drive.Substring(0, 1).ToUpperInvariant();
      if (Apps.FakeRoot != null) {
        string fake = Path.Combine(Apps.FakeRoot, "Dupes");
        string split = dl == null ? null : Path.Combine(Apps.FakeRoot, "Drive-" + dl);
        if (split != null && Directory.Exists(split)) fake = split;   // a demo's places for one drive
        if (Directory.Exists(fake))
          foreach (string f in Directory.GetDirectories(fake))
            list.Add(new[] { Path.GetFileName(f), f });
        return list;
      }
      string uroot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      string[][] known = new string[][] {
        new[]{"Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)},
        new[]{"Videos",   Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)},
        new[]{"Music",    Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)},
        new[]{"Documents",Environment.GetFolderPath(Environment.SpecialFolder.Personal)},
        new[]{"Downloads",Path.Combine(uroot, "Downloads")},
        new[]{"Desktop",  Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)},
      };
      Func<string, bool> here = p => dl == null || (p.Length > 1 && char.ToUpperInvariant(p[0]) == dl[0]);
      foreach (var f in known)
        if (!string.IsNullOrEmpty(f[1]) && here(f[1]) && Directory.Exists(f[1]) &&
            !Enumerable.Any(list, x => string.Equals(x[1], f[1], StringComparison.OrdinalIgnoreCase))) list.Add(f);
      // The top folders of the user folder's own drive are never added.
      if (dl != null && !here(uroot)) {   // another drive: its top folders
        try {
          foreach (string d in Enumerable.OrderBy(Directory.GetDirectories(dl + ":\\"), x => x, StringComparer.OrdinalIgnoreCase)) {
            // A top folder that is, or holds, a place already listed is passed over.
            if (Enumerable.Any(list, x => x[1].StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase) || string.Equals(x[1], d, StringComparison.OrdinalIgnoreCase))) continue;
            if (TopFolderOk(d)) list.Add(new[] { Path.GetFileName(d), d });
          }
        } catch { }
      }
      return list;
    }

    public static bool TopFolderOk(string d) {
      try {
        var di = new DirectoryInfo(d);
        var at = di.Attributes;
        if ((at & FileAttributes.ReparsePoint) != 0 || ((at & FileAttributes.System) != 0 && (at & FileAttributes.Hidden) != 0)) return false;
        string nm = di.Name.ToLowerInvariant();
        if (nm.StartsWith("$") || Array.IndexOf(NotTop, nm) >= 0 || Array.IndexOf(SkipDirs, nm) >= 0) return false;
        // This is the same test the walk in List applies to each subfolder.
        if (Safety.Protected(d + "\\x") || PlaceProblem(d) != null) return false;
        // A folder that holds a program's exe beside dlls or paks is left out.
        bool exe = di.EnumerateFiles("*.exe").Any();
        bool prog = exe && (di.EnumerateFiles("*.dll").Any() || di.EnumerateFiles("*.pak").Any());
        return !prog;
      } catch { return false; }
    }

    public static string PlaceProblem(string p) {
      if (string.IsNullOrEmpty(p) || !Directory.Exists(p)) return "That folder is not there.";
      string pp = p.TrimEnd('\\');
      // "D:\" trims to "D:", which is two characters, so a drive root is refused.
      if (pp.Length <= 2) return "Pick a folder, not a whole drive - a drive holds Windows' and apps' own files.";
      if (Safety.Protected(p + "\\x")) return "That folder belongs to Windows or an app - its files must stay as they are.";
      // A demo's fake root may sit under AppData.
      bool fake = Apps.FakeRoot != null && pp.StartsWith(Apps.FakeRoot, StringComparison.OrdinalIgnoreCase);
      // This matches any path segment that begins with "appdata".
      if (!fake && pp.ToLowerInvariant().Contains("\\appdata")) return "AppData holds apps' own files - it is left out.";
      return null;
    }

    private static readonly string[] NotTop = new[] { "windows", "program files", "program files (x86)", "programdata", "$recycle.bin", "system volume information", "recovery", "boot", "perflogs", "msocache", "$windows.~bt", "$windows.~ws", "windowsapps", "wpsystem", "xboxgames", "steamlibrary", "steam", "epic games", "riot games", "ea games", "ubisoft", "gog games", "battle.net", "games", "msi", "drivers", "intel", "amd", "nvidia", "onedrivetemp", "config.msi" };
    private static readonly string[] SkipDirs = new[] { "node_modules", ".git", ".svn", "$recycle.bin", "system volume information", "appdata", "__pycache__", ".vs" };

    public const long Min = 100L * 1024;   // A copy not worth looking at is not worth looking for.

    public static List<Hit> List(IEnumerable<string> places, HashSet<string> kinds, Action<long,string> prog, Func<bool> cancel, ref int cloud, long min = Min) {
      var hits = new List<Hit>();
      var seenDir = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // a folder under two places is walked once
      DateTime last = DateTime.MinValue;
      foreach (string root in places) {
        var st = new Stack<string>(); st.Push(root);
        while (st.Count > 0) {
          // A cancel returns the hits found so far, not an empty list.
          if (cancel()) return hits;
          string dir = st.Pop();
          // The name is trimmed so that "X\" and "X" count as one folder.
          if (!seenDir.Add(dir.TrimEnd('\\'))) continue;
          var di = new DirectoryInfo(dir);
          FileSystemInfo[] entries;
          try { entries = di.GetFileSystemInfos(); } catch { continue; }
          foreach (FileSystemInfo e in entries) {
            try {
              FileAttributes at = e.Attributes;
              if ((at & FileAttributes.Directory) != 0) {
                if ((at & FileAttributes.ReparsePoint) != 0) continue;
                if ((at & FileAttributes.System) != 0 && (at & FileAttributes.Hidden) != 0) continue;
                if (Array.IndexOf(SkipDirs, e.Name.ToLowerInvariant()) >= 0) continue;
                if (Safety.Protected(e.FullName + "\\x")) continue;
                st.Push(e.FullName); continue;
              }
              // This is tested before the length is read, and counted so the caller can report
              // what was passed over.
              if ((at & Cloud) != 0) { cloud++; continue; }                 // online-only - no read without recalling
              if ((at & (FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
              var fi = (FileInfo)e;
              // min is in bytes, and the default is 102400.
              if (fi.Length < min) continue;
              if (!kinds.Contains(KindOf(fi.Name))) continue;
              if (Safety.Protected(fi.FullName)) continue;
              hits.Add(new Hit { Path = fi.FullName, Size = fi.Length, Made = fi.CreationTime, Changed = fi.LastWriteTime });
            } catch { }
          }
          // Progress is reported at most every 250 ms, with the hits so far and the folder just
          // read.
          if ((DateTime.Now - last).TotalMilliseconds > 250) { last = DateTime.Now; prog(hits.Count, dir); }
        }
      }
      return hits;
    }

    /// <summary>
    /// This returns less than b.Length only at the end of the stream.
    /// </summary>
    private static int Fill(Stream s, byte[] b) {
      int n = 0, r;            // a Stream may return less than it gets asked for
      while (n < b.Length && (r = s.Read(b, n, b.Length - n)) > 0) n += r;
      return n;
    }

    // A SHA-1 of the first and the last 64 KB; id gets volume:high:low of
    // the file's identity where Windows gives it.
    public static string Print(string path, long size, out string id) {
      id = null;
      try {
        // Sharing read, write and delete lets a file that another program holds open still be
        // read.
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16)) {
          using (SHA1 sha = SHA1.Create()) {
            BHFI info;
            // id stays null when Windows gives no answer, and StillSame then relies on the print
            // alone.
            if (GetFileInformationByHandle(f.SafeFileHandle, out info))
              id = info.Vol.ToString("x") + ":" + info.IdxHi.ToString("x") + ":" + info.IdxLo.ToString("x");
            var b = new byte[1 << 16];
            int n = Fill(f, b); sha.TransformBlock(b, 0, n, null, 0);
            // Files over 128 KB hash their first and last 64 KB, so a 200 KB file hashes bytes
            // 0-64K and 136K-200K. Up to 128 KB the second read takes whatever follows the first
            // block, so the whole file is hashed. That includes every file between the 100 KB
            // floor and 128 KB.
            if (size > 2 * b.Length) { f.Seek(-b.Length, SeekOrigin.End); n = Fill(f, b); sha.TransformBlock(b, 0, n, null, 0); }
            else { n = Fill(f, b); sha.TransformBlock(b, 0, n, null, 0); }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return BitConverter.ToString(sha.Hash);
          }
        }
      } catch { return null; }
    }

    /// <summary>
    /// Returns null on cancel or on any read error. read gets the byte count of each block as it
    /// passes.
    /// </summary>
    public static string Full(string path, Action<long> read, Func<bool> cancel) {
      try {
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20)) {
          using (SHA1 sha = SHA1.Create()) {
            var b = new byte[1 << 20]; int n;
            while ((n = f.Read(b, 0, b.Length)) > 0) { if (cancel()) return null; sha.TransformBlock(b, 0, n, null, 0); read(n); }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return BitConverter.ToString(sha.Hash);
          }
        }
      } catch { return null; }
    }

    // Second pass before anything is taken away: find the sizes again and ask
    // the bytes again, so a copy something rewrote in the meantime is never
    // deleted.
    public static bool StillSame(string keep, string copy) {
      try {
        // Two spellings of one path name the same file, which would otherwise count as its own
        // copy.
        if (string.Equals(Path.GetFullPath(keep), Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase)) return false;
        var k = new FileInfo(keep); var c = new FileInfo(copy);
        if (!k.Exists || !c.Exists || k.Length != c.Length) return false;
        string ki, ci;
        string a = Print(keep, k.Length, out ki);
        string b = Print(copy, c.Length, out ci);
        // Equal volume and index mean two names for one file, not two copies. Where the identity
        // cannot be read, the print alone decides.
        return a != null && a == b && (ki == null || ki != ci);   // where the identity reads, the two names must be two files
      } catch { return false; }
    }

    // Keeping order: a copy in the Pictures, Videos, Music or Documents
    // folders ranks highest, then other places, then Desktop, then Downloads.
    // A name that marks it as a copy ((2), copy, kopie) lowers the rank.
    // Among equal ranks the one made first is kept.
    public static int KeepIndex(List<Hit> g) {
      // For example, Downloads\clip (2).mp4 ranks 0 - 2 = -2, Desktop\clip.mp4 ranks 1 and
      // Videos\clip.mp4 ranks 3.
      Func<Hit,int> rank = x => {
        string p = x.Path.ToLowerInvariant(); int r = 2;                 // Every place else - including the user folder itself.
        // Downloads is tested first, so a Downloads folder inside Pictures still ranks 0.
        if (p.Contains("\\downloads\\")) r = 0; else if (p.Contains("\\desktop\\")) r = 1;
        else if (p.Contains("\\pictures\\") || p.Contains("\\videos\\") || p.Contains("\\music\\") || p.Contains("\\documents\\")) r = 3;
        string nm = Path.GetFileNameWithoutExtension(p);
        // The name is already lower case, so "Copy" matches too. Only a mark at the end counts, so
        // "copy of clip" keeps its rank.
        if (Regex.IsMatch(nm, @"(\(\d+\)|\bcopy\b|- copy|_copy|kopie)\s*$")) r -= 2;   // someone named this copy as one
        return r;
      };
      // When rank and time are both equal, the earlier index is kept. An empty list also gives 0,
      // so callers pass at least one hit.
      int best = 0;
      for (int i = 1; i < g.Count; i++) {
        int a = rank(g[i]), b = rank(g[best]);
        if (a > b || (a == b && g[i].Made < g[best].Made)) best = i;
      }
      return best;
    }

    // The file's volume serial number and file index.
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle h, out BHFI info);

    /// <summary>
    /// The fields must stay in this order, because the native call fills the struct by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BHFI {
      public uint Attr; public System.Runtime.InteropServices.ComTypes.FILETIME C, A, W;
      public uint Vol, SizeHi, SizeLo, Links, IdxHi, IdxLo;
    }
  }

  // Updates: one small file on the web site says which version is current.
  // Fake stands in for the answer in tests.
  internal static class Updates {
    public const string StoreId = "STORE_PRODUCT_ID";
    public const string Unknown = "new";

    public static string Fake;   // tests: the answer to give

    /// <summary>
    /// done runs on a thread-pool thread, so a form must marshal the call back before it touches
    /// controls.
    /// </summary>
    public static void Check(Action<string> done) {   // the newer version, null when current, or "failed" - never throws
      if (Fake != null) { ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(600); done(Fake); }); return; }
      ThreadPool.QueueUserWorkItem(delegate {
        string answer = "failed";
        try {
          // |= adds TLS 1.2 to the protocols already on, since .NET 4.5 does not offer it by
          // default.
          System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
          // A new query string each time keeps a cache from handing back an older file.
          var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://updates.example/disk-space.txt?t=" + DateTime.UtcNow.Ticks);
          // 12000 ms is 12 seconds.
          req.Timeout = 12000; req.UserAgent = "DiskSpace/" + App.Version;
          using (var rsp = req.GetResponse())
          using (var r = new System.IO.StreamReader(rsp.GetResponseStream())) {
            string v = null, line;
            while ((line = r.ReadLine()) != null)
              if (line.Trim().StartsWith("version=")) v = line.Trim().Substring(8).Trim();
            Version parsed;
            // "1.0.1" comes back as it is, "1.0.0" gives null, and a missing or unparseable value
            // gives "failed".
            answer = v != null && Version.TryParse(v, out parsed) ? (parsed > new Version(App.Version) ? v : null) : "failed";
          }
        } catch { answer = "failed"; }
        // Every failure is caught above, so done is called exactly once.
        done(answer);   // null when current
      });
    }

    // Store installs: no check, the answer is "failed".
    private static void StoreCheck(Action<string> done) {
      ThreadPool.QueueUserWorkItem(delegate { done("failed"); });
    }

    public static string Link { get { return "https://updates.example/#diskspace"; } }
  }
}
