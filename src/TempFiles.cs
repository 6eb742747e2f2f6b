using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace DiskSpace {
  // The temp folder of this process - one folder and no other. Temp files
  // written a day (or longer) ago go.
  public static class TempFiles {
    public static readonly TimeSpan Age = TimeSpan.FromHours(24);
    public static readonly TimeSpan Fresh = TimeSpan.FromMinutes(10);      // left alone - a download may still be open in it

    public static string Dir {
      get {
        string d = Path.GetFullPath(Path.GetTempPath());
        string t = d.TrimEnd('\\');                            // only a folder named Temp
        // Without a folder named Temp, Dir is null and nothing is measured or cleaned. "C:\Temp"
        // has only 7 characters and is refused.
        return t.EndsWith("\\Temp", StringComparison.OrdinalIgnoreCase) && t.Length > 8 ? d : null;
      }
    }

    // A file whose times cannot be read counts as new.
    private static bool Old(FileSystemInfo f, DateTime cut) {
      // Both times must be old, because a file copied in keeps its old write time but gets a new
      // creation time.
      try { return f.LastWriteTimeUtc <= cut && f.CreationTimeUtc <= cut; } catch { return false; }
    }

    // {0,1} bytes and files in all, {2,3} older than Age, {4,5} newer than
    // Fresh.
    public static long[] Measure() {
      var r = new long[6];
      string dir = Dir; if (dir == null) return r;
      DateTime cut = DateTime.UtcNow - Age, fresh = DateTime.UtcNow - Fresh;
      foreach (FileInfo f in Walk(new DirectoryInfo(dir))) {
        long n = 0; try { n = f.Length; } catch { }
        r[0] += n; r[1]++;
        // A file between 10 minutes and 24 hours old counts in neither pair.
        if (Old(f, cut)) { r[2] += n; r[3]++; } else if (!Old(f, fresh)) { r[4] += n; r[5]++; }
      }
      return r;
    }

    // freed, deleted, refused, spared. newerToo takes everything older than
    // Fresh instead of Age, and counts what it spares.
    public static long[] Clean(bool newerToo = false) {
      var r = new long[4];
      string dir = Dir; if (dir == null) return r;
      DateTime cut = DateTime.UtcNow - (newerToo ? Fresh : Age);
      var root = new DirectoryInfo(dir);
      foreach (FileInfo f in Walk(root)) {
        // Spared files are counted only when newerToo is set.
        if (!Old(f, cut)) { if (newerToo) r[3]++; continue; }
        long n = 0; try { n = f.Length; } catch { }
        try {
          // A read-only file cannot be deleted until the flag is cleared.
          if ((f.Attributes & FileAttributes.ReadOnly) != 0) f.Attributes = FileAttributes.Normal;
          f.Delete(); r[0] += n; r[1]++;
        } catch { r[2]++; }
      }
      // Folders are listed after the files have gone, so a folder emptied above can go too. The
      // root itself is never in the list.
      var dirs = new List<DirectoryInfo>();
      var st = new Stack<DirectoryInfo>(); st.Push(root);
      while (st.Count > 0) {
        DirectoryInfo cur = st.Pop(); DirectoryInfo[] subs;
        try { subs = cur.GetDirectories(); } catch { continue; }
        foreach (var s in subs) if ((s.Attributes & FileAttributes.ReparsePoint) == 0) { dirs.Add(s); st.Push(s); }
      }
      // Longest paths come first, so a child folder goes before its parent.
      foreach (var d in dirs.OrderByDescending(x => x.FullName.Length))
        try { if (d.CreationTimeUtc <= cut && !d.EnumerateFileSystemInfos().Any()) d.Delete(false); } catch { }  // empty and as old; never recursive
      return r;
    }

    // A walk by hand goes on past a folder it cannot open.
    private static IEnumerable<FileInfo> Walk(DirectoryInfo root) {
      var st = new Stack<DirectoryInfo>(); st.Push(root);
      while (st.Count > 0) {
        DirectoryInfo cur = st.Pop(); FileSystemInfo[] es;
        try { es = cur.GetFileSystemInfos(); } catch { continue; }   // cannot be read - skipped
        foreach (FileSystemInfo e in es) {
          if ((e.Attributes & FileAttributes.ReparsePoint) != 0) continue;   // a link or a loop does no good in temp
          if ((e.Attributes & FileAttributes.Directory) != 0) st.Push((DirectoryInfo)e);
          else yield return (FileInfo)e;
        }
      }
    }
  }

  // Per-record data: parent, size, time, flags and name. Save writes only
  // the records whose flags hold bits 0 and 3; Load reads them back.
  public class MftData {
    public int Count;
    public long[] Parent, Size, Time;
    public byte[] Flags;
    public string[] Name;
    public MftData(int n) { Count = n; Parent = new long[n]; Size = new long[n]; Time = new long[n]; Flags = new byte[n]; Name = new string[n]; }

    public void Save(string path) {
      using (var w = new BinaryWriter(File.Create(path), System.Text.Encoding.UTF8)) {
        w.Write(Count);
        // Flags & 9 keeps only the records with bits 0 and 3 both set. The others load back as
        // zero and null.
        for (int i = 0; i < Count; i++) if ((Flags[i] & 9) == 9) {
          w.Write(i);
          w.Write(Parent[i]); w.Write(Size[i]); w.Write(Time[i]);
          // A null name is written as "", and reads back as "".
          w.Write(Flags[i]); w.Write(Name[i] ?? "");
        }
        // -1 ends the records. Count is the full record count, so Load sizes every array to it.
        w.Write(-1);
      }
    }

    public static MftData Load(string path) {
      using (var r = new BinaryReader(File.OpenRead(path), System.Text.Encoding.UTF8)) {
        var d = new MftData(r.ReadInt32());
        int i;
        while ((i = r.ReadInt32()) >= 0) { d.Parent[i] = r.ReadInt64(); d.Size[i] = r.ReadInt64(); d.Time[i] = r.ReadInt64(); d.Flags[i] = r.ReadByte(); d.Name[i] = r.ReadString(); }
        return d;
      }
    }
  }
}
