using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskSpace
{
    /// <summary>Just enough writing and reading for the handful of settings and the rubbish total the app keeps.</summary>
    static class Store
    {
        static string FreedFile { get { return Path.Combine(App.DataDir, "freed.txt"); } }
        static string FreeLogFile { get { return Path.Combine(App.DataDir, "free-space.txt"); } }
        static string SettingsFile { get { return Path.Combine(App.DataDir, "settings.txt"); } }

        public static void AddFreed(string drive, long bytes, string what)
        {
            try
            {
                Directory.CreateDirectory(App.DataDir);
                // Each line is ticks, drive, bytes and label. Tabs in the label become spaces, so
                // the split in Freed still finds the fields.
                File.AppendAllText(FreedFile,
                    DateTime.Now.Ticks + "\t" + drive + "\t" + bytes + "\t" + (what ?? "").Replace('\t', ' ') + "\r\n",
                    Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>Every amount freed on the given drive, in the order it was written.</summary>
        public static List<KeyValuePair<DateTime, long>> Freed(string drive)
        {
            var list = new List<KeyValuePair<DateTime, long>>();
            try
            {
                if (File.Exists(FreedFile))
                    foreach (var line in File.ReadAllLines(FreedFile, Encoding.UTF8))
                    {
                        var p = line.Split('\t');
                        // Lines that do not parse, or that belong to other drives, are skipped
                        // rather than failing the read.
                        if (p.Length >= 3 && Int64.TryParse(p[0], out long t) && Int64.TryParse(p[2], out long b)
                            && string.Equals(p[1], drive, StringComparison.OrdinalIgnoreCase))
                            list.Add(new KeyValuePair<DateTime, long>(new DateTime(t), b));
                    }
            }
            catch { }
            return list;
        }

        // The graph's picture of free space, per calendar day. One free-space reading per day is kept
        // per drive: re-scanning replaces today's, every other readable line passes through, and the
        // whole file is capped at 400 lines so it stays bounded.
        public static List<KeyValuePair<DateTime, long>> LogFree(string drive, long free)
        {
            var list = new List<KeyValuePair<DateTime, long>>();
            var keep = new List<string>();
            try
            {
                if (File.Exists(FreeLogFile))
                    foreach (var line in File.ReadAllLines(FreeLogFile))
                    {
                        var p = line.Split('\t');
                        // Dates are read with the invariant culture, to match the yyyy-MM-dd form
                        // written below.
                        if (p.Length < 3 || !DateTime.TryParse(p[0], System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.None, out DateTime t) || !Int64.TryParse(p[2], out long b)) continue;
                        if (string.Equals(p[1], drive, StringComparison.OrdinalIgnoreCase))
                        {
                            // Today's earlier reading is left out of both the list and the file,
                            // so a re-scan replaces it instead of adding a second one.
                            if (t.Date == DateTime.Today) continue;          // today is re-written below
                            list.Add(new KeyValuePair<DateTime, long>(t, b));
                        }
                        // Readable lines for other drives are written back unchanged.
                        keep.Add(line);
                    }

                list.Add(new KeyValuePair<DateTime, long>(DateTime.Today, free));
                keep.Add(DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                         + "\t" + drive + "\t" + free);
                // Trims from the front of the file, so the earliest-written lines go first.
                if (keep.Count > 400) keep.RemoveRange(0, keep.Count - 400);
                Directory.CreateDirectory(App.DataDir); File.WriteAllLines(FreeLogFile, keep);
            }
            catch { }

            // Sorted by date before trimming, so the thirty kept are the latest by day, whatever
            // the order in the file.
            list.Sort((a, b) => a.Key.CompareTo(b.Key));
            if (list.Count > 30) list.RemoveRange(0, list.Count - 30);       // the last thirty readings
            return list;
        }

        public static string Get(string key, string def)
        {
            try
            {
                if (File.Exists(SettingsFile))
                    foreach (var line in File.ReadAllLines(SettingsFile))
                        if (line.StartsWith(key + "=")) return line.Substring(key.Length + 1);
            }
            catch { }
            return def;
        }

        // A setting read as a number; a missing or unreadable one is 0.
        public static long GetI(string key)
        {
            long v;
            return long.TryParse(Get(key, "0"), out v) ? v : 0;
        }

        // A file the user chose to leave alone is kept as "skip:<key>=1".
        public static bool WasSkipped(string key)
        {
            return Get("skip:" + key, "0") == "1";
        }

        public static void Set(string key, string value)
        {
            try
            {
                var lines = File.Exists(SettingsFile)
                    ? new List<string>(File.ReadAllLines(SettingsFile))
                    : new List<string>();
                // Every earlier entry for the key is removed, and the new one goes to the end of
                // the file.
                lines.RemoveAll(l => l.StartsWith(key + "="));
                lines.Add(key + "=" + value);
                Directory.CreateDirectory(App.DataDir);
                File.WriteAllLines(SettingsFile, lines);
            }
            catch { }
        }
    }
}
