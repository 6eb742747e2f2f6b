using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace DiskSpace {

  // EVERYTHING THAT STARTS WITH WINDOWS: Run-keys and Startup folders, together with their on/off bit (StartupApproved)...
  public static class StartupApps {

    static readonly string RunKey="Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    static readonly string ApprovedKey="Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\";

    public class Item {
      public string Id;
      public string Name, Command;
      public string Exe, Publisher, Where;
      public string Group, Value;
      public bool On;
      public bool Machine;
      public bool Locked; // Windows Security's own tray starter - the user's kill switch is greyed out by design
      public bool Check; // hardware companions (driver tray apps): candidates, not suggestions
      public long Size;
      public int Impact; // 3 = heavy, 2 = medium, 1 = light
    }

    /// <summary>
    /// Each source fails on its own: an unreadable key or folder drops only its own entries.
    /// </summary>
    public static List<Item> List() {
      var list=new List<Item>();
      // Run-keys (HKCU, HKLM, HKLM\WOW6432Node) - the state bit is StartupApproved\<Group>.
      Action<RegistryKey,string,bool,bool> addRun=(hive,key,machine,wow)=>{
        try { using(var k=hive.OpenSubKey(key)) { if(k==null) return;
          // The unnamed default value is not a startup entry.
          foreach(var v in k.GetValueNames()) { if(v=="") continue;
            var cmd=Convert.ToString(k.GetValue(v));
            list.Add(Make(v, cmd, machine, wow?"Run32":"Run", v, (machine?"HKLM":"HKCU")+"\\"+key)); } } } catch {}
      };
      addRun(Registry.CurrentUser, RunKey, false, false);
      addRun(Registry.LocalMachine, RunKey, true, false);
      // Entries from the 32-bit view get the group "Run32", the StartupApproved subkey their
      // switch is kept under.
      addRun(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", true, true);
      // Startup folders - the state bit is StartupApproved\StartupFolder, value = file name.
      foreach(var f in new[]{
        new{Dir=Environment.GetFolderPath(Environment.SpecialFolder.Startup),Machine=false},
        new{Dir=Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),Machine=true}}) {
        try { if(!Directory.Exists(f.Dir)) continue;
          foreach(var file in Directory.GetFiles(f.Dir)) { var name=Path.GetFileName(file);
            if(name.Equals("desktop.ini",StringComparison.OrdinalIgnoreCase)) continue;
            var exe = name.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase) ? Lnk(file) : file;
            // Value is the file name with its extension, the name StartupApproved\StartupFolder
            // keys on. A shortcut that can't be resolved leaves the .lnk path as the command.
            list.Add(Make(Path.GetFileNameWithoutExtension(name), exe ?? file, f.Machine, "StartupFolder", name, file)); } } catch {}
      }
      return list;
    }

    // Every entry carries who is behind the exe (version info), whether Windows itself controls its switch,
    // and a rough estimate of how heavy it is.
    static Item Make(string name,string cmd,bool machine,string group,string value,string where) {
      // Id looks like "U|StartupFolder|App.lnk" and must match the key Set builds in dry mode, or
      // dry toggles never show.
      var it=new Item{ Name=name, Command=cmd, Machine=machine, Group=group, Value=value, Where=where,
        Id=(machine?"M|":"U|")+group+"|"+value };
      it.Exe=ExeOf(cmd);
      try {
        if(it.Exe!=null && File.Exists(it.Exe)) {
          var vi=System.Diagnostics.FileVersionInfo.GetVersionInfo(it.Exe);
          it.Publisher=vi.CompanyName??"";
          // The version description replaces the name only when it is under 60 characters.
          if(!string.IsNullOrEmpty(vi.FileDescription) && vi.FileDescription.Length<60) it.Name=vi.FileDescription;
          it.Size=new FileInfo(it.Exe).Length;
        }
      } catch {}
      it.On=Approved(machine,group,value);
      // The dry state overrides the registry, so a toggle made in dry mode still shows.
      lock(dry) { bool v; if(Dry && dry.TryGetValue(it.Id,out v)) it.On=v; }
      var low=(it.Exe??cmd??"").ToLowerInvariant();
      var pub=(it.Publisher??"").ToLowerInvariant();
      // Only Defender's own starter is a hard lock (Windows controls the kill switch). OneDrive and co. are user apps: ambient path does not equal system owner...
      it.Locked = low.Contains("securityhealthsystray") || low.Contains("\\windows defender\\") || low.Contains("windowsdefender");
      // Publishers are matched by substring, so any company name containing one of these words
      // counts.
      it.Check = !it.Locked && (low.Contains("\\system32\\") || low.Contains("\\syswow64\\") ||
        new[]{"realtek","intel","advanced micro devices","nvidia","synaptics","elan","dolby","logitech","razer"}.Any(v=>pub.Contains(v)));
      var heavy=new[]{"teams","discord","steam","onedrive","epicgames","spotify","adobe","creative cloud","dropbox","skype",
        "zoom","battle.net","origin","eadesktop","riot","wallpaper","msedge","chrome","opera","brave","vivaldi"};
      // A command on the heavy list scores 3 at any size. Otherwise 70 MB gives 3, 10 MB gives 2
      // and 5 MB gives 1, and an exe that wasn't found (Size 0) gives 1.
      it.Impact = heavy.Any(h=>low.Contains(h)) || it.Size>60L*1024*1024 ? 3 : it.Size>8L*1024*1024 ? 2 : 1;
      return it;
    }

    // "C:\Program Files\A\a.exe" /args  ->  C:\...\a.exe   |   C:\...\whole.exe /args  ->  C:\...\whole.exe
    static string ExeOf(string cmd) {
      if(string.IsNullOrEmpty(cmd)) return null;
      var s=Environment.ExpandEnvironmentVariables(cmd.Trim());
      // Returns the text between the first two quotes. Empty quotes or a missing closing quote
      // give null.
      if(s.StartsWith("\"")) { int q=s.IndexOf('"',1); return q>1?s.Substring(1,q-1):null; }
      // Without quotes the path ends at the first ".exe": "C:\A\a.exe /x" gives "C:\A\a.exe".
      int ex=s.IndexOf(".exe",StringComparison.OrdinalIgnoreCase);
      if(ex>0) return s.Substring(0,ex+4);
      // Otherwise the whole string if it names a file, else everything before the first space.
      return File.Exists(s)?s:s.Split(' ')[0];
    }

    // the shortcut's TARGET, not the .lnk: WScript.Shell COM, no extra assembly in the binary...
    static string Lnk(string lnk) {
      try {
        // Late-bound COM through the ProgID, so no interop assembly is referenced.
        var t=Type.GetTypeFromProgID("WScript.Shell"); var sh=Activator.CreateInstance(t);
        var sc=t.InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,sh,new object[]{lnk});
        var target=(string)sc.GetType().InvokeMember("TargetPath",System.Reflection.BindingFlags.GetProperty,null,sc,null);
        return string.IsNullOrEmpty(target)?null:target;
      } catch { return null; }
    }

    static bool Approved(bool machine,string group,string value) {
      try { using(var k=(machine?Registry.LocalMachine:Registry.CurrentUser).OpenSubKey(ApprovedKey+group)) {
        var b=k==null?null:k.GetValue(value) as byte[];
        // No key, no value or empty data reads as on. A set low bit in the first byte means off
        // (03) and a clear one means on (02). A read failure also reads as on.
        return b==null || b.Length==0 || (b[0]&0x1)==0; } } catch { return true; }
    }

    // The state bit byte: on -> 02 0.., off -> 03 with a 64-bit disable timestamp in the last 8 bytes.
    // In dry mode the on/off states are kept here instead of the registry; every access takes the lock.
    static Dictionary<string,bool> dry=new Dictionary<string,bool>();

    public static bool Dry;

    public static void Set(bool machine,string group,string value,bool on) {
      if(Dry) { lock(dry) dry[(machine?"M|":"U|")+group+"|"+value]=on; return; }
      // CreateSubKey makes the approval key if it is missing. Writing under HKLM needs admin, and
      // a failure reaches the caller.
      using(var k=(machine?Registry.LocalMachine:Registry.CurrentUser).CreateSubKey(ApprovedKey+group)) {
        var b=new byte[12]; b[0]= (byte)(on?0x02:0x03);
        // The FILETIME fills bytes 4 to 11, the last 8 of the 12.
        if(!on) { var ft=BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()); Array.Copy(ft,0,b,4,8); }
        k.SetValue(value, b, RegistryValueKind.Binary);
      }
    }
  }
}
