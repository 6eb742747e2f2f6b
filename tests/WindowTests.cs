/*
 * Each window test starts the real program through ProgramRun with a fresh temporary data folder,
 * writes JSON commands to its standard input and waits for replies of a named type, so every reply
 * or exit code checked here comes from a separate process. The licence test instead calls Trial in
 * this process and puts the static server address back in a finally block.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace DiskSpace.Tests
{
    // The main window's message path and the small windows, through the program as it starts.
    public class WindowTests
    {
        [Fact]
        public void ReadySaysHelloAndAPaidCommandAsksForTheKey()
        {
            using (var run = new ProgramRun("--data", ProgramRun.TempDir()))
            {
                // The page has loaded once the program's error output notes this line. Noted gives
                // up after 60 seconds, and the assertion then shows everything the program noted.
                Assert.True(run.Noted("index.html -> 200"), run.Errors);
                // The junk line comes before ready, and the hello checked after it shows the
                // program still answers.
                run.Say("this is not json");
                run.Say("{\"cmd\":\"ready\"}");
                // Reply passes over unreadable lines and replies of other types, and throws with
                // the program's notes if no hello comes within 60 seconds.
                var hello = run.Reply("hello");
                Assert.NotNull(hello);
                Assert.Equal("1.0.0", hello["version"]);
                run.Say("{\"cmd\":\"tempClean\",\"newer\":false}");
                var need = run.Reply("needKey");
                Assert.Equal("tempClean", need["cmd"]);
                run.Say("{\"cmd\":\"quit\"}");
                // Exit kills a program that has not ended within 60 seconds and returns
                // int.MinValue, so this fails rather than hangs.
                Assert.Equal(0, run.Exit());
            }
        }

        [Fact]
        public void TheThemeIsKeptAcrossARestart()
        {
            // Both runs share this folder, so the theme saved by the first must be read back by
            // the second.
            string data = ProgramRun.TempDir();
            using (var run = new ProgramRun("--data", data))
            {
                // The theme is sent before ready, and the hello already carries it.
                run.Say("{\"cmd\":\"theme\",\"theme\":\"light\"}");
                run.Say("{\"cmd\":\"ready\"}");
                Assert.Equal("light", run.Reply("hello")["theme"]);
                run.Say("{\"cmd\":\"quit\"}");
                Assert.Equal(0, run.Exit());
            }
            // No quit here; Dispose kills the program once the check is done.
            using (var run = new ProgramRun("--data", data))
            {
                run.Say("{\"cmd\":\"ready\"}");
                Assert.Equal("light", run.Reply("hello")["theme"]);
            }
        }

        [Fact]
        public void TheUpdateWindowNamesTheNewVersion()
        {
            // With --update-test the info reply names 2.0.0 as the new version and 1.0.0 as the
            // program's own.
            using (var run = new ProgramRun("--data", ProgramRun.TempDir(), "--update-test", "2.0.0"))
            {
                run.Say("{\"cmd\":\"ready\"}");
                var info = run.Reply("info");
                Assert.Equal("2.0.0", info["version"]);
                Assert.Equal("1.0.0", info["mine"]);
                run.Say("{\"cmd\":\"later\"}");
                Assert.Equal(0, run.Exit());
            }
        }

        [Fact]
        public void TheRemoveDemoListsWhatGoesAndKeepEndsWithOne()
        {
            using (var run = new ProgramRun("--data", ProgramRun.TempDir(), "--uninstall-demo"))
            {
                run.Say("{\"cmd\":\"ready\"}");
                // The cast lets NotEmpty count the items array the serializer produced.
                Assert.NotEmpty((System.Collections.ICollection)run.Reply("info")["items"]);
                run.Say("{\"cmd\":\"keep\"}");
                // Keeping the program ends the run with exit code 1, unlike the 0 after a removal.
                Assert.Equal(1, run.Exit());
            }
            // The demo removes nothing but still reports success.
            using (var run = new ProgramRun("--data", ProgramRun.TempDir(), "--uninstall-demo"))
            {
                run.Say("{\"cmd\":\"ready\"}");
                run.Say("{\"cmd\":\"remove\"}");
                Assert.Equal(true, run.Reply("removed")["ok"]);
                run.Say("{\"cmd\":\"close\"}");
                Assert.Equal(0, run.Exit());
            }
        }

        [Fact]
        public void TheWelcomeGoesOnToTheMainWindow()
        {
            using (var run = new ProgramRun("--data", ProgramRun.TempDir(), "--welcome-test", "first"))
            {
                run.Say("{\"cmd\":\"ready\"}");
                Assert.Equal("", run.Reply("info")["prev"]);
                run.Say("{\"cmd\":\"open\"}");
                // Opening the main window loads its page again, so the test waits for the same
                // note before saying ready.
                Assert.True(run.Noted("index.html -> 200"), run.Errors);
                run.Say("{\"cmd\":\"ready\"}");
                Assert.NotNull(run.Reply("hello"));
            }
        }

        [Fact]
        public void TheIconAndThePackagePicturesAreWritten()
        {
            string dir = ProgramRun.TempDir(), ico = Path.Combine(dir, "x.ico");
            using (var run = new ProgramRun("--make-icon", ico)) Assert.Equal(0, run.Exit());
            using (var icon = new Icon(ico, 32, 32)) Assert.Equal(32, icon.Width);
            using (var run = new ProgramRun("--make-assets", Path.Combine(dir, "assets"))) Assert.Equal(0, run.Exit());
            using (var png = Image.FromFile(Path.Combine(dir, "assets", "Wide310x150Logo.png"))) Assert.Equal(310, png.Width);
        }
    }

    [Collection("fake-root")]
    public class LicenceTests
    {
        [Fact]
        public void AMadeUpKeyDoesNotTurnTheLicenceOn()
        {
            // Trial.Server is static, so its first value is kept here and put back whatever the
            // asserts do.
            string server = Trial.Server;
            try
            {
                App.DataDir = ProgramRun.TempDir(); Trial.TestData = true;
                // The key server is pointed at a closed port on this machine.
                Trial.Server = "http://127.0.0.1:9";
                Assert.Contains("whole key", Trial.Activate("abc"));
                Assert.Contains("Can't reach the key server", Trial.Activate("MADE-UP-KEY-1234-5678"));
                // Neither failed activation turns the licence on, so a paid command stays refused.
                Assert.False(Trial.Active);
                Assert.False(Trial.Allowed("tempClean"));
            }
            finally { Trial.Server = server; }
        }
    }
}
