/*
 * These tests build a fake PC under a temporary folder with two programs and a Windows cache
 * folder, and register only one of the programs under HKCU's Uninstall key. They check which
 * installed program Hunter names as the owner of an exe, how a pick reaches the window by command
 * line or through the pick file and its named event, and that AppHunt reports only what the
 * program that is no longer installed left. The static Apps.FakeRoot, Apps.StopNow and App.DataDir
 * are set in the constructor and reset in Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DiskSpace.Tests
{
    // Picking a program by pointing at it, the pick's way into the main window, and the hunt
    // for what programs no longer installed left, on a test PC made here: one program still
    // installed (registered under HKCU's Uninstall key, Mono's registry standing in), one gone.
    [Collection("fake-root")]
    public class HunterTests : IDisposable
    {
        /// <summary>
        /// The random tag is appended to this prefix, so each test has its own key and Dispose
        /// deletes only that key.
        /// </summary>
        const string Uninst = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\dsp-";
        readonly string pc = ProgramRun.TempDir(), data = ProgramRun.TempDir(), tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        public HunterTests()
        {
            // The statics are reset before each test because they outlive test instances.
            Apps.FakeRoot = null; Apps.StopNow = false;
            Put(@"Program Files\Keptqz Tool\bin\keptqz.exe");
            Put(@"AppData\Roaming\Keptqz Tool\k.ini");
            // This folder is named for the installed program's publisher.
            Put(@"ProgramData\Keptqz Corp\shared.dat");
            Put(@"Program Files\Leftqz App\leftqz.exe");
            Put(@"AppData\Roaming\Leftqz App\settings.ini");
            // Leftqz App leaves three 100-byte files in three places, which the hunt reports as 3
            // items and 300 bytes.
            Put(@"ProgramData\Leftqz App\data.bin");
            Put(@"AppData\Local\Microsoft\Windows\cache.dat");
            using (var k = Registry.CurrentUser.CreateSubKey(Uninst + tag))
            {
                k.SetValue("DisplayName", "Keptqz Tool"); k.SetValue("Publisher", "Keptqz Corp"); k.SetValue("UninstallString", "x");
                // Flush writes the key out, so a child ProgramRun reading the registry sees it.
                k.SetValue("InstallLocation", pc + @"\Program Files\Keptqz Tool"); k.Flush();
            }
            App.DataDir = data;
        }

        public void Dispose()
        {
            Apps.FakeRoot = null; Apps.StopNow = false;
            try { Registry.CurrentUser.DeleteSubKeyTree(Uninst + tag, false); } catch { }
            foreach (string d in new[] { pc, data }) try { Directory.Delete(d, true); } catch { }
        }

        void Put(string rel)
        {
            // Backslash paths are turned into the platform's separator.
            string f = Path.Combine(pc, rel.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllBytes(f, new byte[100]);
        }
        // The Left page's items as the page reads them.
        static List<Dictionary<string, object>> Items(object list) { var j = new JavaScriptSerializer(); return j.Deserialize<List<Dictionary<string, object>>>(j.Serialize(list)); }
        static AppInfo A(string name, string loc, string icon = "") { return new AppInfo { Id = name, Name = name, Location = loc, IconSpec = icon }; }

        // ---------------------------------------------------------------- which program it is

        [Fact]
        public void HunterTestReportsTheInstalledProgramAnExeBelongsTo()
        {
            string outf = Path.Combine(data, "hunter.txt");
            using (var run = new ProgramRun("--data", data, "--apps-fake", pc, "--hunter-test", pc + @"\Program Files\Keptqz Tool\bin\keptqz.exe", outf))
            {
                int rc = run.Exit();
                Assert.True(rc == 0, run.Errors);
            }
            string txt = File.ReadAllText(outf);
            // The pick line is the exe path, a bar, and the file name without its extension.
            Assert.Contains("pick: " + pc + @"\Program Files\Keptqz Tool\bin\keptqz.exe|keptqz", txt);
            // The owner line gives the program's name and its id, U: followed by the key name.
            Assert.Contains("owner: Keptqz Tool | U:dsp-" + tag, txt);
        }

        [Fact]
        public void OwnerGoesByTheIconThenTheNearestFolderAndNeverADriveRoot()
        {
            var vendor = A("Vendq", @"C:\Program Files\Vendq");
            var prod = A("Vendq Prod", @"C:\Program Files\Vendq\Prod\");
            var icon = A("Iconq", "", "\"C:\\Tools\\iconq.exe\",0");
            var slash = A("Slashq", "C:/Tools/Slashq/", @"C:\Tools\Slashq\other.exe");
            var all = new List<AppInfo> { vendor, prod, icon, slash, A("Rootq", @"C:\") };
            // prod's folder lies deeper than vendor's, so the nearest folder wins.
            Assert.Same(prod, Hunter.Owner(@"C:\Program Files\Vendq\Prod\bin\p.exe", all));
            Assert.Same(vendor, Hunter.Owner(@"C:\Program Files\Vendq\other.exe", all));
            // The icon spec is quoted and carries ",0"; the match ignores case.
            Assert.Same(icon, Hunter.Owner(@"C:\TOOLS\iconq.exe", all));
            // a folder written with "/" holds the same exe as one written with "\"
            Assert.Same(slash, Hunter.Owner(@"C:\Tools\Slashq\slashq.exe", all));
            // a name that only starts like a program's folder, and a folder only a drive root holds
            Assert.Null(Hunter.Owner(@"C:\Program Files\Vendqx\v.exe", all));
            Assert.Null(Hunter.Owner(@"C:\Other\y.exe", all));
        }

        [Fact]
        public void ByNameTakesTheSameNameFirstThenTheNearestAndSkipsShortNames()
        {
            var ed = A("Foo Editor", ""); var pro = A("Foo Editor Pro 2", ""); var all = new List<AppInfo> { pro, ed, A("Fo", "") };
            // The null name is skipped, and foo-editor matches Foo Editor, not the longer name.
            Assert.Same(ed, Hunter.ByName(all, new[] { null, "foo-editor" }));
            // With no same name, the nearest name, Foo Editor Pro 2, is taken.
            Assert.Same(pro, Hunter.ByName(all, new[] { "Foo Editor Pro" }));
            // Fo is too short to match, and an empty or unknown name finds nothing.
            Assert.Null(Hunter.ByName(all, new[] { "Fo", "", "Barq" }));
        }

        // ---------------------------------------------------------------- the pick's way in

        [Fact]
        public void APickStartingTheWindowComesBackAsItsReply()
        {
            // The exe ends at the first bar, and the rest, bars included, is the name.
            string pick = @"C:\Apps\Leftqz\leftqz.exe|Leftqz App | beta";
            using (var run = new ProgramRun("--data", data, "--pick-exe", pick))
            {
                // The program sends its replies only after the page says ready.
                run.Say("{\"cmd\":\"ready\"}");
                var sel = run.Reply("hunterSelect");
                Assert.True(sel != null, run.Errors);
                Assert.Equal(@"C:\Apps\Leftqz\leftqz.exe", sel["exe"]);
                Assert.Equal("", sel["keys"]);
                // No installed program owns it, so the page is given the picked name.
                Assert.Equal("Leftqz App | beta", run.Reply("pick")["name"]);
            }
        }

        [Fact]
        public void APickHandedOverThroughThePickFileReachesTheRunningWindow()
        {
            string pick = @"C:\Apps\Leftqz\leftqz.exe|Leftqz App";
            var said = new StringWriter();
            TextWriter was = Console.Out;
            MainForm f = null;
            // As under Program.Main, what fails on the UI thread (here the Win32 calls) is caught
            // and the window goes on.
            var t = new Thread(() => { Application.ThreadException += delegate { }; f = new MainForm(); Application.Run(f); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            // The console writer is synchronized because the window thread writes to it while the
            // test reads it.
            Console.SetOut(TextWriter.Synchronized(said));
            try
            {
                t.Start();
                EventWaitHandle ev = null;
                // This waits up to about ten seconds for the window to create its event.
                for (int i = 0; i < 100 && !EventWaitHandle.TryOpenExisting(Hunter.EventName, out ev); i++) Thread.Sleep(100);
                Assert.NotNull(ev);
                // The window takes the pick once its page host is up; until then, and should
                // another window of this test run take a signal, it is handed over again.
                bool got = false;
                for (int i = 0; i < 60 && !got; i++)
                {
                    File.WriteAllText(Hunter.PickFile, pick);
                    ev.Set();
                    Thread.Sleep(500);
                    got = said.ToString().Contains("\"type\":\"hunterSelect\"");
                }
                Assert.True(got, said.ToString());
                Assert.Contains("\"exe\":\"C:\\\\Apps\\\\Leftqz\\\\leftqz.exe\"", said.ToString());
                // The window deletes the pick file once it has taken the pick.
                Assert.False(File.Exists(Hunter.PickFile));
            }
            finally
            {
                Console.SetOut(was);
                // The window must be closed on its own thread; if that fails, the test goes on.
                try { f.Invoke((Action)f.Close); } catch { }
                try { File.Delete(Hunter.PickFile); } catch { }
            }
        }

        // ---------------------------------------------------------------- the hunt

        [Fact]
        public void AppScanNowAnswersWithWhatProgramsNoLongerInstalledLeft()
        {
            using (var run = new ProgramRun("--data", data, "--apps-fake", pc))
            {
                run.Say("{\"cmd\":\"appScanNow\",\"level\":\"0\"}");
                var r = run.Reply("appScan");
                Assert.NotNull(r);
                var items = Items(((IList)r["args"])[0]);
                var left = Assert.Single(items);
                Assert.Equal("Leftqz App", left["name"]);
                // The 3 leftover files of 100 bytes each give 300.
                Assert.Equal(3, left["left"]);
                Assert.Equal(300, left["size"]);
            }
        }

        [Fact]
        public void TheHuntLeavesInstalledProgramsTheirMakerAndWindowsAloneAndHeedsFilterAndStop()
        {
            Apps.FakeRoot = pc;
            // With StopNow set, the scan returns nothing.
            Apps.StopNow = true;
            Assert.Empty(AppHunt.Scan("", 0));
            Apps.StopNow = false;
            // The filter drops Keptqz, and its installed program's files are never reported
            // anyway.
            Assert.Empty(AppHunt.Scan("Keptqz", 2));
            Assert.Equal("Leftqz App", Items(AppHunt.Scan("", 2)).Single()["name"]);
            // The record is keyed by the name in lower case without spaces, and it keeps the level
            // the scan used.
            var rec = LeftRecs.Get("leftqzapp");
            Assert.Equal(new[] { "AppData", "Program Files", "ProgramData" }, rec.Items.Select(x => x.Place).OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(2, rec.Level);
        }
    }
}
