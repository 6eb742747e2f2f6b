/*
 * Measures and deletes Windows leftover files grouped under four keys. Parts turns a key into
 * folder descriptions, Files lists the files each description covers, and Measure and Clean both
 * walk that list while skipping files newer than the part's MinAgeDays. Measure flags unreadable
 * and admin-only parts instead of reporting them as empty. Clean handles only the parts whose
 * Admin flag matches its argument, so a normal run and an elevated run each clean their own half.
 * Single junk files are deleted or recycled by CleanFile, and helper reports are parsed from
 * tab-separated text.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

namespace DiskSpace {

  // WINDOWS' LEFTOVERS: thumbnail and icon caches, Windows\Temp, crash dumps, the WER crash logs.
  // The system-wide folders need admin to read and clean.
  public static class JunkClean {

    /// <summary>
    /// An unknown key yields an empty list. A part with Dir set is walked recursively and treats
    /// Pattern as a name suffix; without Dir, only the top folder is searched, with Pattern as a
    /// wildcard.
    /// </summary>
    public static List<Part> Parts(string key) {
      var app=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      var win=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
      var list=new List<Part>();
      if(key=="thumbs") {
        var dir=Path.Combine(app,"Microsoft\\Windows\\Explorer");
        list.Add(new Part(){Path=dir,Pattern="thumbcache_*.db"});
        list.Add(new Part(){Path=dir,Pattern="iconcache_*.db"});
      } else if(key=="wintemp") {
        // MinAgeDays 1 keeps any file written or created in the last 24 hours out of both Measure
        // and Clean.
        list.Add(new Part(){Path=Path.Combine(win,"Temp"),Dir=true,Admin=true,MinAgeDays=1});
      } else if(key=="dumps") {
        list.Add(new Part(){Path=Path.Combine(app,"CrashDumps"),Dir=true});
        list.Add(new Part(){Path=Path.Combine(win,"Minidump"),Dir=true,Admin=true});
        list.Add(new Part(){Path=win,Pattern="MEMORY.DMP",Admin=true});
        // During the recursive walk this Pattern is a suffix filter, so any file name ending in
        // ".dmp" matches.
        list.Add(new Part(){Path=Path.Combine(win,"LiveKernelReports"),Dir=true,Admin=true,Pattern="*.dmp"});
      } else if(key=="wer") {
        var com=Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        list.Add(new Part(){Path=Path.Combine(app,@"Microsoft\Windows\WER"),Dir=true});
        foreach(var w in new[]{"ReportArchive","ReportQueue","Temp"}) list.Add(new Part(){Path=Path.Combine(com,@"Microsoft\Windows\WER\"+w),Dir=true,Admin=true});
      }
      return list;
    }

    /// <summary>
    /// A missing Dir folder counts as readable because there is nothing to read. A failing listing,
    /// such as access denied, returns false. A non-Dir part whose folder is missing also throws, so
    /// it counts as unreadable.
    /// </summary>
    static bool CanRead(Part p) {
      try {
        if(p.Dir) { if(Directory.Exists(p.Path)) Directory.GetFileSystemEntries(p.Path); }
        else new DirectoryInfo(p.Path).GetFiles(p.Pattern);
        return true;
      } catch { return false; }
    }

    // [bytes, files, denied, adminNeeded] - a folder that can't be read is never mistaken for a clean one
    public static long[] Measure(string key) {
      var r=new long[4];
      foreach(var p in Parts(key)) {
        // This flag is set when any part needs admin, even if that part turns out readable or
        // empty.
        if(p.Admin) r[3]=1;
        if(!CanRead(p)) { r[2]=1; continue; } // silence is not an empty folder...
        // With MinAgeDays 0 the limit is simply now, and the age test below is skipped.
        var limit=DateTime.UtcNow.AddDays(-p.MinAgeDays);
        foreach(var f in Files(p)) {
          try {
            // Either timestamp inside the window is enough to skip a file. With MinAgeDays 1, a
            // file written two days ago but created an hour ago is still left out.
            if(p.MinAgeDays>0 && (f.LastWriteTimeUtc>limit || f.CreationTimeUtc>limit)) continue;
            r[0]+=f.Length; r[1]++;
          } catch {}
        }
      }
      return r;
    }

    // [bytes, files removed, failed]
    public static long[] Clean(IEnumerable<string> keys, bool admin) {
      var r=new long[3];
      foreach(var k in keys) foreach(var p in Parts(k)) {
        // Each part is cleaned by exactly one of the two calls, the one whose admin argument
        // matches its flag.
        if(p.Admin!=admin) continue;
        var limit=DateTime.UtcNow.AddDays(-p.MinAgeDays);
        // ToList finishes the whole walk before the first delete starts.
        foreach(var f in Files(p).ToList()) {
          // A file whose timestamps cannot be read is skipped, not counted as failed.
          try { if(p.MinAgeDays>0 && (f.LastWriteTimeUtc>limit || f.CreationTimeUtc>limit)) continue; } catch { continue; }
          // An unreadable size counts as 0, but the delete is still attempted.
          long len=0; try { len=f.Length; } catch {}
          // Delete refuses read-only files, so that attribute is cleared first. Any failure adds
          // to r[2] and leaves the byte and file totals unchanged.
          try { if((f.Attributes & FileAttributes.ReadOnly)!=0) f.Attributes=FileAttributes.Normal; f.Delete();
            r[0]+=len; r[1]++; } catch { r[2]++; }
        }
      }
      return r;
    }

    // explorer holds the cache files open: stop it, clean, start it again
    public static long[] CleanThumbsWithExplorer() {
      // Each explorer process is killed and waited on for up to 4 s; errors are ignored so
      // cleaning always proceeds.
      foreach(var pr in Process.GetProcessesByName("explorer")) { try { pr.Kill(); pr.WaitForExit(4000); } catch {} pr.Dispose(); }
      System.Threading.Thread.Sleep(600);
      // Only the non-admin thumbs parts are cleaned here, and explorer is started again
      // afterwards.
      var r=Clean(new[]{"thumbs"},false);
      try { Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe")); } catch {}
      return r;
    }

    public static string[] Keys={"thumbs","wintemp","dumps","wer"};

    public static string Label(string key) {
      switch(key) {
        case "thumbs": return "Thumbnail and icon caches";
        case "wintemp": return "Windows' temporary files";
        case "dumps": return "Crash dumps";
        case "wer": return "Crash reports";
      }
      // An unknown key is shown as the key itself.
      return key;
    }

    // A helper's report "freed<TAB>deleted<TAB>skipped", as --clean-junk writes it.
    public static bool Parse(string r, out long freed, out long deleted) { long skipped; return Parse(r, out freed, out deleted, out skipped); }
    /// <summary>
    /// Null, blank, or fewer than three fields gives false, and all three fields must parse. For
    /// example, "1024\t3\t1" gives freed 1024, deleted 3, skipped 1. With "5\tx\t1" the result is
    /// false, freed stays 5, and the rest are 0.
    /// </summary>
    public static bool Parse(string r, out long freed, out long deleted, out long skipped) {
      var p=(r??"").Trim().Split('\t');
      freed=deleted=skipped=0;
      return p.Length>=3 && long.TryParse(p[0],out freed) && long.TryParse(p[1],out deleted) && long.TryParse(p[2],out skipped);
    }

    // A file outside the Windows folder and off the desktop can go for good ("FULL"); the others go
    // to the Recycle Bin ("LIGHT").
    public static bool PastWindows(string path, string desktop) {
      var win=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
      // Trimming and re-adding one backslash keeps a sibling such as C:\WindowsOld from matching
      // C:\Windows, and case is ignored. A null or empty desktop matches nothing.
      Func<string,bool> under=d=>!string.IsNullOrEmpty(d) && path.StartsWith(d.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase);
      return !under(win) && !under(desktop);
    }

    // One junk file: its size when it went, else why it stayed.
    public static string CleanFile(string path, string mode, bool explorer) {
      try {
        // The size is read before removal, so a missing file returns the exception message instead
        // of a size. Any mode other than "FULL" goes through Win.Recycle, whose non-null result is
        // returned as the reason.
        long len=new FileInfo(path).Length;
        if(mode=="FULL") File.Delete(path);
        else { string err=Win.Recycle(path); if(err!=null) return err; }
        return len.ToString();
      } catch(Exception e) { return e.Message; }
    }

    public static bool ParseFile(string result, out long freed, out string why) {
      // A result that parses as a number is the freed size. Anything else is the reason, with null
      // turned into an empty string.
      why=long.TryParse(result,out freed) ? null : (result ?? "");
      return why==null;
    }

    public class Part { public string Path; public bool Admin; public bool Dir; public string Pattern; public int MinAgeDays; }

    /// <summary>
    /// Non-Dir parts return the top-level Pattern matches, or nothing if listing fails. Dir parts
    /// are walked depth-first with an explicit stack, and an unreadable subfolder is skipped
    /// without ending the walk.
    /// </summary>
    static IEnumerable<FileInfo> Files(Part p) {
      if(!p.Dir) {
        FileInfo[] found;
        try { found=new DirectoryInfo(p.Path).GetFiles(p.Pattern); } catch { yield break; }
        foreach(var f in found) yield return f;
        yield break;
      }
      var st=new Stack<DirectoryInfo>();
      bool ok;
      try { ok=Directory.Exists(p.Path); if(ok) st.Push(new DirectoryInfo(p.Path)); } catch { ok=false; }
      if(!ok) yield break;
      while(st.Count>0) {
        var d=st.Pop();
        FileSystemInfo[] items; try { items=d.GetFileSystemInfos(); } catch { continue; }
        foreach(var it in items) {
          // Reparse points are neither followed nor returned, so the walk stays inside the folder
          // and cannot loop through a link.
          if((it.Attributes & FileAttributes.ReparsePoint)!=0) continue;
          if((it.Attributes & FileAttributes.Directory)!=0) { st.Push((DirectoryInfo)it); continue; }
          // Leading asterisks are trimmed and the rest is compared, ignoring case, against the end
          // of the name. A null Pattern keeps every file.
          if(p.Pattern!=null && !it.Name.EndsWith(p.Pattern.TrimStart('*'),StringComparison.OrdinalIgnoreCase)) continue;
          yield return (FileInfo)it;
        }
      }
    }
  }
}
