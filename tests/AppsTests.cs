/*
 * Exercises the installed-programs features against a test PC built fresh for each test. The
 * constructor lays out files in a temp folder and registers uninstall entries under HKCU whose
 * names carry a random tag, and Dispose removes both. Tests either call Apps in process with
 * Apps.FakeRoot set to that folder, or start the program through ProgramRun with --apps-fake and
 * check its output file or its replies. Apps.FakeRoot and App.DataDir are static, so tests in the
 * "fake-root" collection, which xUnit does not run in parallel with each other, reset them before
 * and after use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace DiskSpace.Tests
{
    // Installed programs, their leftovers and the registry cleaner, on a test PC made here: a temp
    // folder laid out as the README describes, its programs registered under HKCU's Uninstall key
    // (Mono's registry stands in for Windows').
    [Collection("fake-root")]
    public class AppsTests : IDisposable
    {
        /// <summary>
        /// Relative to HKCU; each entry added below is named "dsp-" plus the tag, so the assertions
        /// and cleanup touch only this instance's entries.
        /// </summary>
        const string Uninst = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// pc is the test PC's root, data holds the program's data and the output files, and tag is
        /// the first 8 hex digits of a new Guid.
        /// </summary>
        readonly string pc = ProgramRun.TempDir(), data = ProgramRun.TempDir(), tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Every key Reg creates is recorded here so Dispose can delete it; a test may add parent
        /// keys by hand.
        /// </summary>
        readonly List<string> keys = new List<string>();

        public AppsTests()
        {
            // Clears static state that an earlier test may have left set.
            Apps.FakeRoot = null; Apps.StopNow = false;
            string foo = P(@"Program Files\Fooqz App");
            // The sizes are chosen so later totals can be traced: settings.ini 1000 plus the
            // shortcut 100 gives the 1100 Delete reports, and data.bin 4000 is the byte count
            // --remove-leftovers writes.
            Put(@"Program Files\Fooqz App\fooqz.exe", 3000);
            Put(@"AppData\Roaming\Fooqz App\settings.ini", 1000);
            Put(@"AppData\Local\FooqzAppUpdater\update.log", 500);
            Put(@"AppData\Local\MyFooqzAppData\a.bin", 200);
            Put(@"ProgramData\Fooqz Corp\Fooqz App\data.bin", 4000);
            Put(@"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Fooqz App.lnk", 100);
            Put(@"Program Files\Barqz\barqz.exe", 100);
            Put(@"AppData\Roaming\Barqz\bar.ini", 100);
            // The full Fooqz entry; its display name is what the leftovers record is keyed by,
            // "fooqzapp21x64" in the test that reads it.
            Reg(Uninst + "dsp-" + tag + "-foo", "DisplayName", "Fooqz App 2.1 (x64)", "Publisher", "Fooqz Corp", "DisplayVersion", "2.1",
                "InstallLocation", foo, "UninstallString", "\"" + Path.Combine(foo, "unins000.exe") + "\"", "EstimatedSize", 2048);
            // A second program inside the test PC whose files must never show up among Fooqz's
            // leftovers.
            Reg(Uninst + "dsp-" + tag + "-bar", "DisplayName", "Barqz", "InstallLocation", P(@"Program Files\Barqz"), "UninstallString", "x");
            // registered, but its folder is gone
            Reg(Uninst + "dsp-" + tag + "-gone", "DisplayName", "Goneqz", "InstallLocation", P(@"Program Files\Goneqz"), "UninstallString", "x");
            // not of the test PC: never listed, never offered
            Reg(Uninst + "dsp-" + tag + "-out", "DisplayName", "Outqz", "InstallLocation", Path.Combine(data, "Outqz"), "UninstallString", "x");
            // A publisher key whose value names Fooqz's folder; Safe scans offer it with that
            // folder in File.
            Reg(@"Software\Fooqz Corp\Fooqz App", "InstallDir", foo);
            // A key named exactly like the program; the delete test expects it to fail and remain.
            Reg(@"Software\Fooqz App", "Theme", "dark");
            // In-process writes, such as LeftRecs.Found, then land in the same folder the child
            // program is given with --data.
            App.DataDir = data;
        }

        public void Dispose()
        {
            // Each cleanup step swallows its own failure so one missing key or folder does not
            // stop the rest.
            Apps.FakeRoot = null;
            foreach (string k in keys) try { Registry.CurrentUser.DeleteSubKeyTree(k, false); } catch { }
            // The publisher key is removed as a whole because Reg recorded only its child key.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Fooqz Corp", false); } catch { }
            foreach (string d in new[] { pc, data }) try { Directory.Delete(d, true); } catch { }
        }

        /// <summary>
        /// Turns the backslash layout into the host's separator, so the same relative paths work on
        /// any platform.
        /// </summary>
        string P(string rel) { return Path.Combine(pc, rel.Replace('\\', Path.DirectorySeparatorChar)); }
        /// <summary>
        /// Writes a zero-filled file of the given length, creating its parent folders first.
        /// </summary>
        void Put(string rel, int bytes) { string f = P(rel); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllBytes(f, new byte[bytes]); }
        /// <summary>
        /// Takes alternating name and value pairs; ints such as EstimatedSize are stored as given,
        /// and Flush makes the values visible to a child process.
        /// </summary>
        void Reg(string key, params object[] nv)
        {
            keys.Add(key);
            using (var k = Registry.CurrentUser.CreateSubKey(key)) { for (int i = 0; i < nv.Length; i += 2) k.SetValue((string)nv[i], nv[i + 1]); k.Flush(); }
        }
        /// <summary>
        /// Compares with separators unified and trailing ones dropped, so "a\b\" and "a/b" match.
        /// </summary>
        static bool Has(List<Leftover> l, string path) { return l.Any(x => x.Path.Replace('\\', '/').TrimEnd('/') == path.Replace('\\', '/').TrimEnd('/')); }
        /// <summary>
        /// Single fails the test if no listed program, or more than one, starts with "Fooqz".
        /// </summary>
        AppInfo Foo() { return Apps.List().Single(x => x.Name.StartsWith("Fooqz")); }

        [Fact]
        public void AppsDryListsTheTestPcAndOneProgramsLeftoversAtSafeAndAdvanced()
        {
            string outf = Path.Combine(data, "dry.txt");
            // The child process inherits this variable; finally clears it so later tests start
            // without it.
            Environment.SetEnvironmentVariable("DS_DRY_APPS", "Fooqz;#reg");
            try
            {
                using (var run = new ProgramRun("--data", data, "--apps-fake", pc, "--apps-dry", outf))
                    Assert.Equal(0, run.Exit());
            }
            finally { Environment.SetEnvironmentVariable("DS_DRY_APPS", null); }
            string txt = File.ReadAllText(outf);
            // Three programs are counted, Fooqz, Barqz and Goneqz, while Outqz lies outside the
            // test PC.
            Assert.StartsWith("apps: 3 ", txt);
            Assert.Contains("  Fooqz App 2.1 (x64) | Fooqz Corp | 2.1 | ", txt);
            Assert.DoesNotContain("Outqz", txt);
            // Cuts the report into the Safe section, from its header up to the Advanced header,
            // and the rest from that header on.
            string safe = txt.Substring(txt.IndexOf("== Fooqz App 2.1 (x64) - level Safe"));
            string adv = safe.Substring(safe.IndexOf("- level Advanced"));
            safe = safe.Substring(0, safe.IndexOf("- level Advanced"));
            Assert.Contains("[Safe to delete] dir " + P(@"AppData\Roaming\Fooqz App"), safe.Replace('\\', '/'));
            Assert.DoesNotContain("FooqzAppUpdater", safe);
            Assert.Contains("[Probably safe] dir ", adv);
            Assert.Contains("FooqzAppUpdater", adv);
            // Joins every item line, those starting "  [", after the first section header and
            // checks that none mentions Barqz.
            Assert.DoesNotContain("Barqz", txt.Substring(txt.IndexOf("==")).Split('\n').Where(x => x.StartsWith("  [")).Aggregate("", (a, b) => a + b));
            // The one stale entry found is Goneqz, whose registered folder was never created.
            Assert.Contains("== REGISTRY CLEANER: 1 found", txt);
            Assert.Contains("Goneqz - its folder", txt);
        }

        [Fact]
        public void LeftoversTestWritesWhatAnUninstalledProgramLeft()
        {
            Apps.FakeRoot = pc;
            AppInfo foo = Foo();
            // the test PC's uninstaller runs nothing: the program leaves the list, its files stay
            Assert.Null(Apps.StartUninstall(foo));
            Assert.False(Apps.StillListed(foo));
            // The leftovers are scanned at level 0 and recorded in process; FakeRoot is cleared
            // before the child starts, so it takes its root only from --apps-fake.
            List<Leftover> l = Apps.Scan(foo, 0, Apps.List());
            LeftRecs.Found(foo, 0, l);
            Apps.FakeRoot = null;
            string outf = Path.Combine(data, "left.json");
            using (var run = new ProgramRun("--data", data, "--apps-fake", pc, "--leftovers-test", outf))
                Assert.Equal(0, run.Exit());
            var recs = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(outf));
            var rec = recs.Single(r => (string)r["key"] == "fooqzapp21x64");
            Assert.Equal(l.Count, rec["left"]);
            // The recorded size sums only the non-registry items.
            Assert.Equal(l.Where(x => x.Kind != "reg").Sum(x => x.Size), Convert.ToInt64(rec["size"]));
        }

        [Fact]
        public void ScanOffersMoreAtEachLevelAndNeverAnotherProgramsThings()
        {
            Apps.FakeRoot = pc;
            var apps = Apps.List();
            AppInfo foo = apps.Single(x => x.Name.StartsWith("Fooqz"));
            var safe = Apps.Scan(foo, 0, apps);
            var mod = Apps.Scan(foo, 1, apps);
            var adv = Apps.Scan(foo, 2, apps);
            foreach (var l in new[] { safe, mod, adv })
            {
                // At every level the Ids run 0, 1, 2 and so on in list order.
                Assert.Equal(Enumerable.Range(0, l.Count), l.Select(x => x.Id));
                Assert.True(Has(l, P(@"Program Files\Fooqz App")) && Has(l, P(@"AppData\Roaming\Fooqz App")));
                Assert.DoesNotContain(l, x => x.Path.Contains("Barqz") || x.Path.EndsWith("Microsoft"));
                Assert.All(l, x => Assert.Equal("", x.Value));
            }
            // Safe: exact names, also under the publisher's folder and key; the key names the
            // program's folder, a key naming nothing on the test PC is not its own
            Assert.True(Has(safe, P(@"ProgramData\Fooqz Corp\Fooqz App")));
            // its entry in the installed list too, as a forced removal leaves it
            Assert.Contains(safe, x => x.Kind == "reg" && x.Place == "Uninstall list" && x.Path.EndsWith("dsp-" + tag + "-foo"));
            // Exactly one key is offered from the Registry place at Safe.
            var key = safe.Single(x => x.Kind == "reg" && x.Place == "Registry");
            // (Mono's registry gives key names in lower case)
            Assert.Equal(@"HKCU\Software\Fooqz Corp\Fooqz App", key.Path, ignoreCase: true);
            // A registry item carries its own path in Key and the folder its value names in File.
            Assert.Equal(key.Path, key.Key);
            Assert.Equal(P(@"Program Files\Fooqz App"), key.File);
            Assert.DoesNotContain(safe, x => x.Path.Contains("FooqzAppUpdater") || x.Kind == "file");
            // Sure marks how a match was made: 1 for every Safe item, 2 for a prefix match at
            // Moderate, 3 for a contained name at Advanced.
            Assert.All(safe, x => Assert.Equal(1, x.Sure));
            // Moderate: names that start with its name, and its shortcut
            Assert.Equal(2, mod.Single(x => x.Path.EndsWith("FooqzAppUpdater")).Sure);
            Assert.Equal("Start Menu", mod.Single(x => x.Kind == "file").Place);
            Assert.False(Has(mod, P(@"AppData\Local\MyFooqzAppData")));
            // Advanced: names that hold it, and the publisher's whole folder as it has no other program
            Assert.Equal(3, adv.Single(x => x.Path.EndsWith("MyFooqzAppData")).Sure);
            // At Advanced the publisher's whole folder is offered in place of the program's
            // subfolder.
            Assert.True(Has(adv, P(@"ProgramData\Fooqz Corp")) && !Has(adv, P(@"ProgramData\Fooqz Corp\Fooqz App")));
            // but never less than Safe: the publisher's key names nothing on the test PC, so its program's key stays
            Assert.Contains(adv, x => x.Kind == "reg" && x.Path.Equals(key.Path, StringComparison.OrdinalIgnoreCase));
            var dir = adv.Single(x => x.Path.EndsWith("Roaming" + Path.DirectorySeparatorChar + "Fooqz App"));
            // The folder's size is the sum of its files, here settings.ini alone at 1000.
            Assert.Equal(1000, dir.Size);
            Assert.Equal(dir.Path, dir.File);
            Assert.Equal("AppData", dir.Place);
        }

        [Fact]
        public void AProgramsKeyUnderAPublisherKeyNamedLikeItStaysAtAdvanced()
        {
            // "Quxq Corp" starts with the program's name, and its key names nothing on the test PC
            Put(@"Program Files\Quxq\quxq.exe", 100);
            Reg(Uninst + "dsp-" + tag + "-qux", "DisplayName", "Quxq", "Publisher", "Quxq Corp", "InstallLocation", P(@"Program Files\Quxq"), "UninstallString", "x");
            Reg(@"Software\Quxq Corp\Quxq", "Path", P(@"Program Files\Quxq\quxq.exe"));
            // The parent key is recorded by hand so Dispose removes it too.
            keys.Add(@"Software\Quxq Corp");
            Apps.FakeRoot = pc;
            var apps = Apps.List();
            // The program's key must be offered at level 0 and still at level 2.
            foreach (int level in new[] { 0, 2 })
                Assert.Contains(Apps.Scan(apps.Single(x => x.Name == "Quxq"), level, apps), x => x.Kind == "reg" && x.Path.EndsWith(@"Software\Quxq Corp\Quxq", StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void RootsAndMainFoldersAreNeverOfferedOrDeleted()
        {
            Apps.FakeRoot = pc;
            var apps = Apps.List();
            // a program that names a place itself, or is named like Windows' own folders
            foreach (var a in new[] {
                new AppInfo { Id = "force:a", Name = "Programs", Location = P("Program Files"), Publisher = "" },
                new AppInfo { Id = "force:b", Name = "Microsoft", Location = pc, Publisher = "Microsoft Corporation" } })
            {
                var l = Apps.Scan(a, 2, apps);
                // Programs named like system folders or pointing at a root get no file or folder
                // items at the widest level.
                Assert.DoesNotContain(l, x => x.Kind != "reg");
            }
            var failed = new List<string>();
            var c = Apps.Delete(new List<Leftover> { new Leftover { Kind = "dir", Path = P(@"AppData\Roaming"), Value = "" },
                new Leftover { Kind = "dir", Path = pc, Value = "" } }, "x", failed);
            // The counts read as bytes freed, items removed and failures, so 0, 0, 2 means both
            // roots were refused.
            Assert.Equal(new long[] { 0, 0, 2 }, c);
            Assert.True(Directory.Exists(P(@"AppData\Roaming\Fooqz App")));
        }

        [Fact]
        public void DeleteMovesIntoBinnedAndTouchesNothingOutsideTheTestPc()
        {
            // A folder named like the program but lying under data, outside the test PC.
            string outside = Path.Combine(data, "Fooqz App");
            Directory.CreateDirectory(outside);
            Apps.FakeRoot = pc;
            var items = new List<Leftover> {
                new Leftover { Kind = "dir", Path = P(@"AppData\Roaming\Fooqz App"), Value = "" },
                new Leftover { Kind = "file", Path = P(@"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Fooqz App.lnk"), Value = "" },
                new Leftover { Kind = "reg", Path = @"HKCU\Software\Fooqz Corp\Fooqz App", Value = "", File = P(@"Program Files\Fooqz App") },
                new Leftover { Kind = "reg", Path = @"HKCU\Software\Fooqz App", Value = "" },
                new Leftover { Kind = "dir", Path = outside, Value = "" } };
            // Exists answers false for it although the folder is on disk, because it is outside
            // the root.
            Assert.False(Apps.Exists(items[4]));
            var failed = new List<string>();
            var c = Apps.Delete(items, "Fooqz App", failed);
            // 1100 is settings.ini 1000 plus the shortcut 100; 3 are the folder, the shortcut and
            // the publisher's key; 2 are the bare key and the outside folder.
            Assert.Equal(new long[] { 1100, 3, 2 }, c);
            Assert.Equal(new[] { @"HKCU\Software\Fooqz App", outside }, failed);
            Assert.True(Directory.Exists(outside));
            Assert.False(Apps.Exists(items[0]) || Apps.Exists(items[1]) || Apps.Exists(items[2]));
            Assert.True(Apps.Exists(items[3]));
            // Removed files and folders go into "_binned" under the test PC, so the folder and the
            // shortcut make two entries.
            var binned = Directory.GetFileSystemEntries(Path.Combine(pc, "_binned")).Select(Path.GetFileName).ToList();
            Assert.Equal(2, binned.Count);
            Assert.Contains(binned, x => x.EndsWith("-Fooqz App"));
            // The deleted log records the folder's 1000 bytes under this reason.
            Assert.Contains(DeletedLog.All(), x => x[2] == "Uninstall leftovers" && x[1] == "1000");
        }

        [Fact]
        public void RemoveLeftoversDeletesWhatAppDeleteWorkHandsItAndListsWhatFailed()
        {
            string gone = P(@"AppData\Local\Nothere");
            string items = Path.Combine(data, "items.json"), outf = Path.Combine(data, "out");
            // written as AppDeleteWork writes them for the elevated copy
            File.WriteAllText(items, new JavaScriptSerializer().Serialize(new List<Leftover> {
                new Leftover { Id = 4, Kind = "dir", Path = P(@"ProgramData\Fooqz Corp\Fooqz App"), Value = "", Admin = true },
                new Leftover { Id = 5, Kind = "dir", Path = gone, Value = "", Admin = true } }));
            using (var run = new ProgramRun("--data", data, "--apps-fake", pc, "--remove-leftovers", items, "Fooqz App", outf))
                Assert.Equal(0, run.Exit());
            // The output is bytes, removed and failed, separated by tabs, then each failed path on
            // its own line; the missing folder is the only failure.
            Assert.Equal("4000\t1\t1\n" + gone, File.ReadAllText(outf + ".txt"));
            Assert.False(Directory.Exists(P(@"ProgramData\Fooqz Corp\Fooqz App")));
            Assert.Single(Directory.GetDirectories(Path.Combine(pc, "_binned")));
        }

        [Fact]
        public void RegScanFindsOnlyTheTestPcsEntriesWhoseFolderIsGone()
        {
            Apps.FakeRoot = pc;
            // Under the test PC only Goneqz is stale, because Outqz lies outside the root.
            var l = Apps.RegScan(Apps.List());
            var g = l.Single();
            Assert.EndsWith("dsp-" + tag + "-gone", g.Path);
            Assert.Equal(P(@"Program Files\Goneqz"), g.File);
            Assert.Contains("is gone", g.Note);
            Apps.FakeRoot = null;
            // outside a test PC, the entry whose folder (outside it) is gone is found too
            Assert.Contains(Apps.RegScan(Apps.List()), x => x.Path.EndsWith("dsp-" + tag + "-out"));
        }

        [Fact]
        public void TheAppsPagesAnswerFromTheTestPcAndDeletingAsksForAKey()
        {
            using (var run = new ProgramRun("--data", data, "--apps-fake", pc))
            {
                run.Say("{\"cmd\":\"apps\"}");
                var apps = run.Reply("apps");
                Assert.NotNull(apps);
                var names = ((System.Collections.ArrayList)apps["items"]).Cast<Dictionary<string, object>>().Select(x => (string)x["name"]).ToList();
                // Programs come back sorted by name, and only those inside the test PC are listed.
                Assert.Equal(new[] { "Barqz", "Fooqz App 2.1 (x64)", "Goneqz" }, names);
                run.Say("{\"cmd\":\"regScan\"}");
                var left = run.Reply("appLeft");
                var items = ((System.Collections.ArrayList)left["items"]).Cast<Dictionary<string, object>>().ToList();
                Assert.Equal("reg", items.Single()["kind"]);
                // The stale registry entry is reported as not needing elevation.
                Assert.Equal(false, items.Single()["admin"]);
                run.Say("{\"cmd\":\"leftList\"}");
                Assert.NotNull(run.Reply("leftList"));
                run.Say("{\"cmd\":\"appDelete\",\"ids\":[0]}");
                // Deleting asks for a key first, so nothing is moved and no "_binned" folder ever
                // appears.
                Assert.Equal("appDelete", run.Reply("needKey")["cmd"]);
                run.Say("{\"cmd\":\"quit\"}");
                Assert.Equal(0, run.Exit());
            }
            Assert.False(Directory.Exists(Path.Combine(pc, "_binned")));
        }
    }
}
