using System;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;

namespace DiskSpace
{
    /// <summary>
    /// Program-wide constants, plus the per-user data folder, which is chosen on first use.
    /// </summary>
    internal static class App
    {
        public const string Name = "Disk Space Pilot";
        public const string Version = "1.0.0";
        public const string Creator = "Sam Example";
        public const string SupportUrl = "https://author.example/disk-space.html#support-me";
        public const string InfoUrl = "https://author.example/disk-space.txt";
        public const string DownloadUrl = "https://author.example/#diskspace";
        public const bool StoreBuild = false;

        private static string dataDir;
        // Where settings and caches live. Any folder sent in from outside is used as given.
        public static bool DataGiven;
        public static string DataDir
        {
            // The folder is chosen once, on first read. A value set before that read means
            // PickDataDir never runs, so nothing is migrated.
            get { if (dataDir == null) dataDir = PickDataDir(); return dataDir; }
            set { dataDir = value; DataGiven = true; }
        }
        // Which folder wins:
        //   1. running in an MSIX package  -> its own private folder
        //   2. "Data" next to the program, if it can be created and written AND is not
        //      under a protected folder (Program Files, Windows, WindowsApps)
        //                                                  -> used
        //   3. otherwise                                   -> %LOCALAPPDATA%\Disk Space Pilot
        // Migration is a **one-time copy** into a newly created folder — the old folder
        // is never deleted.
        public static string LocalData { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        public static string Legacy { get { return Path.Combine(LocalData, "Disk Space"); } }
        public static string Fallback { get { return Path.Combine(LocalData, Name); } }

        // Where the program itself sits. BaseDirectory keeps a trailing separator.
        public static string ExeDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'); }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFamilyName(ref int length, StringBuilder name);
        private static string pfn;
        private static bool pfnRead;
        /// <summary>Null unless the program is running under MSIX identity.</summary>
        public static string PackageFamily
        {
            get
            {
                // The result is cached after the first read, even when it is null or the call
                // threw. The catch also covers a system where the function cannot be found.
                if (pfnRead) return pfn;
                pfnRead = true;
                try
                {
                    // With a zero length and no buffer, the first call only reports the needed
                    // size in n, including the terminating null.
                    int n = 0;
                    // APPMODEL_ERROR_NO_PACKAGE (15700) = not packaged.
                    if (GetCurrentPackageFamilyName(ref n, null) == 122 /*ERROR_INSUFFICIENT_BUFFER*/)
                    {
                        var b = new StringBuilder(n);
                        // Any non-zero result from the second call leaves pfn null, so the program
                        // is treated as not packaged.
                        if (GetCurrentPackageFamilyName(ref n, b) == 0) pfn = b.ToString();
                    }
                }
                catch { }
                return pfn;
            }
        }

        private static string PickDataDir()
        {
            // If the package folder cannot be created, the choice falls through to the folder next
            // to the program.
            if (PackageFamily != null)
            {
                try
                {
                    string pkg = Path.Combine(LocalData, "Packages", PackageFamily, "LocalState", "Data");
                    Directory.CreateDirectory(pkg);
                    return pkg;
                }
                catch { /* fall through */ }
            }

            string near = Path.Combine(ExeDir, "Data");
            try
            {
                // A protected location is skipped even when it is writable, for example when the
                // program runs elevated.
                if (!Protected(ExeDir))
                {
                    // This is checked before creating the folder, so migration runs only when this
                    // call made it. An existing Data folder is never filled from the old one.
                    bool existed = Directory.Exists(near);
                    Directory.CreateDirectory(near);
                    string probe = Path.Combine(near, ".write-test");   // actually write, not just create
                    File.WriteAllText(probe, "");
                    File.Delete(probe);
                    // Migration happens only after the write probe has passed.
                    if (!existed) CopyOld(Legacy, near);
                    return near;
                }
            }
            catch { }

            // Fallback is returned even if it could not be created. Log creates it again on each
            // write.
            try
            {
                bool existed = Directory.Exists(Fallback);
                Directory.CreateDirectory(Fallback);
                if (!existed) CopyOld(Legacy, Fallback);
            }
            catch { }
            return Fallback;
        }

        private static bool Protected(string d)
        {
            foreach (var s in new[] { Environment.SpecialFolder.ProgramFiles,
                                      Environment.SpecialFolder.ProgramFilesX86,
                                      Environment.SpecialFolder.Windows })
            {
                string p = Environment.GetFolderPath(s);
                // A special folder that the system does not report is skipped. The match is a
                // plain prefix match on the path text.
                if (p.Length > 0 && d.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            }
            // The separators on both sides keep a folder whose name merely starts with WindowsApps
            // from counting.
            return d.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Copies everything except caches, so a big cache folder cannot stall the
        // first start.
        private static void CopyOld(string from, string to)
        {
            try
            {
                if (!Directory.Exists(from)) return;
                foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                {
                    // This is the path below the source, e.g. from "C:\A" and "C:\A\sub\x.ini" it
                    // gives "sub\x.ini".
                    string rel = f.Substring(from.Length).TrimStart('\\');
                    // "Cache" anywhere in the relative path, in a folder or file name and in any
                    // case, skips the file.
                    if (rel.IndexOf("Cache", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (rel.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                        continue;            // the old log is not worth carrying over
                    string dst = Path.Combine(to, rel);
                    // With overwrite off, a file already at the destination is kept. One failed
                    // file does not stop the rest.
                    try { Directory.CreateDirectory(Path.GetDirectoryName(dst)); File.Copy(f, dst, false); }
                    catch { }
                }
            }
            catch { }
        }

        // Scans running in this process, counted in and out by whoever runs one.
        public static int Scans;
        // Waits until no scan runs, or ms milliseconds at most.
        public static void WaitForScans(int ms)
        {
            for (var sw = System.Diagnostics.Stopwatch.StartNew(); System.Threading.Volatile.Read(ref Scans) > 0 && sw.ElapsedMilliseconds < ms; )
                System.Threading.Thread.Sleep(50);
        }

        // A tiny record of what the program did. Best effort, never allowed to break anything.
        public static void Log(string s)
        {
            // The first log call may trigger the whole folder choice, including migration.
            try { Directory.CreateDirectory(DataDir); File.AppendAllText(Path.Combine(DataDir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + "\r\n"); }
            catch { }
        }
    }
}
