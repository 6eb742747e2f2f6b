/*
 * These tests run the program as a child process through ProgramRun, send it the page's commands
 * with Ask, and check the fields of the reply; other tests call static classes such as Dupes,
 * Twins, Snapshots, DeletedLog, Bin and Kept directly. Each test first lays out files with Put or
 * registry values with Reg, and only then calls Run, because the child reads its environment at
 * start. Some tests set the static App.DataDir, so the constructor records the App data setting
 * and Dispose puts it back for the tests that follow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace DiskSpace.Tests
{
    // The cleaning jobs, asked for as the page asks: the program runs with HOME set to a folder the
    // test made (Mono takes AppData, the user folders and the registry from HOME), and a --data
    // folder, so nothing of the real user is read or touched.
    [Collection("fake-root")]
    public class CleaningTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty folder, and
        /// Dispose deletes it.
        /// </summary>
        readonly string home = ProgramRun.TempDir();
        /// <summary>
        /// This is only a path; the folder is created when the program or a test (as in the
        /// junk-helper test) writes into it.
        /// </summary>
        string Data { get { return P("data"); } }
        ProgramRun run;
        /// <summary>
        /// This is read at construction so that Dispose can undo any App.DataDir a test sets.
        /// </summary>
        readonly bool dataGiven = App.DataGiven;
        readonly string dataWas = App.DataGiven ? App.DataDir : null;

        string P(string rel) { return Path.Combine(home, rel); }

        /// <summary>
        /// Writes `bytes` copies of byte 7 and creates any missing parent folders; daysOld above
        /// zero moves the last write time back, so Put("Temp/old.tmp", 500, 3) gives a 500-byte
        /// file three days old. Returns the full path.
        /// </summary>
        string Put(string rel, int bytes, int daysOld = 0)
        {
            string f = P(rel);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllBytes(f, Enumerable.Repeat((byte)7, bytes).ToArray());
            if (daysOld > 0) File.SetLastWriteTime(f, DateTime.Now.AddDays(-daysOld));
            return f;
        }

        // A value in Mono's registry under HOME, as Mono keeps it.
        void Reg(string key, params string[] nameValue)
        {
            // The key is lowercased and its backslashes become slashes, so
            // Software\Microsoft\Windows\CurrentVersion\Run lands under
            // .mono/registry/CurrentUser/software/microsoft/windows/currentversion/run.
            string d = P(".mono/registry/CurrentUser/" + key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(d);
            var x = "<values>";
            // nameValue is read in pairs (name, value), so it must hold an even number of strings;
            // each call rewrites values.xml, so all of a key's values go in one call.
            for (int i = 0; i < nameValue.Length; i += 2) x += "<value name=\"" + nameValue[i] + "\" type=\"string\">" + nameValue[i + 1] + "</value>";
            File.WriteAllText(Path.Combine(d, "values.xml"), x + "</values>");
        }

        void Run(params string[] args)
        {
            // XDG_DATA_HOME and XDG_CONFIG_HOME are passed as null, so Mono's local and roaming
            // AppData fall to HOME's .local/share and .config, where the tests put their files;
            // home is also the working folder, and --data Data always comes before the test's own
            // arguments.
            run = new ProgramRun(new Dictionary<string, string> { { "HOME", home }, { "TMPDIR", Directory.CreateDirectory(P("Temp")).FullName },
                { "XDG_DATA_HOME", null }, { "XDG_CONFIG_HOME", null } }, home, new[] { "--data", Data }.Concat(args).ToArray());
        }

        /// <summary>
        /// Sends the message and returns the reply of the named type; Run must have been called
        /// first.
        /// </summary>
        Dictionary<string, object> Ask(object msg, string type) { return run.Ask(msg, type); }

        /// <summary>
        /// Row uses Single, so it also fails the test when no row or more than one row has that
        /// value.
        /// </summary>
        static List<Dictionary<string, object>> Rows(object list) { return ((IEnumerable)list).Cast<Dictionary<string, object>>().ToList(); }
        static Dictionary<string, object> Row(object list, string key, string value) { return Rows(list).Single(r => (string)r[key] == value); }
        /// <summary>
        /// Reply numbers can arrive as int or long, so they are converted before being compared
        /// with long literals.
        /// </summary>
        static long L(object o) { return Convert.ToInt64(o); }

        public void Dispose()
        {
            // The process is stopped before its home folder is deleted.
            if (run != null) run.Dispose();
            if (dataGiven) App.DataDir = dataWas;
            else { typeof(App).GetField("dataDir", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null); App.DataGiven = false; }
            // A folder that can't be deleted is left behind rather than failing the test.
            try { Directory.Delete(home, true); } catch { }
        }

        [Fact]
        public void TempMeasuresNothingWithoutAWindowsTempFolderAndCleaningNeedsTheKey()
        {
            // TempFiles.Dir only takes a folder ending in "\Temp"; Mono's temp path (TMPDIR, the
            // test's Temp folder) always ends in "/", so nothing is measured or cleaned here.
            Put("Temp/old.tmp", 500, 3);
            Run();
            var t = Ask(new { cmd = "temp" }, "temp");
            // An empty path and zero bytes are what the reply holds when no temp folder was found.
            Assert.Equal("", t["path"]);
            Assert.Equal(0L, L(t["bytes"]));
            // Without the key the command comes back as needKey naming the command, and the old
            // file stays.
            Assert.Equal("tempClean", Ask(new { cmd = "tempClean", newer = "true" }, "needKey")["cmd"]);
            Assert.True(File.Exists(P("Temp/old.tmp")));
        }

        [Fact]
        public void JunkInfoCountsTheCachesAndCleaningNeedsTheKey()
        {
            Put(".local/share/Microsoft/Windows/Explorer/thumbcache_96.db", 100);
            Put(".local/share/Microsoft/Windows/Explorer/iconcache_16.db", 50);
            // Only the thumbcache_ and iconcache_ files count: 100 + 50 = 150 bytes in 2 files,
            // and the 999-byte other.db is left out.
            Put(".local/share/Microsoft/Windows/Explorer/other.db", 999);
            Put(".local/share/CrashDumps/app.dmp", 30);
            Run();
            var list = Ask(new { cmd = "junkInfo" }, "junk")["list"];
            Assert.Equal(150L, L(Row(list, "key", "thumbs")["bytes"]));
            Assert.Equal(2L, L(Row(list, "key", "thumbs")["files"]));
            Assert.Equal(30L, L(Row(list, "key", "dumps")["bytes"]));
            // wintemp is reported as needing admin rights.
            Assert.Equal(true, Row(list, "key", "wintemp")["admin"]);
            // no scan yet: the junk-type files are not known
            Assert.Equal(true, Row(list, "key", "types")["unknown"]);
            Assert.Equal("junkClean", Ask(new { cmd = "junkClean", keys = "thumbs" }, "needKey")["cmd"]);
            Assert.True(File.Exists(P(".local/share/CrashDumps/app.dmp")));
        }

        [Fact]
        public void TheJunkHelperReadsItsSwitchAsTheCleanerPassesIt()
        {
            // CleanJunk runs: --clean-junk <key> "<report>" and reads <report>.txt as freed, deleted,
            // skipped. Windows' folder is "" here, so wintemp's admin part is the Temp folder the
            // test made in the working folder; only files a day old go.
            Put("Temp/old.log", 5, 3);
            // This file is written today, so it stays; the report 5, 1, 0 is the 5 bytes and the
            // one file of old.log.
            Put("Temp/today.log", 7);
            // The report file is written beside io, so its folder must exist before the helper
            // runs.
            Directory.CreateDirectory(Data);
            string io = Path.Combine(Data, "junk-1");
            Run("--clean-junk", "wintemp", io);
            Assert.Equal(0, run.Exit());
            Assert.Equal("5\t1\t0", File.ReadAllText(io + ".txt"));
            Assert.True(File.Exists(P("Temp/today.log")));
        }

        [Fact]
        public void BrowserInfoMeasuresTheBrowsersOfTheFakeTree()
        {
            // The fake tree keeps a Local and a Roaming side, as Windows does.
            Put("b/Local/Google/Chrome/User Data/Default/Cache/data_1", 1000);
            Put("b/Local/Google/Chrome/User Data/Default/History", 200);
            Put("b/Local/Google/Chrome/User Data/Default/Login Data", 70);
            // Firefox's profile is found on the Roaming side, while its cache lives on the Local
            // side.
            Directory.CreateDirectory(P("b/Roaming/Mozilla/Firefox/Profiles/ab.default"));
            Put("b/Local/Mozilla/Firefox/Profiles/ab.default/cache2/entry", 500);
            // The marker file is what makes firefox report running, while chrome, which has none,
            // reports false.
            Put("b/firefox.running", 0);
            Run("--browsers-fake", P("b"));
            var list = Ask(new { cmd = "browserInfo" }, "browsers")["list"];
            var ch = Row(list, "key", "chrome");
            Assert.Equal(1000L, L(ch["cache"]));
            // full is 1000 of cache plus 200 of History; the 70 bytes of Login Data are reported
            // only as pw.
            Assert.Equal(1200L, L(ch["full"]));
            Assert.Equal(70L, L(ch["pw"]));
            Assert.Equal(false, ch["running"]);
            Assert.Equal(500L, L(Row(list, "key", "firefox")["cache"]));
            Assert.Equal(true, Row(list, "key", "firefox")["running"]);
            Assert.Equal("browserClean", Ask(new { cmd = "browserClean", keys = "chrome", mode = "cache" }, "needKey")["cmd"]);
        }

        [Fact]
        public void DeepInfoSendsTheBrowserCaches()
        {
            Put(".local/share/Google/Chrome/User Data/Default/Cache/f_1", 400);
            Put(".local/share/Google/Chrome/User Data/ShaderCache/s_1", 100);
            Run();
            var d = Ask(new { cmd = "deepInfo" }, "deep");
            // 400 bytes in Cache plus 100 in ShaderCache give 500, and the Chrome row counts both
            // files.
            Assert.Equal(500L, L(d["browserBytes"]));
            var c = Row(d["browsers"], "name", "Chrome");
            Assert.Equal(2L, L(c["files"]));
        }

        [Fact]
        public void StartInfoListsTheRunEntriesInDryMode()
        {
            // The value holds a quoted exe path followed by an argument; the list gives the exe
            // unquoted and without /min.
            Reg(@"Software\Microsoft\Windows\CurrentVersion\Run", "Tool", "\"C:\\Tools\\tool.exe\" /min");
            Run("--startup-dry");
            var s = Ask(new { cmd = "startInfo" }, "startup");
            Assert.Equal(true, s["dry"]);
            // The id joins the hive (U for the user), the key and the value name with bars.
            var t = Row(s["list"], "id", "U|Run|Tool");
            Assert.Equal("C:\\Tools\\tool.exe", t["exe"]);
            Assert.Equal(true, t["on"]);
            Assert.Equal("startSet", Ask(new { cmd = "startSet", id = "U|Run|Tool", on = "false" }, "needKey")["cmd"]);
        }

        [Fact]
        public void PrivInfoCountsTheTracesAndClearingNeedsTheKey()
        {
            Put(".config/Microsoft/Windows/Recent/a.lnk", 1);
            Put(".config/Microsoft/Windows/Recent/b.lnk", 1);
            Put(".config/Microsoft/Windows/Recent/desktop.ini", 1);
            Put(".config/Microsoft/Windows/Recent/AutomaticDestinations/x.automaticDestinations-ms", 1);
            // The two lettered values are counted, not MRUList.
            Reg(@"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU", "a", "cmd\\1", "b", "notepad\\1", "MRUList", "ab");
            Run("--privacy-dry");
            var pr = Ask(new { cmd = "privInfo" }, "privacy");
            Assert.Equal(true, pr["dry"]);
            // Only the two .lnk files count as recent; desktop.ini does not, and the file in
            // AutomaticDestinations is counted under jump instead.
            Assert.Equal(2L, L(Row(pr["list"], "key", "recent")["count"]));
            Assert.Equal(1L, L(Row(pr["list"], "key", "jump")["count"]));
            Assert.Equal(2L, L(Row(pr["list"], "key", "run")["count"]));
            // The clipboard reports -1 rather than a count.
            Assert.Equal(-1L, L(Row(pr["list"], "key", "clipboard")["count"]));
            Assert.Equal("privClear", Ask(new { cmd = "privClear", keys = "recent" }, "needKey")["cmd"]);
            Assert.True(File.Exists(P(".config/Microsoft/Windows/Recent/a.lnk")));
        }

        [Fact]
        public void DuplicatesAreLookedForInThePlacesOfTheTestPcAndNothingChangedGoes()
        {
            // The two 120 KB files share size and content; small.jpg is under the 100 KB floor.
            string a = Put("pc/Dupes/Photos/beach.jpg", 120 * 1024), b = Put("pc/Dupes/Docs/beach.jpg", 120 * 1024);
            Put("pc/Dupes/Docs/small.jpg", 10);
            // --apps-fake makes the pc folder the root the duplicate places are looked for under.
            Run("--apps-fake", P("pc"));
            var pl = Ask(new { cmd = "dupePlaces" }, "dupePlaces");
            Assert.Equal(true, pl["own"]);
            Assert.Equal(new[] { "Docs", "Photos" }, Rows(pl["items"]).Select(x => (string)x["name"]).OrderBy(x => x));
            // only files of a chosen kind from 100 KB up are listed; which of them are copies rests
            // on the file identity call Mono lacks
            var d = Ask(new { cmd = "dupeScan", types = "image", places = P("pc/Dupes/Photos") + "|" + P("pc/Dupes/Docs") }, "dupes");
            // Only the two beach.jpg files are listed, and none is grouped as a copy.
            Assert.Equal(2L, L(d["files"]));
            Assert.Equal(false, d["stopped"]);
            // the recycle passes the gate under the fake root, and still refuses what the scan did not offer
            var r = Ask(new { cmd = "dupeRecycle", items = new object[] { new { keep = a, del = new[] { b } }, new { keep = a, del = new[] { a } } } }, "dupeRecycled");
            var fails = Rows(r["fails"]);
            Assert.Contains("changed since the scan", (string)fails.Single(f => (string)f["path"] == b)["error"]);
            Assert.Contains("being kept", (string)fails.Single(f => (string)f["path"] == a)["error"]);
            Assert.True(File.Exists(a) && File.Exists(b));
        }

        [Fact]
        public void EmptyFoldersAreFoundAndGoToTheBinnedFolderOfTheTestPc()
        {
            Put("pc/Dupes/Docs/keep.txt", 5);
            // full holds a file, so it is not empty; new gets no backdating, so it stays as made
            // today.
            Put("pc/Dupes/Docs/full/a.txt", 5, 3);
            Directory.CreateDirectory(P("pc/Dupes/Docs/nested/inner"));
            Directory.CreateDirectory(P("pc/Dupes/Docs/old"));
            // A folder holding .git marks proj as a project.
            Directory.CreateDirectory(P("pc/Dupes/Docs/proj/.git"));
            Directory.CreateDirectory(P("pc/Dupes/Docs/new"));
            foreach (var x in new[] { "nested/inner", "nested", "old", "proj/.git", "proj", "full" })
                Directory.SetLastWriteTime(P("pc/Dupes/Docs/" + x), DateTime.Now.AddDays(-3));
            Run("--apps-fake", P("pc"));
            var e = Ask(new { cmd = "dupeEmpScan", places = P("pc/Dupes/Docs") }, "dupeEmpty");
            var items = Rows(e["items"]);
            // a project, a folder made today and one with a file stay out; nested empties come as one
            Assert.Equal(new[] { "nested", "old" }, items.Select(x => (string)x["name"]).OrderBy(x => x));
            // nested comes as one item, with its empty inner folder listed inside it.
            Assert.Single((IEnumerable)items.Single(x => (string)x["name"] == "nested")["inside"]);
            // A file appears in nested after the scan, so its recycle must fail while old still
            // goes.
            File.WriteAllText(P("pc/Dupes/Docs/nested/inner/now.txt"), "x");
            var r = Ask(new { cmd = "dupeEmpRecycle", paths = items.Select(x => x["path"]).ToArray() }, "dupeEmpRecycled");
            Assert.Equal(new[] { P("pc/Dupes/Docs/old") }, ((IEnumerable)r["removed"]).Cast<string>());
            Assert.Contains("Something is in it now", (string)Rows(r["fails"]).Single()["error"]);
            Assert.False(Directory.Exists(P("pc/Dupes/Docs/old")));
            // old is moved into pc/_binned under a name ending in "-old", not deleted outright.
            Assert.EndsWith("-old", Directory.GetDirectories(P("pc/_binned")).Single());
        }

        [Fact]
        public void TheCopyKeptIsTheOneInAUserFolderNotMarkedAsACopyElseTheOldest()
        {
            Func<string, int, Dupes.Hit> h = (path, days) => new Dupes.Hit { Path = path, Made = DateTime.Now.AddDays(-days) };
            // The Videos copy is kept even though the Downloads and Desktop copies are older.
            Assert.Equal(2, Dupes.KeepIndex(new List<Dupes.Hit> { h(@"C:\Users\u\Downloads\clip.mp4", 9), h(@"C:\Users\u\Desktop\clip.mp4", 9), h(@"C:\Users\u\Videos\clip.mp4", 1) }));
            // clip (2).mp4 is marked as a copy, so the newer D:\media one is kept.
            Assert.Equal(1, Dupes.KeepIndex(new List<Dupes.Hit> { h(@"C:\Users\u\Videos\clip (2).mp4", 9), h(@"D:\media\clip.mp4", 1) }));
            // Neither is in a user folder, so the older one, five days old, at index 1 is kept.
            Assert.Equal(1, Dupes.KeepIndex(new List<Dupes.Hit> { h(@"D:\a\x.jpg", 1), h(@"D:\b\x.jpg", 5) }));
        }

        [Fact]
        public void TwinsGroupsTheListedFilesWithTheSameBytes()
        {
            // The twins job reads the sizes off the drive scan, which rests on FindFirstFileExW.
            var s = new ScanData();
            // c.bin gets 64 'x' characters, the same size as a.bin and b.bin but different bytes,
            // so it falls out of the group.
            File.WriteAllText(Put("t/c.bin", 0), new string('x', 64));
            foreach (var f in new[] { Put("t/a.bin", 64), Put("t/b.bin", 64), P("t/c.bin") })
                s.Large.Add(new KeyValuePair<string, long>(f, 64));
            // Progress is ignored and the stop check never fires.
            var g = Twins.Find(s, _ => { }, () => false);
            Assert.Equal(new[] { P("t/a.bin"), P("t/b.bin") }, g.Single().OrderBy(x => x));
        }

        static ScanData Drive(long games, long video)
        {
            // A small tree: C:\ with Games and Video under it, and Bytes as their sum.
            var s = new ScanData { Top = new Node { Name = "C:\\" } };
            foreach (var k in new[] { new Node { Name = "Games", Size = games }, new Node { Name = "Video", Size = video } })
            { k.Parent = s.Top; s.Top.Kids.Add(k); s.Bytes += k.Size; }
            return s;
        }

        [Fact]
        public void ChangesComparesTheLatestSnapshotWithAnEarlierOne()
        {
            // Snapshots.Save writes into the data folder the program is later given with --data.
            App.DataDir = Data;
            Snapshots.Save(Drive(100L << 20, 0), "C:", 1000);
            // This keeps the two saves more than a second apart, so they are earlier and latest.
            System.Threading.Thread.Sleep(1100);
            Snapshots.Save(Drive(400L << 20, 200L << 20), "C:", 1600);
            Run();
            var c = Ask(new { cmd = "changes" }, "changes");
            Assert.Equal(2L, L(c["count"]));
            // usedThen is the used figure of the earlier save, 1000.
            Assert.Equal(1000L, L(c["usedThen"]));
            var grew = Rows(c["grew"]);
            Assert.Equal(new[] { "Games", "Video" }, grew.Select(x => (string)x["name"]));
            // Games grew from 100 MB to 400 MB, a 300 MB delta, and comes before Video's 200 MB
            // growth.
            Assert.Equal(300L << 20, L(grew[0]["delta"]));
        }

        [Fact]
        public void DeletedListTellsWhereEachThingIsAndRestoreAsksTheRecycleBin()
        {
            App.DataDir = Data;
            // back and again exist on disk, while gone is never created.
            string back = Put("d/back.txt", 3), gone = P("d/gone.txt"), again = Put("d/again.txt", 4);
            DeletedLog.Add(back, 3, "Clean up");
            DeletedLog.Add(gone, 5, "Clean up");
            DeletedLog.Add("", 30, "Temporary files");
            DeletedLog.Add(again, 4, "Clean up");
            // The first field of an entry is its time; the RESTORED entry refers back to the again
            // entry by that time.
            string when = DeletedLog.All().Last()[0];
            DeletedLog.Add(again, 4, "RESTORED " + when);
            Run();
            var items = Ask(new { cmd = "deletedList" }, "deletedList")["items"];
            // A path that exists reads back, a missing one reads emptied, an empty path reads
            // gone, and one with a RESTORED entry reads restored.
            Assert.Equal("back", Row(items, "path", back)["state"]);
            Assert.Equal("emptied", Row(items, "path", gone)["state"]);
            Assert.Equal("gone", Row(items, "path", "")["state"]);
            Assert.Equal("restored", Row(items, "path", again)["state"]);
            // finding it in the bin rests on the Recycle Bin of Windows
            var r = Ask(new { cmd = "restore", path = gone, when = when }, "restored");
            Assert.Equal(false, r["ok"]);
            Assert.Contains("not in the Recycle Bin", (string)r["error"]);
        }

        [Fact]
        public void ARestoreOverAnExistingFileKeepsBoth()
        {
            // The 9-byte $R file holds the data to bring back to note.txt, which already holds 1
            // byte.
            string to = Put("r/note.txt", 1), data = Put("r/bin/$RAB12.txt", 9), info = Put("r/bin/$IAB12.txt", 40);
            string got;
            Assert.Null(Bin.Restore(new Bin.Item { From = to, Data = data, Info = info }, out got));
            Assert.Equal(P("r/note (restored).txt"), got);
            Assert.Equal(9, new FileInfo(got).Length);
            Assert.Equal(1, new FileInfo(to).Length);
            Assert.False(File.Exists(info));
        }

        [Fact]
        public void KeptListsTheMarkedFilesAndMarkingNeedsTheKey()
        {
            App.DataDir = Data;
            string f = Put("k/big.iso", 1);
            Kept.Set(f, true);
            // The same path is marked again in upper case; kept then lists only the later
            // spelling, so paths are matched regardless of case.
            Kept.Set(f.ToUpperInvariant(), true);
            Run();
            Assert.Equal(new[] { f.ToUpperInvariant() }, ((IEnumerable)Ask(new { cmd = "kept" }, "kept")["paths"]).Cast<string>());
            Assert.Equal("keep", Ask(new { cmd = "keep", path = P("k/other") }, "needKey")["cmd"]);
            // The keyless keep command added nothing, so the one entry remains.
            Assert.Single(Kept.All());
        }
    }
}
