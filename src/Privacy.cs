/*
 * Counts, clears and switches off the activity traces Windows keeps for the current user, one set
 * per key in Keys. Count tallies registry values and files without opening any of them. Clear
 * exports each registry key with reg.exe before deleting it and recreating it empty, deletes the
 * matching files, and runs a PowerShell command for the clipboard. Stopped and Stop read and write
 * the DWORD settings that turn tracking off, through Dw, SetDw and Del. With Dry set, Clear only
 * reports the count, and settings go to an in-memory dictionary instead of the registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace DiskSpace {

  // PRIVATE FACTS WINDOWS KEEPS ABOUT YOU: recent files, jump lists, the open/save and run dialogs, the typed paths in Explorer, and the
  // clipboard history. Count shows what is there without opening anything.
  public static class Privacy {
    static readonly string ExplorerKey="Software\\Microsoft\\Windows\\CurrentVersion\\Explorer";
    static string Recent { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Microsoft\\Windows\\Recent"); } }

    public static string[] Keys={"recent","jump","opensave","run","typed","clipboard"};

    // REDIRECTION...
    public static RegistryKey Root=Registry.CurrentUser;
    /// <summary>
    /// Holds dry-mode settings keyed "subkey|value"; Dw, SetDw and Del all take its lock.
    /// </summary>
    static Dictionary<string,int> dry=new Dictionary<string,int>();
    public static bool Dry;

    /// <summary>
    /// Counts value names, leaving out MRUList, MRUListEx and the default value; with deep set, it
    /// adds every subkey recursively. A missing key gives 0, and an error returns whatever was
    /// counted up to that point.
    /// </summary>
    static int Values(string key,bool deep) { var n=0; try { using(var k=Registry.CurrentUser.OpenSubKey(key)) {
      if(k==null) return 0;
      n+=k.GetValueNames().Count(v=>v!="MRUList" && v!="MRUListEx" && v!="");
      if(deep) foreach(var sub in k.GetSubKeyNames()) n+=Values(key+"\\"+sub,true);
    } } catch {} return n; }

    /// <summary>
    /// desktop.ini is never counted, and a missing folder or any error gives 0.
    /// </summary>
    static int Files(string dir,string pat) { try { return Directory.Exists(dir)?Directory.GetFiles(dir,pat).Count(f=>!f.EndsWith("desktop.ini",StringComparison.OrdinalIgnoreCase)):0; } catch { return 0; } }

    public static int Count(string key) {
      switch(key) {
        // For example, 5 shortcuts and 12 RecentDocs values spread across subkeys give 17.
        case "recent":  return Files(Recent,"*.lnk") + Values(ExplorerKey+"\\RecentDocs",true);
        case "jump":    return Files(Path.Combine(Recent,"AutomaticDestinations"),"*") + Files(Path.Combine(Recent,"CustomDestinations"),"*");
        // Only OpenSavePidlMRU is counted deep, because its entries sit in per-extension subkeys.
        case "opensave":return Values(ExplorerKey+"\\ComDlg32\\OpenSavePidlMRU",true) + Values(ExplorerKey+"\\ComDlg32\\LastVisitedPidlMRU",false) + Values(ExplorerKey+"\\ComDlg32\\LastVisitedPidlMRULegacy",false);
        case "run":     return Values(ExplorerKey+"\\RunMRU",false);
        case "typed":   return Values(ExplorerKey+"\\TypedPaths",false) + Values(ExplorerKey+"\\WordWheelQuery",false);
        // -1 means the count is unknown, as it is for any unrecognised key.
        case "clipboard": return -1; // the history lives behind an API, not in the registry: can be ON while the list is empty
      }
      return -1;
    }

    static string[] RegKeys(string key) {
      switch(key) {
        case "recent":   return new[]{ExplorerKey+"\\RecentDocs"};
        case "opensave": return new[]{ExplorerKey+"\\ComDlg32\\OpenSavePidlMRU", ExplorerKey+"\\ComDlg32\\LastVisitedPidlMRU", ExplorerKey+"\\ComDlg32\\LastVisitedPidlMRULegacy"};
        case "run":      return new[]{ExplorerKey+"\\RunMRU"};
        case "typed":    return new[]{ExplorerKey+"\\TypedPaths", ExplorerKey+"\\WordWheelQuery"};
      }
      return new string[0];
    }

    public static int Clear(string key,string backupDir) {
      // Math.Max turns -1 into 0. The returned number is the count before clearing, not the number
      // of items actually removed.
      var before=Math.Max(0,Count(key));
      if(Dry) return before;
      foreach(var regKey in RegKeys(key)) {
        try {
          // A key that does not exist is skipped before any backup folder is created.
          using(var k=Registry.CurrentUser.OpenSubKey(regKey)) { if(k==null) continue; }
          Directory.CreateDirectory(backupDir);
          // The backup is named after the last path segment, such as RunMRU.reg. /y overwrites the
          // earlier one, and the wait is capped at 15 s. A key whose backup failed is kept.
          using(var p=Process.Start(new ProcessStartInfo("reg.exe","export \"HKCU\\"+regKey+"\" \""+Path.Combine(backupDir,regKey.Substring(regKey.LastIndexOf('\\')+1)+".reg")+"\" /y"){UseShellExecute=false,CreateNoWindow=true})) if(!p.WaitForExit(15000)||p.ExitCode!=0) continue;
          // Deleting the tree and recreating the key leaves it present but empty.
          Registry.CurrentUser.DeleteSubKeyTree(regKey,false);
          Registry.CurrentUser.CreateSubKey(regKey).Dispose();
        } catch {}
      }
      if(key=="recent" || key=="jump") {
        // "recent" deletes only the top-level files of Recent, so its subfolders holding jump
        // lists survive. "jump" empties the two destination folders instead. Failures on single
        // files are ignored.
        foreach(var dir in key=="recent"?new[]{Recent}:new[]{Path.Combine(Recent,"AutomaticDestinations"),Path.Combine(Recent,"CustomDestinations")}) {
          try { if(Directory.Exists(dir)) foreach(var f in Directory.GetFiles(dir)) if(!f.EndsWith("desktop.ini",StringComparison.OrdinalIgnoreCase)) { try { File.Delete(f); } catch {} } } catch {}
        }
      }
      if(key=="clipboard") { // the current clipboard AND the Windows 10/11 cloud history - both are its secrets...
        // Clears the current clipboard through Windows Forms, then tries the WinRT clipboard
        // history; the inner catch absorbs a missing type. The wait is capped at 20 s.
        try { using(var p=Process.Start(new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -Command \"Add-Type -AssemblyName System.Windows.Forms; [System.Windows.Forms.Clipboard]::Clear(); try { $null=[Windows.ApplicationModel.DataTransfer.Clipboard,Windows.ApplicationModel.DataTransfer,ContentType=WindowsRuntime]; [Windows.ApplicationModel.DataTransfer.Clipboard]::ClearHistory() | Out-Null } catch {}\""){UseShellExecute=false,CreateNoWindow=true})) p.WaitForExit(20000); } catch {}
      }
      return before;
    }

    // KILL SWITCHES - clearing without these just collects it again...
    public static bool Stopped(string key) {
      switch(key) {
        // The last argument is what a missing value reads as. A missing Start_TrackDocs reads as
        // 1, meaning not stopped.
        case "recent": case "jump": return Dw(ExplorerKey+"\\Advanced","Start_TrackDocs",1)==0;
        case "run":     return Dw(ExplorerKey+"\\Advanced","Start_TrackProgs",1)==0;
        case "opensave":return Dw("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Comdlg32","NoFileMru",0)==1;
        case "typed":   return Dw("Software\\Policies\\Microsoft\\Windows\\Explorer","DisableSearchBoxSuggestions",0)==1;
        case "clipboard":return Dw("Software\\Microsoft\\Clipboard","EnableClipboardHistory",0)==0;
      }
      return false;
    }

    public static void Stop(string key,bool stop) {
      switch(key) {
        case "recent": case "jump": SetDw(ExplorerKey+"\\Advanced","Start_TrackDocs",stop?0:1); break;
        case "run":     SetDw(ExplorerKey+"\\Advanced","Start_TrackProgs",stop?0:1); break;
        // Turning the policy back on deletes the value instead of writing 0, so it then reads as
        // the default.
        case "opensave": if(stop) SetDw("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Comdlg32","NoFileMru",1); else Del("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Comdlg32","NoFileMru"); break;
        case "typed":   if(stop) SetDw("Software\\Policies\\Microsoft\\Windows\\Explorer","DisableSearchBoxSuggestions",1); else Del("Software\\Policies\\Microsoft\\Windows\\Explorer","DisableSearchBoxSuggestions"); break;
        case "clipboard": SetDw("Software\\Microsoft\\Clipboard","EnableClipboardHistory",stop?0:1); break;
      }
    }

    /// <summary>
    /// In dry mode a recorded value wins over the registry. Reads go under Root, where the writes go.
    /// </summary>
    static int Dw(string k,string v,int def) { int d; lock(dry) { if(Dry && dry.TryGetValue(k+"|"+v,out d)) return d; }
      // A value that cannot be read or converted returns def.
      try { using(var kk=Root.OpenSubKey(k)) { var x=kk==null?null:kk.GetValue(v); return x==null?def:Convert.ToInt32(x); } } catch { return def; } }
    /// <summary>
    /// In Dry mode a write only records the value. Del records 0, which Dw then returns in place of
    /// def.
    /// </summary>
    static void SetDw(string k,string v,int val) { if(Dry) { lock(dry) dry[k+"|"+v]=val; return; } using(var kk=Root.CreateSubKey(k)) kk.SetValue(v,val,RegistryValueKind.DWord); }
    static void Del(string k,string v) { if(Dry) { lock(dry) dry[k+"|"+v]=0; return; } using(var kk=Root.OpenSubKey(k,true)) if(kk!=null) kk.DeleteValue(v,false); }
  }
}
