using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace DiskSpace {
    // What one open costs, recorded on this machine: every run is written to
    // a report with the time each step took. Best effort throughout: a report
    // that cannot be written never costs anybody an open.
    static class OpenReport {
        static Stopwatch sw;
        static string file;

        public static void Begin(string what) {
            try {
                Directory.CreateDirectory(App.DataDir);
                file = Path.Combine(App.DataDir, "opening report.txt");
                // Every later Step is timed from here.
                sw = Stopwatch.StartNew();
                if (File.Exists(file) && new FileInfo(file).Length > 24000) {
                    // Keep the most recent half of the history.
                    string all = File.ReadAllText(file);
                    // The cut falls at the first run header in the second half, and +2 drops the
                    // line break so the file starts with "=====". With no header there, the file
                    // is emptied.
                    int cut = all.IndexOf("\r\n=====", all.Length / 2);
                    File.WriteAllText(file, cut > 0 ? all.Substring(cut + 2) : "");
                }
                Add("\r\n===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + what);
            }
            catch { }
        }

        public static void Step(string s) {
            // Steps are dropped until Begin has started the clock.
            if (sw != null)
                Add((sw.ElapsedMilliseconds / 1000.0)
                    .ToString("0.00", CultureInfo.InvariantCulture).PadLeft(6) + " s  " + s);
        }

        // Written through at once, so a crash leaves the lines already added
        // on disk.
        static void Add(string line) {
            try {
                byte[] b = Encoding.UTF8.GetBytes(line + "\r\n");
                using (FileStream s = new FileStream(file, FileMode.Append,
                        FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough)) {
                    s.Write(b, 0, b.Length);
                    s.Flush(true);
                }
            }
            catch { }
        }
    }
}
