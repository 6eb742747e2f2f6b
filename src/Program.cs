/*
 * Entry point that either does one command-line job and exits with a code, or starts the windowed
 * app. Main reads the arguments left to right: some switches only set static fields or test hooks,
 * others do their work at once and return, and several of those one-shot jobs go through Job,
 * which turns a result or an exception into a file next to a given path plus an exit code of 0 or
 * 1. RunElevated starts this same executable through the administrator prompt with such arguments
 * and waits for that code, and DelayDelete queues paths for removal at the next restart. After the
 * loop, the uninstall, apps-listing and scan-test modes are checked in that order before the
 * window loop starts.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace DiskSpace {
  static class Program {
    /// <summary>
    /// Runs work and reports through files: a non-empty result goes to outFile + ".txt" and nothing
    /// is written for an empty one, while any exception's message goes to outFile + ".err" and the
    /// exit code becomes 1. A failure to write the .err file is swallowed, so the code is still
    /// returned.
    /// </summary>
    static int Job(string outFile, Func<string> work) {
      try {
        string s = work(); if (s.Length > 0) File.WriteAllText(outFile + ".txt", s);
        return 0;
      } catch (Exception ex) {
        try { File.WriteAllText(outFile + ".err", ex.Message); } catch { }
        return 1;
      }
    }

    /// <summary>
    /// Win32 MoveFileEx; with a null destination and flag 4 (MOVEFILE_DELAY_UNTIL_REBOOT) the path
    /// is only recorded for deletion during the next restart, so files in use can still be queued.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern bool MoveFileEx(string from, string to, int flags);
    /// <summary>Queue everything in the list for deletion at the next reboot
    /// (MOVEFILE_DELAY_UNTIL_REBOOT); protected paths are skipped.</summary>
    public static int DelayDelete(string listFile) {
      // Counts the files queued plus each listed folder or file whose own queueing succeeded;
      // subfolders are queued but not counted.
      int n = 0;
      foreach (var line in File.ReadAllLines(listFile)) {
        // Lines shorter than four characters are skipped, so blank lines and a bare drive root
        // such as "C:\" (three characters) are never queued.
        if (line.Length < 4) continue;
        if (Safety.Protected(line)) continue;
        if (Directory.Exists(line)) {
          // Every file under the folder is queued first, since a folder can only be removed once
          // it is empty; an error while listing ends this pass silently and leaves the remaining
          // files unqueued.
          try { foreach (var f in Directory.GetFiles(line, "*", SearchOption.AllDirectories))
            if (MoveFileEx(f, null, 4)) n++; } catch { }
          try {
            // Subfolders are sorted longest path first so each child is queued before its parent,
            // e.g. "D:\a\b\c" before "D:\a\b", and so is removed first at restart.
            foreach (var d in from x in Directory.GetDirectories(line, "*", SearchOption.AllDirectories) orderby x.Length descending select x)
              MoveFileEx(d, null, 4);
          } catch { }
          // The listed folder itself is queued last, after everything it holds.
          if (MoveFileEx(line, null, 4)) n++;
        } else if (File.Exists(line)) {
          if (MoveFileEx(line, null, 4)) n++;
        }
      }
      return n;
    }

    /// <summary>
    /// Values taken from the switches in Main and kept static so other code can read them after the
    /// loop; each stays empty, null, -1 or false when its switch is absent.
    /// </summary>
    public static string OpenPage = "";   // --open
    public static string PickExe = null;  // set with --pick-exe
    public static string AppsAuto = "";   // --apps-auto
    public static int AppsLevel = -1;     // --apps-level
    public static string PerfOff = "";    // --perf-off
    public static string BrowserAuto = "";// --browser-auto
    const string SelfTest = "--temp-test";
    public static bool BaseOff;          // --base-off
    public static bool HunterMode;       // --hunter
    public static string WelcomeTest = null;       // --welcome-test
    public static bool FixAfter;         // a privacy clear waited for the key: run it once the key is in
    public static string FixKeys = "";   // the privacy kinds that clear was asked for
    /// <summary>Run this program again with the given arguments as the
    /// administrator and wait for its exit code.</summary>
    /// <remarks><paramref name="stop"/> is asked on every poll: when it says
    /// so, the wait is abandoned (-3) and the elevated process keeps running.
    /// -2 means the elevation was declined, -1 that it failed.</remarks>
    public static int RunElevated(string args, Func<bool> stop) {
      try {
        // UseShellExecute with the "runas" verb is what raises the administrator prompt; the child
        // gets this executable's path and only the given arguments.
        var psi = new ProcessStartInfo(Application.ExecutablePath, args) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        var p = Process.Start(psi);
        try {
          while (!p.WaitForExit(250)) if (stop != null && stop()) return -3;
          return p.ExitCode;
        } finally { if (p != null) p.Dispose(); }
      } catch (System.ComponentModel.Win32Exception ex) {
        // Win32 error 1223 is ERROR_CANCELLED, which is what a refused prompt raises; any other
        // start failure maps to -1.
        return ex.NativeErrorCode == 1223 ? -2 : -1;
      } catch { return -1; }
    }
    public static int RunElevated(string args) { return RunElevated(args, null); }

    [STAThread]
    static int Main(string[] args) {
      string scanRoot = null, outJson = null, appsOut = null;
      // A switch that does its job returns from Main at once, so everything after it is ignored; a
      // switch that only sets a value lets the loop go on to the modes below.
      for (int i = 0; i < args.Length; i++) {
        // --data points the app at another data folder and also marks the trial state as test
        // data.
        if (args[i] == "--data" && i + 1 < args.Length) { App.DataDir = args[++i]; Trial.TestData = true; }
        else if (args[i] == "--make-icon" && i + 1 < args.Length) { IconArt.Write(args[i + 1]); return 0; }
        else if (args[i] == SelfTest && i + 1 < args.Length) {
          // The optional value "newer" after the output path is passed to Clean; the report writes
          // the measured arrays by position, before and after.
          bool newer = i + 2 < args.Length && args[i + 2] == "newer";
          var before = TempFiles.Measure(); var got = TempFiles.Clean(newer); var after = TempFiles.Measure();
          File.WriteAllText(args[i + 1], "dir=" + TempFiles.Dir + "\r\nbefore: bytes=" + before[0] + " files=" + before[1]
            + " cleanable=" + before[2] + " cleanableFiles=" + before[3] + " fresh=" + before[4] + " freshFiles=" + before[5] + "\r\n"
            + "clean (newer=" + newer + "): freed=" + got[0] + " deleted=" + got[1] + " skipped(in use)=" + got[2] + " kept(last 10 min)=" + got[3] + "\r\n"
            + "after: bytes=" + after[0] + " files=" + after[1] + " cleanable=" + after[2] + "\r\n");
          return 0;
        }
        else if (args[i] == "--restore-test" && i + 2 < args.Length) {
          // SCENARIO: a file is recycled, found in the bin and brought back.
          // Run by hand and not by the tests, because it restores real bin entries.
          string file = args[i + 1]; string o = "";
          // With "leave" the file is only recycled and looked up, not restored.
          bool leave = i + 3 < args.Length && args[i + 3] == "leave";
          long size = new FileInfo(file).Length;
          string when = DateTime.Now.ToString("o");
          string via = Win.Recycle(file);
          DeletedLog.Add(file, size, "Clean up");
          // Use the Clean up log's own record.
          when = DeletedLog.All().Last()[0];
          o += "recycled: " + (via ?? "ok") + ", file still there: " + File.Exists(file) + "\r\n";
          // Looks the file up among all bin entries by its original path, passing the current
          // time.
          var found = Bin.Find(Bin.All(), file, DateTime.Now);
          o += "found in the Recycle Bin: " + (found != null ? found.Data + " (deleted " + found.When + ", " + found.Size + " bytes)" : "NO") + "\r\n";
          if (!leave && found != null) {
            string rpath;
            string err = Bin.Restore(found, out rpath);
            // Only a successful restore is logged, tagged with the time taken from the recycle
            // record above.
            if (err == null) DeletedLog.Add(file, found.Size, "RESTORED " + when);
            o += "restore: " + (err ?? "ok") + " -> " + rpath + ", back in place: " + File.Exists(rpath)
              + ", still in bin: " + (Bin.Find(Bin.All(), file, DateTime.Now) != null) + "\r\n";
          }
          File.WriteAllText(args[i + 2], o);
          return 0;
        }
        else if (args[i] == "--scan-test" && i + 2 < args.Length) { scanRoot = args[i + 1]; outJson = args[i + 2]; i += 2; }
        else if (args[i] == "--welcome-test" && i + 1 < args.Length) { WelcomeTest = args[++i]; }
        else if (args[i] == "--welcome-auto" && i + 1 < args.Length) { int.TryParse(args[++i], out FxWelcome.WelcomeAuto); }
        else if (args[i] == "--fake-update" && i + 1 < args.Length) { Updates.Fake = args[++i]; }
        else if (args[i] == "--update-test" && i + 1 < args.Length) { Application.EnableVisualStyles(); FxUpdate.Show(null, args[i + 1]); return 0; }
        else if (args[i] == "--make-assets" && i + 1 < args.Length) { IconArt.Assets(args[i + 1]); return 0; }
        else if (args[i] == "--base-off") { BaseOff = true; }
        else if (args[i] == "--hunter") { HunterMode = true; }
        else if (args[i] == "--hunter-test" && i + 2 < args.Length) { Hunter.Test(args[i + 1], args[i + 2]); return 0; }
        else if (args[i] == "--leftovers-test" && i + 1 < args.Length) {
          var sv = new System.Web.Script.Serialization.JavaScriptSerializer();
          File.WriteAllText(args[i + 1], sv.Serialize(LeftRecs.Present()));
          return 0;
        }
        else if (args[i] == "--hunter-probe" && i + 1 < args.Length) { if (i + 2 < args.Length) Hunter.probeDir = args[i + 2]; Hunter.Probe(args[i + 1]); return 0; }
        else if (args[i] == "--pick-exe" && i + 1 < args.Length) { PickExe = args[++i]; }
        else if (args[i] == "--open" && i + 1 < args.Length) { OpenPage = args[++i]; }
        else if (args[i] == "--perf-off" && i + 1 < args.Length) { PerfOff = args[++i]; }
        else if (args[i] == "--trial-now" && i + 1 < args.Length) { string t = args[++i]; if (Trial.TestOk) Trial.SetFakeNow(t); }
        else if (args[i] == "--trial-key" && i + 1 < args.Length) { string k = args[++i]; if (Trial.TestOk && k.StartsWith("Software\\", StringComparison.OrdinalIgnoreCase)) Trial.RegKey = k; }
        else if (args[i] == "--key-test" && i + 2 < args.Length && System.Environment.GetEnvironmentVariable("DS_LICENSE_TEST") == "<LICENSE_TEST_TOKEN>") {
          // SCENARIO: activation of a pasted key; the result and the licence
          // state are written out.
          string txt = File.ReadAllText(args[i + 1]).Trim();
          // The pasted key is trimmed before activation; a null error is written as OK, followed
          // by the licence info as JSON.
          string err = Trial.Activate(txt);
          File.WriteAllText(args[i + 2], (err ?? "OK") + "\r\n" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Trial.Info()));
          return 0;
        }
        else if (args[i] == "--license-fake") { Trial.Fake = System.Environment.GetEnvironmentVariable("DS_LICENSE_TEST") == "<LICENSE_TEST_TOKEN>"; }
        else if (args[i] == "--license-server" && i + 1 < args.Length) { string u = args[++i]; if (u == "test") Trial.Server = "https://test.dodopayments.com"; }
        else if (args[i] == "--mft" && i + 2 < args.Length) {
          string outf = args[i + 2];
          // An empty outf + ".go" file is created before the read, and a failure to create it is
          // ignored. The given root gets a trailing backslash, so "C:" becomes "C:\". Because the
          // delegate returns an empty string, Job writes no .txt, only an .err on failure.
          return Job(outf, delegate () { try { File.WriteAllText(outf + ".go", ""); } catch { } MftScanner.Read(args[i + 1] + "\\", null).Save(outf); return ""; });
        }
        else if (args[i] == "--clean-junk" && i + 2 < args.Length) {
          // Paths are comma-separated with empty entries dropped, and the three counts come back
          // tab-separated; i has already been advanced, so args[i + 1] is the output path.
          string paths = args[++i];
          return Job(args[i + 1], delegate () { var c = JunkClean.Clean(paths.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), true); return c[0] + "\t" + c[1] + "\t" + c[2]; });
        }
        else if (args[i] == "--startup-set" && i + 2 < args.Length) {
          // base64-wrapped line so it passes safely on a command line
          string line = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(args[++i]));
          return Job(args[i + 1], delegate () {
            // Fields are split on '|': the first is "M" for the machine-wide list, the second the
            // entry, the last "1" to switch it off, and everything between is joined back with '|'
            // because that value may hold the bar. For "M|App|a|b|1": machine, "App", "a|b", off.
            string[] p = line.Split('|');
            bool machine = p[0] == "M"; string what = p[1];
            string orig = string.Join("|", p.Skip(2).Take(p.Length - 3).ToArray());
            bool off = p[p.Length - 1] == "1";
            StartupApps.Set(machine, what, orig, off); return "ok"; });
        }
        else if (args[i] == "--startup-dry") { StartupApps.Dry = true; }
        else if (args[i] == "--privacy-dry") { Privacy.Dry = true; }
        else if (args[i] == "--privacy-stop" && i + 4 < args.Length) {
          // A privacy setting switched for the user with the given SID.
          string pk = args[++i]; bool on = args[++i] == "1"; string sid = args[++i];
          return Job(args[i + 1], delegate () {
            // The user's hive is opened writable under HKEY_USERS by SID and handed to Privacy as
            // its root for this call; the using block closes it afterwards, and an unknown SID
            // throws, which Job reports as an error.
            using (var h = Microsoft.Win32.Registry.Users.OpenSubKey(sid, true)) {
              if (h == null) throw new Exception("user not found");
              Privacy.Root = h; Privacy.Stop(pk, on); }
            return "ok"; });
        }
        else if (args[i] == "--delay-delete" && i + 1 < args.Length) { if (DelayDelete(args[i + 1]) < 0) return 1; return 0; }
        else if (args[i] == "--clean-wu" && i + 1 < args.Length) {
          return Job(args[i + 1], delegate () {
            // Only the update download folder is cleaned, and the first three counts are written
            // tab-separated.
            long[] c = DeepClean.Clean(new[] { DeepClean.WuDir }, 10);
            return c[0] + "\t" + c[1] + "\t" + c[2]; });
        }
        else if (args[i] == "--restore-clean" && i + 1 < args.Length) {
          return Job(args[i + 1], delegate () { var c = DeepClean.RestoreClean(true); return c[0] + "\t" + c[1] + "\t" + c[2]; });
        }
        else if (args[i] == "--restore-info" && i + 1 < args.Length) {
          // The same call with false; only positions 3 and 2 of its result are written, in that
          // order.
          return Job(args[i + 1], delegate () { var c = DeepClean.RestoreClean(false); return c[3] + "\t" + c[2]; });
        }
        else if (args[i] == "--restore-point" && i + 2 < args.Length) {
          return Job(args[i + 2], delegate () { return Apps.RestorePoint(args[i + 1]); });
        }
        else if (args[i] == "--remove-leftovers" && i + 3 < args.Length) {
          return Job(args[i + 3], delegate () {
            var failed = new System.Collections.Generic.List<string>();
            // Paths that could not be removed are collected and written one per line after the
            // tab-separated counts.
            var c = Apps.Delete(Apps.LoadItems(args[i + 1]), args[i + 2], failed);
            return c[0] + "\t" + c[1] + "\t" + c[2] + "\n" + string.Join("\n", failed); });
        }
        else if (args[i] == "--apps-fake" && i + 1 < args.Length) { Apps.FakeRoot = args[++i]; }
        else if (args[i] == "--browsers-fake" && i + 1 < args.Length) { BrowserClean.FakeRoot = args[++i]; }
        else if (args[i] == "--browser-auto" && i + 1 < args.Length) { BrowserAuto = args[++i]; }
        else if (args[i] == "--apps-auto" && i + 1 < args.Length) { AppsAuto = args[++i]; }
        else if (args[i] == "--apps-level" && i + 1 < args.Length) { int.TryParse(args[++i], out AppsLevel); }
        else if (args[i] == "--apps-dry" && i + 1 < args.Length) { appsOut = args[++i]; }
      }
      // These switches are looked for anywhere in the argument list after the loop; --remove-now
      // skips every prompt and goes straight to removal.
      if (Array.IndexOf(args, "--uninstall") >= 0 || Array.IndexOf(args, "--remove-now") >= 0 || Array.IndexOf(args, "--uninstall-demo") >= 0) {
        bool quick = Array.IndexOf(args, "--remove-now") >= 0;   // confirmation already given
        if (!quick) {
          Application.EnableVisualStyles();
          bool demo = Array.IndexOf(args, "--uninstall-demo") >= 0;
          int auto = 0, ai = Array.IndexOf(args, "--auto");
          if (ai >= 0 && ai + 1 < args.Length) int.TryParse(args[ai + 1], out auto);
          // The page, where it can be shown; otherwise the list that
          // Remover.Plan() computes.
          int fr = Fx.Has("uninstall.html") ? FxRemove.Run(demo, auto) : -1;
          // A page result of 0 or above is returned as is; otherwise a demo run ends with 1, and a
          // normal one falls back to the message box.
          if (fr >= 0) return fr;
          if (demo) return 1;
          string plan = string.Join("\r\n", Remover.Plan(false).Select(delegate(string x){ return "  •  " + x; }).ToArray());
          // The second button, No, is the default, so pressing Enter removes nothing; any answer
          // other than Yes exits with 1.
          if (MessageBox.Show(
              "Remove Disk Space Pilot from this PC?\r\n\r\n"
            + "Everything that belongs to it goes - nothing is left behind:\r\n\r\n"
            + plan + "\r\n\r\nYour own files are not touched.",
              "Disk Space Pilot", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
              MessageBoxDefaultButton.Button2) != DialogResult.Yes) return 1;
        }
        Remover.Run(quick, null);
        return 0;
      }
      if (appsOut != null) {
        // SCENARIO: where the programs' left-over pieces are - at the Safe and
        // the Advanced level.
        var sw = Stopwatch.StartNew();
        var apps = Apps.List();
        long tList = sw.ElapsedMilliseconds;
        int icons = 0;
        // Counts the programs whose icon data could be loaded, for the summary line.
        foreach (var ap in apps) if (Apps.IconData(ap.IconSpec, null) != null) icons++;
        var txt = new System.Text.StringBuilder();
        txt.AppendLine("apps: " + apps.Count + " (listed in " + tList + " ms, icons for " + icons + ")");
        // Size is shown in whole megabytes by integer division, e.g. 5,000,000 bytes gives 4 MB.
        foreach (var a in apps) txt.AppendLine("  " + a.Name + " | " + a.Publisher + " | " + a.Version + " | " + a.Bits + " | " + a.Date + " | " + (a.Size / 1048576) + " MB | " + a.Location + " | " + a.Uninstall);
        // "Name;Name" limits the scan to those programs; "#reg" runs the
        // registry pass over every program (the Registry cleaner's list).
        string want = Environment.GetEnvironmentVariable("DS_DRY_APPS") ?? "";
        // Only programs whose name contains one of the ';'-separated pieces of DS_DRY_APPS,
        // ignoring case, are scanned; an unset variable splits into one empty piece, which matches
        // nothing.
        foreach (var a in apps.Where(delegate (AppInfo x) { return want.Split(new[] { ';' }).Any(delegate (string w) { return w.Length > 0 && x.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0; }); })) {
          // Steps by 2, so only levels 0 (Safe) and 2 (Advanced) are scanned for each chosen
          // program.
          for (int lv = 0; lv <= 2; lv += 2) {
            sw.Restart();
            var leftovers = Apps.Scan(a, lv, apps);
            txt.AppendLine("\r\n== " + a.Name + " - level " + (lv == 0 ? "Safe" : "Advanced") + ": " + leftovers.Count + " found in " + sw.ElapsedMilliseconds + " ms (NOTHING deleted)");
            foreach (var l in leftovers)
              txt.AppendLine("  [" + l.Why + "] " + l.Kind + " " + l.Path + (l.Value.Length > 0 ? " -> " + l.Value : "") + "  " + (l.Size / 1024) + " KB" + (l.Admin ? "  (admin)" : ""));
          }
        }
        // The #reg marker works apart from the name filter and runs the registry pass over every
        // listed program.
        if (want.IndexOf("#reg", StringComparison.OrdinalIgnoreCase) >= 0) {
          sw.Restart();
          var c = Apps.RegScan(apps);
          txt.AppendLine("\r\n== REGISTRY CLEANER: " + c.Count + " found in " + sw.ElapsedMilliseconds + " ms (NOTHING deleted)");
          foreach (var l in c) txt.AppendLine("  [" + l.Why + "] " + l.Kind + " " + l.Path + (l.Value.Length > 0 ? " -> " + l.Value : "") + "  | " + l.Note);
        }
        File.WriteAllText(appsOut, txt.ToString());
        return 0;
      }
      if (scanRoot != null) {
        var data = new ScanData { Root = scanRoot };
        Scanner.Run(data);
        var snap = new DriveSnap(scanRoot);
        // MaxJsonLength is raised to int.MaxValue because the serializer's default limit could
        // reject a large summary.
        string json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(Summary.Build(data, snap, true, Win.Health(scanRoot)));
        File.WriteAllText(outJson, json);
        return 0;
      }
      // Hunter mode runs without any of the window setup below.
      if (HunterMode) { Hunter.Run(); return 0; }
      Application.EnableVisualStyles();
      // This must come before any window is created, which is why the welcome screen and main form
      // follow it.
      Application.SetCompatibleTextRenderingDefault(false);
      // CatchException sends UI-thread exceptions to ThreadException, which only logs them so the
      // app keeps running; exceptions on other threads reach UnhandledException, where the process
      // is closing and only a log line is written.
      Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
      Application.ThreadException += delegate (object s, ThreadExceptionEventArgs e) { try { App.Log("error (kept running): " + e.Exception); } catch { } };
      AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e) { try { App.Log("error (closing): " + e.ExceptionObject); } catch { } };
      // The welcome screen, when needed, is shown before the main form's message loop starts;
      // WelcomeTest stays null unless --welcome-test was given.
      FxWelcome.ShowIfNeeded(WelcomeTest);
      Application.Run(new MainForm());
      return 0;
    }
  }
}
