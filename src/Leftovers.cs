using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Xml;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WF = System.Windows.Forms;

namespace DiskSpace
{
    // "Remembered" leftovers: when a scan turns something up, we keep where it
    // looked so the Left page can show it later, after the app is gone, at
    // which point there is nothing left to scan.
    public class LeftItem
    {
        public string Kind { get; set; }
        public string Path { get; set; }
        public string Value { get; set; }
        public string Place { get; set; }
        public string Why { get; set; }
        public int Sure { get; set; }
        public bool Deleted { get; set; }
        public string DeletedOn { get; set; }
    }
    public class LeftRec
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string Location { get; set; }
        public string IconSpec { get; set; }
        public string Icon { get; set; }
        public string Version { get; set; }
        public string Date { get; set; }
        public int Level { get; set; }
        public List<LeftItem> Items { get; set; }
    }
    internal static class LeftRecs
    {
        /// <summary>
        /// Monitor locks are reentrant, so Found, Deleted and Forget can call Load and Save while
        /// already holding this lock.
        /// </summary>
        static readonly object gate = new object();
        static string F { get { return Path.Combine(App.DataDir, "leftovers.json"); } }
        /// <summary>
        /// A new serializer is made on each use; the raised limit keeps large files with embedded
        /// icon data from failing the default length check.
        /// </summary>
        static JavaScriptSerializer J { get { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; } }
        public static List<LeftRec> Load()
        {
            // A missing file gives an empty list, and so does an unreadable or malformed one,
            // after logging.
            lock (gate) { try { return File.Exists(F) ? (J.Deserialize<List<LeftRec>>(File.ReadAllText(F)) ?? new List<LeftRec>()) : new List<LeftRec>(); } catch (Exception e) { App.Log("leftovers.json: " + e.Message); return new List<LeftRec>(); } }
        }
        static void Save(List<LeftRec> l)
        {
            lock (gate) { try { Directory.CreateDirectory(App.DataDir); File.WriteAllText(F, J.Serialize(l)); } catch (Exception e) { App.Log("leftovers.json: " + e.Message); } }
        }
        /// <summary>
        /// Lowercases and keeps only a-z and 0-9, e.g. "Foo Bar 2.0" becomes "foobar20", so
        /// spacing, punctuation and case differences map to one record.
        /// </summary>
        public static string KeyOf(string name) { return Regex.Replace((name ?? "").ToLowerInvariant(), @"[^a-z0-9]", ""); }
        static string Id(string kind, string path, string val) { return kind + "|" + path + "|" + (val ?? ""); }
        public static void Found(AppInfo a, int level, List<Leftover> found)
        {
            if (a == null || a.Id == "reg") return;   // registry remnants have no home
            lock (gate)
            {
                var all = Load();
                string k = KeyOf(a.Name);
                // A name with no letters or digits has no key and is not remembered.
                if (k.Length == 0) return;
                var r = all.FirstOrDefault(x => x.Key == k);
                if (r == null) { r = new LeftRec { Key = k, Items = new List<LeftItem>() }; all.Add(r); }
                r.Name = a.Name;
                if (!string.IsNullOrEmpty(a.Publisher)) r.Publisher = a.Publisher;
                if (!string.IsNullOrEmpty(a.Location)) r.Location = a.Location;
                if (!string.IsNullOrEmpty(a.IconSpec)) r.IconSpec = a.IconSpec;
                if (!string.IsNullOrEmpty(a.Icon)) r.Icon = a.Icon;
                if (!string.IsNullOrEmpty(a.Version)) r.Version = a.Version;
                // Refreshed on every scan; the 60-day expiry in Present counts from this date.
                r.Date = DateTime.Now.ToString("yyyy-MM-dd");
                // Level only ever rises across scans.
                r.Level = Math.Max(r.Level, level);
                // A fresh scan replaces beliefs made from an old one, but what the user has since deleted stays in the picture with its own record of when and that it is gone.
                var foundIds = new HashSet<string>(found.Select(x => Id(x.Kind, x.Path, x.Value)), StringComparer.OrdinalIgnoreCase);
                // Keeps only items marked deleted that this scan did not find again; a deleted
                // item found again is replaced by the fresh, undeleted copy added below.
                r.Items = r.Items.Where(x => x.Deleted && !foundIds.Contains(Id(x.Kind, x.Path, x.Value))).ToList();
                foreach (var f in found) r.Items.Add(new LeftItem { Kind = f.Kind, Path = f.Path, Value = f.Value ?? "", Place = f.Place, Why = f.Why, Sure = f.Sure });
                // A record with nothing found and nothing deleted is not kept.
                if (r.Items.Count == 0) all.Remove(r);
                Save(all);
            }
        }
        // Called after a real cleanup, so the Left page knows the line was actually crossed and when, which an Installed Programs list could never tell it.
        public static void Deleted(string name, List<Leftover> gone)
        {
            lock (gate)
            {
                var all = Load();
                var r = all.FirstOrDefault(x => x.Key == KeyOf(name));
                // Unknown apps and empty lists change nothing and save nothing.
                if (r == null || gone.Count == 0) return;
                string day = DateTime.Now.ToString("yyyy-MM-dd");
                foreach (var f in gone)
                {
                    var i = r.Items.FirstOrDefault(x => Id(x.Kind, x.Path, x.Value).Equals(Id(f.Kind, f.Path, f.Value), StringComparison.OrdinalIgnoreCase));
                    // Something deleted that the last scan never recorded is still added, already
                    // marked deleted.
                    if (i == null) { i = new LeftItem { Kind = f.Kind, Path = f.Path, Value = f.Value ?? "", Place = f.Place, Why = f.Why, Sure = f.Sure }; r.Items.Add(i); }
                    i.Deleted = true; i.DeletedOn = day;
                }
                Save(all);
            }
        }
        public static void Forget(string key) { lock (gate) { var all = Load(); all.RemoveAll(x => x.Key == key); Save(all); } }
        public static LeftRec Get(string key) { return Load().FirstOrDefault(x => x.Key == key); }
        public static Leftover AsLeftover(LeftItem i, int id) { return new Leftover { Id = id, Kind = i.Kind, Path = i.Path, Value = i.Value ?? "", Place = i.Place, Why = i.Why, Sure = i.Sure }; }
        // A family scores too, so an app's updater or an old version of itself counts as proof it is back.
        static string Base(string name) { return Regex.Replace(KeyOf(name), @"\d+$", ""); }
        public static bool Installed(string name, string location, List<AppInfo> inst)
        {
            // With no installed list, nothing counts as installed, so a failed listing never drops
            // records.
            if (inst == null) return false;
            string b = Base(name);
            // A location of 3 characters or fewer, such as a drive root, is never matched, since
            // it would match unrelated apps.
            string loc = string.IsNullOrEmpty(location) ? null : location.TrimEnd('\\');
            foreach (var a in inst)
            {
                if (a == null || a.Id == "reg") continue;
                // Base names shorter than 3 characters are too generic to match on.
                if (b.Length >= 3 && Base(a.Name) == b) return true;
                if (loc != null && loc.Length > 3 && !string.IsNullOrEmpty(a.Location) &&
                    a.Location.TrimEnd('\\').Equals(loc, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        // What should be on the Left page: remembered items that still exist on disk or in the registry.
        // Records for apps that are installed again are dropped, and so are empty records older than 60 days.
        public static List<object> Present()
        {
            var outp = new List<object>();
            var all = Load();
            bool dirty = false;
            List<AppInfo> inst = null; try { inst = Apps.List(); } catch (Exception e) { App.Log("leftovers (installed apps): " + e.Message); }
            // Where the listing failed, inst is null and no record is removed.
            int removed = all.RemoveAll(r => Installed(r.Name, r.Location, inst));   // something is back here, so what we remembered is just noise
            if (removed > 0) dirty = true;
            // What scanning cannot see any more: things an earlier version removed on sight, and leftover folders whose app was
            // already gone by then, so they were nobody's to claim. The saved scan list is how we hear about it; we only take
            // entries that are concrete paths and were deleted by hand, so this can never mean deleting anything again.
            try
            {
                foreach (var d in DeletedLog.All().Where(x => x[2] == "Uninstall leftovers" && x[3].Length > 3))
                {
                    string p = d[3].TrimEnd('\\'); bool isDir = Directory.Exists(p);
                    if (!isDir && !File.Exists(p)) continue;
                    if (all.Any(q => q.Items.Any(i => i.Path.TrimEnd('\\').Equals(p, StringComparison.OrdinalIgnoreCase)))) continue;
                    // Drops one trailing helper word, e.g. "Foo-Updater" or "FooLogs" gives "Foo",
                    // so the folder files under the app it belongs to.
                    var nm = Regex.Replace(Path.GetFileName(p), @"[-_ .]?(updater|update|setup|cache|data|logs?)$", "", RegexOptions.IgnoreCase);
                    string k = KeyOf(nm);
                    // A leftover whose guessed name belongs to an installed app is not adopted.
                    if (k.Length < 3 || Installed(nm, null, inst)) continue;
                    // The log date has no time of day, so one day of slack is allowed before a
                    // path counts as created after the deletion.
                    try { DateTime when; if (DateTime.TryParse(d[0].Length >= 10 ? d[0].Substring(0, 10) : "", out when) && (isDir ? Directory.GetCreationTime(p) : File.GetCreationTime(p)) > when.AddDays(1)) continue; } catch { } // created later, so not what we deleted
                    string day = d[0].Length >= 10 ? d[0].Substring(0, 10) : DateTime.Now.ToString("yyyy-MM-dd");
                    var rec = all.FirstOrDefault(x => x.Key == k);
                    if (rec == null) { rec = new LeftRec { Key = k, Name = nm, Items = new List<LeftItem>(), Date = day, Level = 1 }; all.Add(rec); }
                    else if (char.IsUpper(nm[0]) && !char.IsUpper(rec.Name[0])) rec.Name = nm;   // keep the nicer spelling over an all-lowercase one from an earlier guess
                    // Anything outside the three known roots is also labelled AppData.
                    string pl = p.IndexOf(@"\AppData\", StringComparison.OrdinalIgnoreCase) >= 0 ? "AppData"
                              : p.IndexOf(@"\ProgramData\", StringComparison.OrdinalIgnoreCase) >= 0 ? "ProgramData"
                              : p.IndexOf(@"\Program Files", StringComparison.OrdinalIgnoreCase) >= 0 ? "Program Files" : "AppData";
                    rec.Items.Add(new LeftItem { Kind = isDir ? "dir" : "file", Path = p, Value = "", Place = pl, Why = "Safe to delete", Sure = 1, Deleted = true, DeletedOn = day });
                    dirty = true;
                }
            }
            catch (Exception e) { App.Log("leftovers (old): " + e.Message); }
            foreach (var r in all.ToList())
            {
                int left = 0, back = 0;
                long sz = 0;
                foreach (var i in r.Items)
                {
                    // Items that no longer exist are left out of both counts and the size.
                    if (!Apps.Exists(AsLeftover(i, 0))) continue;
                    // Turned up again after a deletion? Only count it as a fresh appearance if it is newer than the
                    // deletion; otherwise it is what we already knew about, left behind when the delete could not
                    // finish, and a folder of stale log files is not something the user should keep re-deciding.
                    bool resurface = false;
                    // Only files and folders have a creation time to compare; other deleted kinds
                    // still count as gone.
                    if (i.Deleted && (i.Kind == "dir" || i.Kind == "file"))
                    {
                        DateTime when; if (DateTime.TryParse(i.DeletedOn ?? "", out when))
                        { try { resurface = (i.Kind == "dir" ? Directory.GetCreationTime(i.Path) : File.GetCreationTime(i.Path)) > when.AddDays(1); } catch { } }
                    }
                    if (resurface) continue;
                    // "back" counts deleted items still present; "left" counts items never
                    // deleted.
                    if (i.Deleted) back++; else left++;
                    try
                    {
                        if (i.Kind == "dir") sz += Apps.FolderSize(i.Path, 60000);
                        else if (i.Kind == "file") sz += new FileInfo(i.Path).Length;
                    }
                    catch { }
                }
                // Nothing of it still exists and the record is older than 60 days: forget it.
                DateTime rd;
                // A record whose date does not parse is never expired here.
                if (left + back == 0 && DateTime.TryParse(r.Date, out rd) && (DateTime.Now - rd).TotalDays > 60)
                {
                    all.Remove(r); dirty = true; continue;
                }
                // Records with nothing present are hidden but kept until they expire.
                if (left + back > 0)
                    outp.Add(new { key = r.Key, name = r.Name, publisher = r.Publisher ?? "", icon = r.Icon ?? "", date = r.Date ?? "", left = left, back = back, size = sz, level = r.Level });
            }
            if (dirty) Save(all);
            return outp;
        }
        public static string NameFor(string path)
        {
            foreach (var r in Load())
                foreach (var i in r.Items)
                    if ((i.Kind == "dir" || i.Kind == "file") && i.Path.TrimEnd('\\').Equals((path ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        return r.Name;
            return null;
        }
    }
    public static class StoreApps
    {
        public class Pkg
        {
            public string Name, Full, Family, Display, Publisher, Version, Location, Icon;
            public long Size;
        }
        static string Ps(string cmd, out int code)
        {
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + cmd.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            Process p = Process.Start(psi);
            string o;
            try
            {
                // stderr is read alongside stdout, so a full error pipe cannot stall the child.
                var err = p.StandardError.ReadToEndAsync();
                o = p.StandardOutput.ReadToEnd();
                string e = err.Result;
                p.WaitForExit(60000);
                code = p.ExitCode;
                // On failure, stderr is returned when it has text, so Remove can pass the error
                // message on.
                return code == 0 ? o : (e.Length > 0 ? e : o);
            }
            finally { if (p != null) p.Dispose(); }   // always collect the process, or every listing leaks a powershell handle
        }
        public static List<Pkg> List()
        {
            var list = new List<Pkg>();
            int code;
            // Output encoding is forced to UTF-8 to match StandardOutputEncoding, so non-ASCII
            // names survive.
            string json = Ps("[Console]::OutputEncoding=[Text.Encoding]::UTF8; Get-AppxPackage | Where-Object { -not $_.IsFramework -and -not $_.NonRemovable -and $_.SignatureKind -ne 'System' -and $_.InstallLocation } | Select-Object Name,PackageFullName,PackageFamilyName,InstallLocation,Version | ConvertTo-Json -Compress", out code);
            // A failed or empty listing gives an empty list, not an error.
            if (code != 0 || string.IsNullOrWhiteSpace(json)) return list;
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            object o = ser.DeserializeObject(json.Trim());
            // ConvertTo-Json emits a bare object instead of an array when exactly one package
            // matches.
            var arr = o is object[] ? (object[])o : new object[] { o };
            foreach (object it in arr)
            {
                var d = it as System.Collections.Generic.Dictionary<string, object>;
                if (d == null) continue;
                var p = new Pkg
                {
                    Name = S(d, "Name"), Full = S(d, "PackageFullName"), Family = S(d, "PackageFamilyName"),
                    Location = S(d, "InstallLocation"), Version = S(d, "Version")
                };
                Manifest(p);
                // Used when the manifest gave no readable name; Pretty always returns a string, so
                // the sort below never sees null.
                if (p.Display == null) p.Display = Pretty(p.Name);
                list.Add(p);
            }
            return list.OrderBy(x => x.Display).ToList();
        }
        static string S(System.Collections.Generic.Dictionary<string, object> d, string k)
        {
            // A missing or null field becomes an empty string.
            object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }
        // Real name, publisher and icon from the package's own manifest.
        static void Manifest(Pkg p)
        {
            try
            {
                // Any failure here is swallowed; the package is still listed, with a derived name
                // and no icon.
                var doc = new XmlDocument(); doc.Load(Path.Combine(p.Location, "AppxManifest.xml"));
                var ns = new XmlNamespaceManager(doc.NameTable); ns.AddNamespace("m", doc.DocumentElement.NamespaceURI);
                Func<string, string> textAt = q => { var n = doc.SelectSingleNode(q, ns); return n != null ? n.InnerText.Trim() : null; };
                string dn = textAt("/m:Package/m:Properties/m:DisplayName");
                string pub = textAt("/m:Package/m:Properties/m:PublisherDisplayName");
                string logo = textAt("/m:Package/m:Properties/m:Logo");
                // Values starting with "ms-resource:" are resource references, not readable text,
                // so they are skipped.
                if (dn != null && !dn.StartsWith("ms-resource:")) p.Display = dn;
                if (pub != null && !pub.StartsWith("ms-resource:")) p.Publisher = pub;
                if (logo != null)
                {
                    string logoFile = Path.Combine(p.Location, logo);
                    string dir = Path.GetDirectoryName(logoFile), baseN = Path.GetFileNameWithoutExtension(logoFile);
                    string path = File.Exists(logoFile) ? logoFile : null;
                    // The manifest path often names a file that exists only in scaled variants,
                    // e.g. "Logo.scale-100.png"; scale-100 is preferred, then scale-200, then any
                    // match.
                    if (path == null && Directory.Exists(dir))
                    {
                        var c = Directory.GetFiles(dir, baseN + "*.png");
                        path = c.FirstOrDefault(x => x.Contains("scale-100")) ?? c.FirstOrDefault(x => x.Contains("scale-200")) ?? c.FirstOrDefault();
                    }
                    if (path != null)
                    {
                        // The image is scaled to 48x48 and embedded as a PNG data URI.
                        using (var img = Image.FromFile(path))
                            p.Icon = Apps.Png48(img);
                    }
                }
            }
            catch { }
        }
        static string Pretty(string n)
        {
            // Drops the part before the first dot and splits camel case, e.g.
            // "Contoso.PhotoViewer" gives "Photo Viewer"; without a dot, or with only a trailing
            // one, the whole name is kept.
            var s = n; int i = s.IndexOf('.');
            if (i > 0 && i < s.Length - 1) s = s.Substring(i + 1);
            s = Regex.Replace(s.Replace('.', ' '), @"([a-z])([A-Z])", "$1 $2");
            return s.Trim();
        }
        public static long Size(Pkg p)
        {
            long sz = 0;
            try { sz += Apps.FolderSize(p.Location, 60000); } catch { }
            try
            {
                // Adds the package's per-user data folder under LocalAppData\Packages, named by
                // family.
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", p.Family);
                if (Directory.Exists(root)) sz += Apps.FolderSize(root, 60000);
            }
            catch { }
            return sz;
        }
        public static string Remove(string full)
        {
            // Single quotes are doubled for a PowerShell single-quoted string; null means success.
            int code; string o = Ps("Remove-AppxPackage -Package '" + full.Replace("'", "''") + "'", out code);
            return code == 0 ? null : (o ?? "").Trim();
        }
    }

    // True when the frontend shipped with this EXE contains the given page.
    internal static class Fx
    {
        public static bool Has(string page)
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceInfo("fx/" + page) != null;
        }
    }
}
