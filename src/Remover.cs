/*
 * Plans and carries out removal of the program for the current user; similar checks decide what
 * Plan lists as text, what Items sends to the removal page and what Run deletes. Run removes the
 * uninstall registry key and shortcuts at once. The program's own files and data folders are left
 * to a UTF-8 batch script, which first waits for this process to exit and then retries the
 * deletes. Data folders are touched only when OurData matches a known data path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DiskSpace
{
    static class Remover
    {
        public const string RegBase = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
        public static string RegName { get { return "DiskSpace_vortex-trial"; } }
        /// <summary>
        /// Index 0 is the running executable's name, which Run uses to tell when the program file
        /// is gone.
        /// </summary>
        static string[] OwnFiles()
        {
            return new[] { Path.GetFileName(Application.ExecutablePath), "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "WebView2 LICENSE.txt", "WebView2 NOTICE.txt", "READ ME.txt" };
        }
        /// <summary>
        /// The Start menu shortcut comes first and the desktop shortcut second; Items depends on
        /// that order.
        /// </summary>
        static string[] Shortcuts()
        {
            string lnk = "Disk Space Pilot.lnk";
            return new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), lnk), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), lnk) };
        }
        public static bool Installed
        {
            get
            {
                try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegBase + RegName)) return k != null; }
                catch { return false; }
            }
        }
        static bool OurData(string d, bool test)
        {
            if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) return false;
            string full = Path.GetFullPath(d).TrimEnd('\\');
            // Test mode accepts any existing folder. Otherwise the trimmed full path must equal
            // the Data folder beside the exe, App.Fallback or App.Legacy, ignoring case, so
            // C:\App\Data\ matches C:\App\Data.
            return test || full.Equals(Path.Combine(App.ExeDir, "Data"), StringComparison.OrdinalIgnoreCase) || full.Equals(App.Fallback, StringComparison.OrdinalIgnoreCase) || full.Equals(App.Legacy, StringComparison.OrdinalIgnoreCase);
        }
        static string Size(string d)
        {
            try
            {
                long n = 0;
                foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                    try { n += new FileInfo(f).Length; } catch { }
                // A total of 1 MB or more shows one decimal, so 1572864 bytes gives 1.5 MB;
                // smaller totals show whole KB with a minimum of 1, so 500 bytes gives 1 KB.
                return n >= 1048576 ? (n / 1048576.0).ToString("0.0") + " MB" : Math.Max(1L, n / 1024) + " KB";
            }
            catch { return ""; }
        }
        public static List<string> Plan(bool test)
        {
            var list = new List<string>();
            list.Add("The program: " + App.ExeDir);
            // In test mode only the program and its data are listed, and the data folder skips the
            // known-path check.
            if (OurData(App.DataDir, test)) list.Add("Its saved data: " + App.DataDir + " (" + Size(App.DataDir) + ")");
            if (!test && OurData(App.Legacy, false) && !App.Legacy.Equals(App.DataDir, StringComparison.OrdinalIgnoreCase)) list.Add("Older saved data: " + App.Legacy + " (" + Size(App.Legacy) + ")");
            if (!test)
                foreach (string s in Shortcuts())
                    if (File.Exists(s)) list.Add("Shortcut: " + s);
            if (!test && Installed) list.Add("Its entry in Windows' Installed apps");
            return list;
        }
        public static List<object> Items()
        {
            var list = new List<object>();
            list.Add(new { kind = "program", label = "The program", sub = App.ExeDir });
            if (OurData(App.DataDir, false)) list.Add(new { kind = "data", label = "Its saved data", sub = App.DataDir + " · " + Size(App.DataDir) });
            // Legacy data is listed only when it is a different folder from DataDir, so the same
            // folder never appears twice.
            if (OurData(App.Legacy, false) && !App.Legacy.Equals(App.DataDir, StringComparison.OrdinalIgnoreCase)) list.Add(new { kind = "old", label = "Older saved data", sub = App.Legacy + " · " + Size(App.Legacy) });
            string[] sc = Shortcuts();
            if (File.Exists(sc[0])) list.Add(new { kind = "short", label = "Start menu shortcut", sub = sc[0] });
            if (File.Exists(sc[1])) list.Add(new { kind = "short", label = "Desktop shortcut", sub = sc[1] });
            if (Installed) list.Add(new { kind = "entry", label = "Its place in Windows' Installed apps", sub = "it won't be in the list any more" });
            return list;
        }
        public static void Run(bool test, string extraDir = null)
        {
            if (!test)
            {
                // The false argument means a missing key raises no error; other failures are only
                // logged, so removal carries on.
                try { Registry.CurrentUser.DeleteSubKeyTree(RegBase + RegName, false); }
                catch (Exception ex) { App.Log("remove reg: " + ex.Message); }
                foreach (string s in Shortcuts())
                    try { if (File.Exists(s)) File.Delete(s); } catch { }
            }
            int pid = Process.GetCurrentProcess().Id;
            string dir = App.ExeDir;
            string exe = Path.Combine(dir, OwnFiles()[0]);
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // The script is written in UTF-8, so the console reads it as UTF-8 from here on.
            sb.AppendLine("chcp 65001 >nul");
            sb.AppendLine("set n=0");
            sb.AppendLine(":wait");
            // Loops once a second while tasklist still shows this process; the spaces around the
            // id stop 123 from matching 1234.
            sb.AppendLine("tasklist /fi \"PID eq " + pid + "\" 2>nul | find \" " + pid + " \" >nul && (timeout /t 1 /nobreak >nul & goto wait)");
            sb.AppendLine(":again");
            foreach (string f in OwnFiles())
                sb.AppendLine("del /f /q \"" + FxTemp.Bat(Path.Combine(dir, f)) + "\" 2>nul");
            bool data = OurData(App.DataDir, test);
            bool legacy = !test && OurData(App.Legacy, false);
            if (data) sb.AppendLine("rmdir /s /q \"" + FxTemp.Bat(App.DataDir) + "\" 2>nul");
            if (legacy) sb.AppendLine("rmdir /s /q \"" + FxTemp.Bat(App.Legacy) + "\" 2>nul");
            if (extraDir != null) sb.AppendLine("rmdir /s /q \"" + FxTemp.Bat(extraDir) + "\" 2>nul");
            sb.AppendLine("set /a n+=1");
            // Each pass adds one to n; while the extra folder, the exe or the data folder remains,
            // the script waits 1 s and tries again, up to 30 passes.
            if (extraDir != null) sb.AppendLine("if exist \"" + FxTemp.Bat(extraDir) + "\" if %n% lss 30 (timeout /t 1 /nobreak >nul & goto again)");
            sb.AppendLine("if exist \"" + FxTemp.Bat(exe) + "\" if %n% lss 30 (timeout /t 1 /nobreak >nul & goto again)");
            if (data) sb.AppendLine("if exist \"" + FxTemp.Bat(App.DataDir) + "\" if %n% lss 30 (timeout /t 1 /nobreak >nul & goto again)");
            // Without /s this removes the program folder only if it is empty, so any files other
            // than OwnFiles keep it in place.
            sb.AppendLine("rmdir \"" + FxTemp.Bat(dir) + "\" 2>nul");
            sb.AppendLine("(goto) 2>nul & del \"%~f0\"");
            string cmd = Path.Combine(Path.GetTempPath(), "DiskSpace-remove-" + pid + ".cmd");
            // Written without a byte order mark, since cmd would read one as text before @echo
            // off.
            File.WriteAllText(cmd, sb.ToString(), new UTF8Encoding(false));
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() });
        }
    }
}
