using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace DiskSpace
{
    // Installed programs as the registry's Uninstall keys list them, what a program leaves behind
    // after its uninstaller ran, and the registry entries whose program or file is gone.
    internal static class Apps
    {
        // A test PC in this folder (--apps-fake): its programs are those registered with their
        // files inside it, its places are its own AppData, ProgramData and Program Files, and
        // what is deleted is moved into its _binned folder. Nothing outside it is offered,
        // touched or deleted.
        public static string FakeRoot;
        // Polled by the scans and the waits; set by the page's Stop.
        public static volatile bool StopNow;

        const string UninstKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string Label = "Uninstall leftovers";   // what LeftRecs.Present reads in the deleted log

        // Windows' own folders and those many programs share: never one program's leftovers.
        internal static readonly HashSet<string> Shared = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Microsoft", "Microsoft.NET", "Microsoft Help", "Microsoft Office", "Windows", "WindowsApps", "ModifiableWindowsApps",
            "Windows Defender", "Windows Mail", "Windows Media Player", "Windows NT", "Windows Photo Viewer", "Windows Sidebar",
            "Windows Security", "WindowsPowerShell", "Internet Explorer", "Common Files", "Reference Assemblies", "MSBuild", "dotnet",
            "Packages", "Temp", "Package Cache", "Installer", "Uninstall Information", "Programs", "Start Menu", "Desktop",
            "Documents", "Templates", "Favorites", "Classes", "Policies", "Wow6432Node", "Clients", "RegisteredApplications",
            "Intel", "AMD", "NVIDIA", "Google", "Mozilla", "Apple", "Adobe", "Oracle", "Python", "JavaSoft", "VirtualStore",
            "Comms", "ConnectedDevicesPlatform", "CrashDumps", "D3DSCache", "PeerDistRepub", "SoftwareDistribution", "ssh",
            "USOPrivate", "USOShared", "Publishers", "Application Data", "AppDataLow", "ODBC", "Setup", "_binned" };

        // ---------------------------------------------------------------- the installed list

        public static List<AppInfo> List()
        {
            var l = new List<AppInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // HKLM is read in its 64-bit view, where the 32-bit programs sit under WOW6432Node.
            Read(l, seen, "HKLM\\" + UninstKey, "M64", "64-bit");
            Read(l, seen, @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "M32", "32-bit");
            Read(l, seen, "HKCU\\" + UninstKey, "U", "");
            return l.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        static void Read(List<AppInfo> l, HashSet<string> seen, string path, string id, string bits)
        {
            using (RegistryKey u = Open(path, false))
            {
                if (u == null) return;
                foreach (string sub in u.GetSubKeyNames())
                    try
                    {
                        using (RegistryKey k = u.OpenSubKey(sub))
                        {
                            if (k == null) continue;
                            string name = Str(k, "DisplayName");
                            // Hidden parts, updates of other programs and nameless keys are not
                            // programs of their own, as in Windows' own list.
                            if (name.Length == 0 || Dw(k, "SystemComponent") == 1 || Str(k, "ParentKeyName").Length > 0
                                || Regex.IsMatch(Str(k, "ReleaseType"), "update|hotfix", RegexOptions.IgnoreCase)) continue;
                            var a = new AppInfo
                            {
                                Id = id + ":" + sub, Name = name.Trim(), Version = Str(k, "DisplayVersion"), Publisher = Str(k, "Publisher"),
                                Date = Day(Str(k, "InstallDate")), Location = Str(k, "InstallLocation").Trim('"').TrimEnd('\\'),
                                Uninstall = Str(k, "UninstallString"), Url = Str(k, "URLInfoAbout"), IconSpec = Str(k, "DisplayIcon"),
                                Icon = "", Bits = bits, RegPath = path + "\\" + sub, Comment = Str(k, "Comments"),
                                Size = Dw(k, "EstimatedSize") * 1024L, Msi = Dw(k, "WindowsInstaller") == 1
                            };
                            if (a.Url.Length == 0) a.Url = Str(k, "HelpLink");
                            // On a test PC only the programs with their files in its folder are there.
                            if (FakeRoot != null && !Under(a.Location, FakeRoot) && !Under(Exe(a.IconSpec), FakeRoot) && !Under(Exe(a.Uninstall), FakeRoot)) continue;
                            // Where a program sits in both views (a 32-bit Windows), it is listed once.
                            if (seen.Add(a.Name + "|" + a.Version + "|" + a.Location)) l.Add(a);
                        }
                    }
                    catch (Exception e) { App.Log("apps " + sub + ": " + e.Message); }
            }
        }

        static string Str(RegistryKey k, string v)
        {
            object o = k.GetValue(v);
            return o is string ? ((string)o).Trim() : o == null || o is byte[] || o is string[] ? "" : o.ToString();
        }
        static int Dw(RegistryKey k, string v)
        {
            object o = k.GetValue(v); int n;
            return o is int ? (int)o : o != null && int.TryParse(o.ToString(), out n) ? n : 0;
        }
        // InstallDate is yyyyMMdd; anything else is shown as it is.
        static string Day(string d) { return Regex.IsMatch(d, @"^\d{8}$") ? d.Substring(0, 4) + "-" + d.Substring(4, 2) + "-" + d.Substring(6, 2) : d; }

        // The program file a command line or an icon spec names: "C:\a b\x.exe" /S, C:\x.exe,0.
        static string Exe(string cmd)
        {
            cmd = Environment.ExpandEnvironmentVariables((cmd ?? "").Trim());
            if (cmd.StartsWith("\"")) { int q = cmd.IndexOf('"', 1); return q > 0 ? cmd.Substring(1, q - 1) : cmd.Trim('"'); }
            var m = Regex.Match(cmd, @"^.*?\.(exe|dll|ico|png|bat|cmd|msi)(?=$|[\s,])", RegexOptions.IgnoreCase);
            if (m.Success) return m.Value;
            int c = cmd.LastIndexOf(',');
            return c > 0 && Regex.IsMatch(cmd.Substring(c + 1).Trim(), @"^-?\d+$") ? cmd.Substring(0, c) : cmd;
        }

        // A 48x48 PNG of the icon a DisplayIcon-style spec names, as a data URI.
        public static string IconData(string spec, string fallback)
        {
            try
            {
                string p = Exe(spec);
                if (p.Length == 0 || !File.Exists(p) || (FakeRoot != null && !Under(p, FakeRoot))) return fallback;
                string x = Path.GetExtension(p).ToLowerInvariant();
                using (Image img = x == ".ico" ? new Icon(p, 48, 48).ToBitmap() : x == ".png" || x == ".jpg" || x == ".bmp" ? Image.FromFile(p) : Icon.ExtractAssociatedIcon(p).ToBitmap())
                    return Png48(img);
            }
            catch { return fallback; }
        }

        // An image scaled to 48x48, as a PNG data URI.
        internal static string Png48(Image img)
        {
            using (var bmp = new Bitmap(48, 48))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, 0, 0, 48, 48);
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
            }
        }

        // Bytes in a folder tree. The budget caps how many entries are looked at; past it the sum
        // so far is returned.
        public static long FolderSize(string path, int budget)
        {
            int files, dirs; return FolderSize(path, out files, out dirs, budget);
        }
        public static long FolderSize(string path, out int files, out int dirs, int budget)
        {
            files = 0; dirs = 0; int left = budget;
            return Walk(path, ref left, ref files, ref dirs);
        }
        // left goes below 0 when the budget ran out before the tree was done.
        static long Walk(string path, ref int left, ref int files, ref int dirs)
        {
            long sz = 0;
            var todo = new Stack<string>(); todo.Push(path);
            while (todo.Count > 0)
            {
                if (left < 0 || StopNow) { left = -1; break; }
                IEnumerable<FileSystemInfo> kids;
                try { kids = new DirectoryInfo(todo.Pop()).EnumerateFileSystemInfos().ToList(); } catch { continue; }
                foreach (var k in kids)
                {
                    if (--left < 0) break;
                    if ((k.Attributes & FileAttributes.Directory) != 0)
                    {
                        dirs++;
                        // A junction leads elsewhere: its target is not in this folder.
                        if ((k.Attributes & FileAttributes.ReparsePoint) == 0) todo.Push(k.FullName);
                    }
                    else { files++; try { sz += ((FileInfo)k).Length; } catch { } }
                }
            }
            return sz;
        }

        // ---------------------------------------------------------------- the places

        // Paths are compared with every separator as a backslash, so "a/b" and "a\\b" match.
        static string N(string p) { return (p ?? "").Replace(Path.AltDirectorySeparatorChar, '\\').Replace(Path.DirectorySeparatorChar, '\\').TrimEnd('\\'); }
        // True when p lies inside dir (not dir itself).
        internal static bool Under(string p, string dir)
        {
            p = N(p); dir = N(dir);
            return dir.Length > 0 && p.Length > dir.Length + 1 && p[dir.Length] == '\\' && p.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
        }
        static bool Same(string a, string b)
        {
            return N(a).Length > 0 && N(a).Equals(N(b), StringComparison.OrdinalIgnoreCase);
        }
        static string Sf(Environment.SpecialFolder f) { try { return Environment.GetFolderPath(f); } catch { return ""; } }

        // Where leftovers are looked for, each with its place name: AppData, ProgramData and
        // Program Files, or their stand-ins on a test PC.
        internal static List<string[]> Roots()
        {
            var r = new List<string[]>();
            if (FakeRoot != null)
                foreach (var p in new[] { @"AppData\Roaming", @"AppData\Local", @"AppData\LocalLow", "ProgramData", "Program Files", "Program Files (x86)" })
                    r.Add(new[] { Path.Combine(FakeRoot, p), p.StartsWith("AppData") ? "AppData" : p.StartsWith("Program Files") ? "Program Files" : p });
            else
            {
                string local = Sf(Environment.SpecialFolder.LocalApplicationData);
                r.Add(new[] { Sf(Environment.SpecialFolder.ApplicationData), "AppData" });
                r.Add(new[] { local, "AppData" });
                r.Add(new[] { local.Length > 0 ? Path.Combine(Path.GetDirectoryName(local) ?? "", "LocalLow") : "", "AppData" });
                r.Add(new[] { Sf(Environment.SpecialFolder.CommonApplicationData), "ProgramData" });
                r.Add(new[] { Environment.GetEnvironmentVariable("ProgramW6432") ?? Sf(Environment.SpecialFolder.ProgramFiles), "Program Files" });
                r.Add(new[] { Sf(Environment.SpecialFolder.ProgramFilesX86), "Program Files" });
            }
            return r.Where(x => x[0].Length > 3).GroupBy(x => x[0], StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }
        // The Start Menu's program folders, where shortcuts are.
        static List<string> Menus()
        {
            var m = new List<string>();
            if (FakeRoot != null)
            {
                m.Add(Path.Combine(FakeRoot, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs"));
                m.Add(Path.Combine(FakeRoot, @"ProgramData\Microsoft\Windows\Start Menu\Programs"));
            }
            else { m.Add(Sf(Environment.SpecialFolder.Programs)); m.Add(Sf(Environment.SpecialFolder.CommonPrograms)); }
            return m.Where(x => x.Length > 3).ToList();
        }

        // A drive root, the profile, Windows' own folders, the places themselves or a folder
        // holding one of them: never offered and never deleted.
        static bool MainFolder(string p)
        {
            p = N(p);
            if (p.Length <= 3) return true;
            try { if (Same(p, Path.GetPathRoot(p))) return true; } catch { return true; }
            string win = Sf(Environment.SpecialFolder.Windows);
            if (win.Length > 3 && (Same(p, win) || Under(p, win))) return true;
            if (p.IndexOf(@"\WindowsApps", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var main = new List<string> { Sf(Environment.SpecialFolder.UserProfile), Sf(Environment.SpecialFolder.Personal),
                Sf(Environment.SpecialFolder.DesktopDirectory), Sf(Environment.SpecialFolder.CommonProgramFiles),
                Sf(Environment.SpecialFolder.CommonProgramFilesX86), FakeRoot };
            main.AddRange(Roots().Select(x => x[0]));
            main.AddRange(Menus());
            return main.Any(m => !string.IsNullOrEmpty(m) && (Same(p, m) || Under(m, p)));
        }

        static string PlaceOf(string p)
        {
            foreach (var r in Roots()) if (Under(p, r[0])) return r[1];
            foreach (var m in Menus()) if (Under(p, m)) return "Start Menu";
            return "Program Files";   // a program's own folder elsewhere, where it was installed
        }

        // ---------------------------------------------------------------- the leftover search

        // A program's name as it is matched: "Foo Bar 2.1 (x64)" gives "foobar".
        static string NameKey(string n)
        {
            n = Regex.Replace(n ?? "", @"\(.*?\)|\[.*?\]", " ");
            n = Regex.Replace(n, @"\s+(v|version\s*)?\d+([.\-_]\d+)*\b.*$", "", RegexOptions.IgnoreCase);
            n = Regex.Replace(n, @"\b(x64|x86|64-bit|32-bit)\b", "", RegexOptions.IgnoreCase);
            return LeftRecs.KeyOf(n);
        }
        static string PubKey(string p)
        {
            return Regex.Replace(LeftRecs.KeyOf(p), "(incorporated|inc|ltd|llc|gmbh|corporation|corp|limited|software|co)$", "");
        }

        static readonly string[] WhyText = { "", "Safe to delete", "Probably safe", "Check first" };

        // Level 0 Safe: the program's own folder and folders, keys and shortcuts named exactly
        // after it (also under its publisher's). 1 Moderate: also those whose name starts with
        // its name ("FooUpdater"). 2 Advanced: also those whose name holds it, and its
        // publisher's folder and key where no other installed program shares that publisher.
        public static List<Leftover> Scan(AppInfo app, int level, List<AppInfo> apps)
        {
            var l = new List<Leftover>();
            var others = (apps ?? new List<AppInfo>()).Where(x => x != null && x.Id != app.Id && x.Id != "reg" && !Same(x.Location, app.Location)).ToList();
            var names = new HashSet<string> { NameKey(app.Name), LeftRecs.KeyOf(app.Name) };
            if ((app.Location ?? "").Length > 3) names.Add(LeftRecs.KeyOf(Path.GetFileName(app.Location.TrimEnd('\\'))));
            names.RemoveWhere(x => x.Length < 3);
            var otherNames = new HashSet<string>(others.SelectMany(x => new[] { NameKey(x.Name), LeftRecs.KeyOf(x.Name) }).Where(x => x.Length >= 3));
            names.ExceptWith(otherNames);
            string pub = PubKey(app.Publisher);
            bool pubOwn = pub.Length >= 3 && !others.Any(x => PubKey(x.Publisher) == pub) && !names.Contains(pub);
            if (names.Count == 0) return l;

            // How sure a name makes it: 0 = not this program's.
            Func<string, int> sure = nm =>
            {
                string k = LeftRecs.KeyOf(nm);
                if (k.Length < 3 || Shared.Contains(nm) || otherNames.Contains(k)) return 0;
                if (names.Contains(k)) return 1;
                if (level >= 1 && names.Any(n => k.StartsWith(n))) return 2;
                if (level >= 2 && names.Any(n => n.Length >= 4 && k.Contains(n))) return 3;
                return 0;
            };
            Action<string, string, int> dir = (p, place, s) =>
            {
                if (MainFolder(p) || l.Any(x => x.Kind == "dir" && (Same(x.Path, p) || Under(p, x.Path)))) return;
                // Another program's folder, or one holding it, stays.
                if (others.Any(o => (o.Location ?? "").Length > 3 && (Same(o.Location, p) || Under(o.Location, p) || Under(p, o.Location)))) return;
                l.RemoveAll(x => x.Kind != "reg" && Under(x.Path, p));
                l.Add(new Leftover { Kind = "dir", Path = p, Value = "", Place = place, Sure = s, Why = WhyText[s] });
            };

            // 1) where it was installed
            if ((app.Location ?? "").Length > 3 && Directory.Exists(app.Location) && (FakeRoot == null || Under(app.Location, FakeRoot)))
                dir(app.Location, PlaceOf(app.Location), 1);
            // 2) the places, and its publisher's folder in them
            foreach (var r in Roots())
            {
                if (StopNow) return new List<Leftover>();
                string[] ds; try { ds = Directory.GetDirectories(r[0]); } catch { continue; }
                foreach (string d in ds)
                {
                    // A junction leads elsewhere: what it shows is not in this place.
                    try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
                    string nm = Path.GetFileName(d);
                    int s = sure(nm);
                    if (s > 0) { dir(d, r[1], s); continue; }
                    if (pub.Length < 3 || PubKey(nm) != pub || Shared.Contains(nm)) continue;
                    if (level >= 2 && pubOwn) { dir(d, r[1], 3); continue; }
                    try { foreach (string d2 in Directory.GetDirectories(d)) { int s2 = sure(Path.GetFileName(d2)); if (s2 > 0) dir(d2, r[1], s2); } } catch { }
                }
            }
            // 3) its shortcuts
            if (level >= 1)
                foreach (string m in Menus())
                {
                    string[] fs; try { fs = Directory.GetFileSystemEntries(m); } catch { continue; }
                    foreach (string f in fs)
                    {
                        bool isDir = Directory.Exists(f);
                        if (!isDir && !f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) continue;
                        int s = sure(Path.GetFileNameWithoutExtension(f));
                        if (s == 0) continue;
                        if (isDir) dir(f, "Start Menu", s);
                        else l.Add(new Leftover { Kind = "file", Path = f, Value = "", Place = "Start Menu", Sure = s, Why = WhyText[s] });
                    }
                }
            // 4) the registry: its entry in the installed list if it is still there (a forced
            // removal), and its keys under Software
            if (!string.IsNullOrEmpty(app.RegPath))
                using (RegistryKey k = Open(app.RegPath, false))
                    if (k != null) AddKey(l, app.RegPath, "Uninstall list", 1, k);
            foreach (string sw in new[] { @"HKCU\Software", @"HKLM\SOFTWARE", @"HKLM\SOFTWARE\WOW6432Node" })
            {
                if (StopNow) return new List<Leftover>();
                string[] subs;
                using (RegistryKey k = Open(sw, false)) { if (k == null) continue; try { subs = k.GetSubKeyNames(); } catch { continue; } }
                foreach (string sub in subs)
                {
                    int s = sure(sub);
                    // A whole key when it is taken, else a publisher's subkeys as below: a level
                    // never offers less than the one below it.
                    if (s > 0) using (RegistryKey k = Open(sw + "\\" + sub, false)) if (AddKey(l, sw + "\\" + sub, "Registry", s, k)) continue;
                    if (pub.Length < 3 || PubKey(sub) != pub || Shared.Contains(sub)) continue;
                    if (level >= 2 && pubOwn) using (RegistryKey k = Open(sw + "\\" + sub, false)) if (AddKey(l, sw + "\\" + sub, "Registry", 3, k)) continue;
                    string[] subs2;
                    using (RegistryKey k = Open(sw + "\\" + sub, false)) { if (k == null) continue; try { subs2 = k.GetSubKeyNames(); } catch { continue; } }
                    foreach (string sub2 in subs2)
                    {
                        int ss = sure(sub2);
                        if (ss > 0) using (RegistryKey k = Open(sw + "\\" + sub + "\\" + sub2, false)) AddKey(l, sw + "\\" + sub + "\\" + sub2, "Registry", ss, k);
                    }
                }
            }

            // sizes, dates and who may delete it
            for (int i = 0; i < l.Count; i++)
            {
                var x = l[i];
                x.Id = i;
                try
                {
                    if (x.Kind == "dir") { int f, d; x.Size = FolderSize(x.Path, out f, out d, 300000); x.Files = f; x.Dirs = d; x.When = Directory.GetLastWriteTime(x.Path).ToString("yyyy-MM-dd"); }
                    else if (x.Kind == "file") { x.Size = new FileInfo(x.Path).Length; x.When = File.GetLastWriteTime(x.Path).ToString("yyyy-MM-dd"); }
                }
                catch { }
                x.Admin = x.Kind == "reg" ? x.Path.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) : NeedsAdmin(x.Path);
                if (x.Note == null) x.Note = Explain(x);
            }
            return l;
        }

        // A whole key. On a test PC only a key that names a path inside its folder is its own.
        // True when the key is among the leftovers, taken now or before.
        static bool AddKey(List<Leftover> l, string path, string place, int s, RegistryKey k)
        {
            if (k == null || l.Any(x => x.Kind == "reg" && (x.Path.Equals(path, StringComparison.OrdinalIgnoreCase) || path.StartsWith(x.Path + "\\", StringComparison.OrdinalIgnoreCase)))) return k != null;
            string file = "";
            try { file = k.GetValueNames().Select(v => Str(k, v)).FirstOrDefault(v => Rooted(Exe(v)) && (FakeRoot == null || Under(Exe(v), FakeRoot))) ?? ""; } catch { }
            if (FakeRoot != null && file.Length == 0) return false;
            l.RemoveAll(x => x.Kind == "reg" && x.Path.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase));
            l.Add(new Leftover { Kind = "reg", Path = path, Value = "", Place = place, Sure = s, Why = WhyText[s], File = file, Key = path });
            return true;
        }
        static bool Rooted(string p) { try { return p.Length > 3 && Path.IsPathRooted(p) && !p.StartsWith("\\\\"); } catch { return false; } }

        // Registry entries whose program or file is gone: installed-list entries whose folder
        // and uninstaller are both gone, App Paths whose program is gone, shared files that are
        // gone. On a test PC, only those that name a file inside its folder.
        public static List<Leftover> RegScan(List<AppInfo> apps)
        {
            var l = new List<Leftover>();
            Func<string, bool> gone = f => Rooted(f) && !File.Exists(f) && !Directory.Exists(f) && (FakeRoot == null || Under(f, FakeRoot));
            Action<string, string, string, string, string> add = (path, val, place, file, note) =>
                l.Add(new Leftover { Id = l.Count, Kind = "reg", Path = path, Value = val, Place = place, Sure = 1, Why = WhyText[1], File = file, Key = path, Note = note, Admin = path.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) });
            foreach (string u in new[] { "HKLM\\" + UninstKey, @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "HKCU\\" + UninstKey })
                foreach (string sub in Subs(u))
                {
                    if (StopNow) return new List<Leftover>();
                    using (RegistryKey k = Open(u + "\\" + sub, false))
                    {
                        if (k == null) continue;
                        string loc = Str(k, "InstallLocation").Trim('"').TrimEnd('\\'), un = Exe(Str(k, "UninstallString"));
                        // msiexec is Windows' own: such an entry is judged by its folder alone.
                        bool unThere = Rooted(un) && File.Exists(un) && !Path.GetFileName(un).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase);
                        if (loc.Length > 0 && gone(loc) && !unThere)
                            add(u + "\\" + sub, "", "Uninstall list", loc, (Str(k, "DisplayName").Length > 0 ? Str(k, "DisplayName") : sub) + " - its folder " + loc + " is gone");
                        else if (loc.Length == 0 && un.Length > 0 && gone(un))
                            add(u + "\\" + sub, "", "Uninstall list", un, (Str(k, "DisplayName").Length > 0 ? Str(k, "DisplayName") : sub) + " - its uninstaller " + un + " is gone");
                    }
                }
            foreach (string ap in new[] { @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths", @"HKCU\Software\Microsoft\Windows\CurrentVersion\App Paths" })
                foreach (string sub in Subs(ap))
                    using (RegistryKey k = Open(ap + "\\" + sub, false))
                    {
                        string exe = k == null ? "" : Exe(Str(k, ""));
                        if (gone(exe)) add(ap + "\\" + sub, "", "App Paths", exe, sub + " - its program " + exe + " is gone");
                    }
            string sd = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs";
            using (RegistryKey k = Open(sd, false))
                if (k != null)
                    foreach (string v in k.GetValueNames())
                        if (gone(v)) add(sd, v, "Shared files", v, "A count for " + v + ", which is gone");
            return l;
        }
        static string[] Subs(string path)
        {
            try { using (RegistryKey k = Open(path, false)) return k == null ? new string[0] : k.GetSubKeyNames(); }
            catch { return new string[0]; }
        }

        // ---------------------------------------------------------------- one leftover

        public static bool Exists(Leftover lo)
        {
            try
            {
                if (lo.Kind == "dir") return (FakeRoot == null || Under(lo.Path, FakeRoot)) && Directory.Exists(lo.Path);
                if (lo.Kind == "file") return (FakeRoot == null || Under(lo.Path, FakeRoot)) && File.Exists(lo.Path);
                using (RegistryKey k = Open(lo.Path, false))
                    return k != null && (string.IsNullOrEmpty(lo.Value) || k.GetValueNames().Contains(lo.Value, StringComparer.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        // Machine-wide places: only an administrator may delete there.
        public static bool NeedsAdmin(string path)
        {
            path = path ?? "";
            if (path.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) || path.StartsWith("HKCR", StringComparison.OrdinalIgnoreCase)) return true;
            string place = PlaceOf(path);
            return place == "ProgramData" || place == "Program Files"
                || (place == "Start Menu" && Menus().Skip(1).Any(m => Under(path, m)));
        }

        public static string Explain(Leftover lo)
        {
            if (lo.Kind == "reg")
                return lo.Place == "Uninstall list" ? "Its entry in the list of installed programs"
                     : !string.IsNullOrEmpty(lo.Value) ? "A setting it left in the registry" : "Its settings in the registry";
            if (lo.Kind == "file") return lo.Path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? "A shortcut to it" : "A file it left";
            switch (lo.Place)
            {
                case "AppData": return "Settings and data it kept for you";
                case "ProgramData": return "Data it kept for every user of this PC";
                case "Start Menu": return "Its shortcuts";
                default: return "What is left of its program folder";
            }
        }

        // A registry key by its full name: HKCU\..., HKLM\... (64-bit view), HKCR\..., HKU\...
        // Null when it is not there.
        public static RegistryKey Open(string path, bool writable)
        {
            path = (path ?? "").Trim().TrimEnd('\\');
            int i = path.IndexOf('\\');
            string hive = (i < 0 ? path : path.Substring(0, i)).ToUpperInvariant(), rest = i < 0 ? "" : path.Substring(i + 1);
            RegistryKey b;
            switch (hive)
            {
                case "HKCU": case "HKEY_CURRENT_USER": b = Registry.CurrentUser; break;
                case "HKLM": case "HKEY_LOCAL_MACHINE":
                    try { b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); } catch { b = Registry.LocalMachine; }
                    break;
                case "HKCR": case "HKEY_CLASSES_ROOT": b = Registry.ClassesRoot; break;
                case "HKU": case "HKEY_USERS": b = Registry.Users; break;
                default: return null;
            }
            return b.OpenSubKey(rest, writable);
        }

        // ---------------------------------------------------------------- the uninstaller

        // Starts the program's own uninstaller. On a test PC nothing is run: its entry is taken
        // out of the installed list, as its uninstaller would.
        public static Process StartUninstall(AppInfo app)
        {
            if (FakeRoot != null)
            {
                int cut = app.RegPath.LastIndexOf('\\');
                using (RegistryKey k = Open(app.RegPath.Substring(0, cut), true))
                    if (k != null) k.DeleteSubKeyTree(app.RegPath.Substring(cut + 1), false);
                return null;
            }
            string cmd = Environment.ExpandEnvironmentVariables((app.Uninstall ?? "").Trim());
            if (cmd.Length == 0) throw new Exception("it names no uninstaller");
            string exe = Exe(cmd), args = cmd.Substring(Math.Min(cmd.Length, cmd.StartsWith("\"") ? exe.Length + 2 : exe.Length)).Trim();
            // MsiExec /I{...} only repairs; /X removes.
            if (app.Msi && Path.GetFileName(exe).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
                args = Regex.Replace(args, @"/I(?=\{)", "/X", RegexOptions.IgnoreCase);
            return Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
        }

        // Waits until the uninstaller and what it started are done - many copy themselves to Temp
        // and run from there - or the program is no longer listed, or stop says so.
        public static void WaitUninstall(Process p, AppInfo app, HashSet<int> before, Func<bool> stop)
        {
            while (!stop())
            {
                bool run = false;
                try { run = !p.HasExited; } catch { }
                if (!run)
                {
                    if (!StillListed(app)) return;
                    foreach (Process q in Process.GetProcesses())
                        try
                        {
                            if (!before.Contains(q.Id) && q.Id != p.Id && Regex.IsMatch(q.ProcessName, @"^(un|au_|_iu|msiexec|setup|uninst)", RegexOptions.IgnoreCase)) run = true;
                        }
                        catch { }
                        finally { q.Dispose(); }
                    if (!run) return;
                }
                Thread.Sleep(500);
            }
        }

        public static bool StillListed(AppInfo app)
        {
            return List().Any(x => x.Id == app.Id);
        }

        // ---------------------------------------------------------------- peeks

        // Who left a registry entry: the program its folder's main file names, else the key's
        // own name. Only the files are read, never the registry.
        public static Dictionary<string, object> LeftBy(AppInfo app, string folder, List<AppInfo> apps, string key)
        {
            var o = new Dictionary<string, object> { { "folder", folder ?? "" }, { "there", false }, { "name", app != null ? app.Name : "" }, { "company", app != null ? app.Publisher : "" }, { "installed", "" } };
            var seg = (key ?? "").Split('\\').Where(s => s.Length > 0 && !Shared.Contains(s) && !Regex.IsMatch(s, @"^(HK\w+|software|uninstall|currentversion|app paths|\{.*\})$", RegexOptions.IgnoreCase)).ToList();
            if ((string)o["name"] == "" && seg.Count > 0) o["name"] = seg.Last();
            if (string.IsNullOrEmpty(folder) || (FakeRoot != null && !Under(folder, FakeRoot))) return o;
            try
            {
                if (!Directory.Exists(folder)) return o;
                o["there"] = true;
                string exe = Directory.GetFiles(folder, "*.exe").OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault();
                if (exe != null)
                {
                    var v = FileVersionInfo.GetVersionInfo(exe);
                    if (!string.IsNullOrEmpty(v.ProductName)) o["name"] = v.ProductName;
                    if (!string.IsNullOrEmpty(v.CompanyName)) o["company"] = v.CompanyName;
                }
                var own = (apps ?? new List<AppInfo>()).FirstOrDefault(a => Same(a.Location, folder) || Under(folder, a.Location));
                if (own != null) o["installed"] = own.Name;
            }
            catch { }
            return o;
        }

        // A look into a folder: its entries (and theirs, depth levels down) with their sizes.
        // "size" is null when the budget of entries ran out before the whole tree was counted.
        public static Dictionary<string, object> PeekDir(string path, int depth, int budget)
        {
            var items = new List<object>();
            var o = new Dictionary<string, object> { { "path", path }, { "size", null }, { "files", 0 }, { "dirs", 0 }, { "items", items } };
            if (FakeRoot != null && !Under(path, FakeRoot)) return o;
            int left = budget, files = 0, dirs = 0; long total = 0;
            try
            {
                foreach (var k in new DirectoryInfo(path).EnumerateFileSystemInfos())
                {
                    if (--left < 0) break;
                    if ((k.Attributes & FileAttributes.Directory) != 0)
                    {
                        dirs++;
                        int f = 0, d = 0, was = left;
                        long s = (k.Attributes & FileAttributes.ReparsePoint) != 0 ? 0 : Walk(k.FullName, ref left, ref f, ref d);
                        files += f; dirs += d; total += s;
                        var it = new Dictionary<string, object> { { "name", k.Name }, { "dir", true }, { "size", s }, { "files", f } };
                        if (depth > 0 && left >= 0) it["items"] = PeekDir(k.FullName, depth - 1, Math.Max(1, was))["items"];
                        items.Add(it);
                    }
                    else
                    {
                        files++; long s = ((FileInfo)k).Length; total += s;
                        items.Add(new Dictionary<string, object> { { "name", k.Name }, { "dir", false }, { "size", s }, { "files", 1 } });
                    }
                }
            }
            catch { return o; }
            items.Sort((a, b) => ((long)((Dictionary<string, object>)b)["size"]).CompareTo((long)((Dictionary<string, object>)a)["size"]));
            if (items.Count > 50) items.RemoveRange(50, items.Count - 50);
            o["files"] = files; o["dirs"] = dirs;
            if (left >= 0) o["size"] = total;
            return o;
        }

        public static object Peek(string path)
        {
            return PeekDir(path, 0, 5000)["items"];
        }

        // What a registry key or value holds, as text.
        public static string RegInfo(string path, string value, string kind)
        {
            if (kind != "reg") return "";
            using (RegistryKey k = Open(path, false))
            {
                if (k == null) return "(not there any more)";
                var sb = new StringBuilder();
                foreach (string v in k.GetValueNames().Where(x => string.IsNullOrEmpty(value) || x.Equals(value, StringComparison.OrdinalIgnoreCase)).Take(40))
                {
                    object d = k.GetValue(v);
                    sb.AppendLine((v.Length == 0 ? "(Default)" : v) + " = " + (d is string[] ? string.Join("; ", (string[])d) : d is byte[] ? BitConverter.ToString((byte[])d).Replace("-", " ") : Convert.ToString(d)));
                }
                if (string.IsNullOrEmpty(value))
                {
                    string[] subs = k.GetSubKeyNames();
                    if (subs.Length > 0) sb.AppendLine(subs.Length + " key" + (subs.Length == 1 ? "" : "s") + " inside: " + string.Join(", ", subs.Take(20)) + (subs.Length > 20 ? ", …" : ""));
                }
                return sb.Length == 0 ? "(empty)" : sb.ToString().TrimEnd();
            }
        }

        // ---------------------------------------------------------------- restore point, deleting

        // "made" when Windows made it; anything else says why not.
        public static string RestorePoint(string name)
        {
            using (var c = new ManagementClass(new ManagementScope(@"\\.\root\default"), new ManagementPath("SystemRestore"), null))
            {
                ManagementBaseObject p = c.GetMethodParameters("CreateRestorePoint");
                p["Description"] = name;
                p["RestorePointType"] = 1;   // APPLICATION_UNINSTALL
                p["EventType"] = 100;        // BEGIN_SYSTEM_CHANGE
                ManagementBaseObject r = c.InvokeMethod("CreateRestorePoint", p, null);
                uint code = Convert.ToUInt32(r["ReturnValue"]);
                return code == 0 ? "made" : code == 1058 ? "System Restore is switched off" : "Windows said no (error " + code + ")";
            }
        }

        // The items an --remove-leftovers run is given, as AppDeleteWork wrote them.
        public static List<Leftover> LoadItems(string file)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<List<Leftover>>(File.ReadAllText(file)) ?? new List<Leftover>();
        }

        // Deletes the leftovers: files and folders to the Recycle Bin (on a test PC into its
        // _binned folder), registry keys and values for good. Returns { bytes freed, removed,
        // failed }; what failed is added to failed by its path.
        public static long[] Delete(List<Leftover> items, string name, List<string> failed)
        {
            long freed = 0, removed = 0, bad = 0;
            var gone = new List<Leftover>();
            foreach (Leftover lo in items)
            {
                string why = null; long size = 0;
                try
                {
                    if (lo.Kind == "dir" || lo.Kind == "file")
                    {
                        bool isDir = lo.Kind == "dir";
                        if (MainFolder(lo.Path)) why = "Windows' or one of your main folders - it stays.";
                        else if (FakeRoot != null && !Under(lo.Path, FakeRoot)) why = "Not a file of the test PC.";
                        else if (isDir ? !Directory.Exists(lo.Path) : !File.Exists(lo.Path)) why = "It is not there any more.";
                        else
                        {
                            size = isDir ? FolderSize(lo.Path, int.MaxValue) : new FileInfo(lo.Path).Length;
                            if (FakeRoot != null)
                            {
                                string b = Path.Combine(FakeRoot, "_binned"); Directory.CreateDirectory(b);
                                string to = Path.Combine(b, Guid.NewGuid().ToString("N").Substring(0, 6) + "-" + Path.GetFileName(lo.Path));
                                if (isDir) Directory.Move(lo.Path, to); else File.Move(lo.Path, to);
                            }
                            else if (isDir)
                                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(lo.Path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                            else
                                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(lo.Path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                            if (isDir ? Directory.Exists(lo.Path) : File.Exists(lo.Path)) why = "Windows did not move it.";
                            else DeletedLog.Add(lo.Path, size, Label);
                        }
                    }
                    else if (lo.Kind == "reg")
                    {
                        int cut = lo.Path.TrimEnd('\\').LastIndexOf('\\');
                        if (cut < 0 || lo.Path.IndexOf('\\') == cut && string.IsNullOrEmpty(lo.Value)) why = "A whole part of the registry - it stays.";
                        else if (FakeRoot != null && !Under(lo.File, FakeRoot)) why = "Not a key of the test PC.";
                        else if (string.IsNullOrEmpty(lo.Value))
                            using (RegistryKey k = Open(lo.Path.Substring(0, cut), true))
                            { if (k == null) why = "It is not there any more."; else k.DeleteSubKeyTree(lo.Path.Substring(cut + 1).TrimEnd('\\'), false); }
                        else
                            using (RegistryKey k = Open(lo.Path, true))
                            { if (k == null) why = "It is not there any more."; else k.DeleteValue(lo.Value, false); }
                    }
                    else why = "Unknown kind.";
                }
                catch (OperationCanceledException) { why = "Cancelled."; }
                catch (Exception e) { why = e.Message; }
                if (why == null) { freed += size; removed++; gone.Add(lo); }
                else { bad++; failed.Add(lo.Path); App.Log("leftover not deleted: " + lo.Path + " - " + why); }
            }
            LeftRecs.Deleted(name, gone);
            return new[] { freed, removed, bad };
        }
    }

    internal partial class MainForm
    {
        // Deletes the chosen leftovers: here what this process may delete, in an elevated copy
        // (--remove-leftovers) what needs an administrator. What could not go is kept in
        // appStuck for appDelayDelete.
        void AppDeleteWork(HashSet<int> want, List<Leftover> pick, string name)
        {
            var failed = new List<string>();
            long freed = 0, removed = 0;
            string refused = null;
            var high = pick.Where(x => x.Admin && !MftScanner.IsAdmin && Apps.FakeRoot == null).ToList();
            try { long[] c = Apps.Delete(pick.Except(high).ToList(), name, failed); freed += c[0]; removed += c[1]; }
            catch (Exception e) { App.Log("leftovers delete: " + e); failed.AddRange(pick.Except(high).Select(x => x.Path)); }
            if (high.Count > 0)
            {
                string got = Path.Combine(Path.GetTempPath(), "DiskSpace-left-" + Process.GetCurrentProcess().Id);
                try
                {
                    File.WriteAllText(got + ".json", new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(high));
                    // The copy keeps its records where this one does.
                    int r = Program.RunElevated((App.DataGiven ? "--data \"" + App.DataDir.TrimEnd('\\') + "\" " : "")
                        + "--remove-leftovers \"" + got + ".json\" \"" + name.Replace("\"", "") + "\" \"" + got + "\"");
                    if (r == 0 && File.Exists(got + ".txt"))
                    {
                        string[] lines = File.ReadAllText(got + ".txt").Split('\n');
                        string[] c = lines[0].Split('\t');
                        freed += long.Parse(c[0]); removed += long.Parse(c[1]);
                        failed.AddRange(lines.Skip(1).Where(x => x.Trim().Length > 0).Select(x => x.Trim()));
                    }
                    else
                    {
                        refused = r == -2 ? "you said no in Windows' window" : File.Exists(got + ".err") ? File.ReadAllText(got + ".err") : "it did not work";
                        failed.AddRange(high.Select(x => x.Path));
                    }
                }
                catch (Exception e) { refused = e.Message; failed.AddRange(high.Select(x => x.Path)); }
                foreach (string x in new[] { ".json", ".txt", ".err" }) try { File.Delete(got + x); } catch { }
            }
            // Only files and folders still there can be removed at the next restart.
            appStuck = failed.Where(x => File.Exists(x) || Directory.Exists(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // What went is no longer offered.
            appLeft = appLeft.Where(x => !want.Contains(x.Id) || Apps.Exists(x)).ToList();
            AppStep("review", failed.Count == 0 ? "ok" : "warn",
                "Deleted " + removed + (removed == 1 ? " item" : " items") + " · " + Fmt(freed) + " freed"
                + (failed.Count == 0 ? "" : " - " + failed.Count + " could not go" + (refused != null ? " (" + refused + ")" : "")
                + (appStuck.Count > 0 ? "; they can be removed at the next restart" : "")));
        }
    }
}
