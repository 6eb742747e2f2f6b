/*
 * Turns a finished or in-progress ScanData for one drive into a nested map of string keys tagged
 * "scan", ready for serialising. DriveSnap reads drive letter, label, type and sizes.
 * Summary.Build combines those snapshots with scan totals, the node tree, recycle-bin sizes from
 * Win.RecycleBin, freed-space records from Store and protection checks from Safety. Build can run
 * before the scan ends, but Store.LogFree is called only when done is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DiskSpace
{
public class DriveSnap {
    public string Letter, Label, Type; public long Total, Free;
    public DriveSnap(string root) {
        // Letter keeps the first two characters upper-cased, so "c:\\" becomes "C:". If DriveInfo
        // throws, the defaults stay: empty label, "Fixed", and zero Total and Free.
        Letter = root.Substring(0, Math.Min(2, root.Length)).ToUpperInvariant(); Label = ""; Type = "Fixed";
        try { DriveInfo d = new DriveInfo(root.Substring(0, 1)); Label = d.VolumeLabel; Total = d.TotalSize; Free = d.TotalFreeSpace;
            // Removable drives are reported as "USB". Every other type uses its enum name.
            Type = d.DriveType == DriveType.Removable ? "USB" : d.DriveType.ToString(); } catch { }
    }
    public static List<DriveSnap> All() {
        List<DriveSnap> o = new List<DriveSnap>();
        // Only ready fixed or removable drives are listed. A drive that throws while being queried
        // is skipped, not fatal.
        foreach (DriveInfo d in DriveInfo.GetDrives()) { try { if (d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)) o.Add(new DriveSnap(d.Name)); } catch { } }
        return o;
    }
}

internal static class Summary {
    public static Dictionary<string, object> Build(ScanData s, DriveSnap d, bool done, string[] health) {
        Dictionary<string, object> m = new Dictionary<string, object>();
        m["type"] = "scan"; m["done"] = done;
        // Element 0 is bytes and element 1 is items. A negative byte count means the bin could not
        // be measured. This result is reused in the per-drive loop below so this drive's bin is
        // measured once.
        long[] hereBin = Win.RecycleBin(d.Letter + "\\");
        m["drive"] = new Dictionary<string, object> { { "letter", d.Letter }, { "label", d.Label }, { "type", d.Type }, { "total", d.Total }, { "free", d.Free }, { "used", d.Total - d.Free },
            { "health", health == null ? null : new Dictionary<string, object> { { "status", health[0] }, { "media", health[1] }, { "model", health[2] }, { "bus", health.Length > 3 ? health[3] : "" }, { "size", health.Length > 4 ? health[4] : "" } } } };
        m["drives"] = DriveSnap.All().Select(x => new Dictionary<string, object> { { "letter", x.Letter }, { "label", x.Label }, { "type", x.Type }, { "total", x.Total }, { "free", x.Free } }).ToList();
        m["files"] = s.Files; m["folders"] = s.Folders; m["bytes"] = s.Bytes; m["seconds"] = Math.Round(s.Seconds, 1);
        m["cats"] = Enumerable.Range(0, Cats.N).Select(c => new Dictionary<string, object> { { "name", Cats.Names[c] }, { "bytes", s.Cat[c] }, { "count", s.CatCount[c] } }).ToList();
        DateTime now = DateTime.Now;
        // Month[i] is labelled with the month i months back. Reversing puts index 11 first, so the
        // list runs from oldest to the current month.
        m["months"] = Enumerable.Range(0, 12).Reverse().Select(i => new Dictionary<string, object> { { "label", now.AddMonths(-i).ToString("MMM", System.Globalization.CultureInfo.InvariantCulture) }, { "bytes", s.Month[i] } }).ToList();
        if (s.Top != null) {
            m["notable"] = Scanner.Notable(s, 18).Select(n => new Dictionary<string, object> { { "name", n.Name }, { "path", n.FullPath() }, { "size", n.Size }, { "files", n.Files }, { "cat", Scanner.Dominant(n) } }).ToList();
            Node deep = null; Stack<Node> st = new Stack<Node>(); st.Push(s.Top);
            // Depth-first walk over the whole tree. It skips the root and protected folders and
            // keeps the node with the highest Big count. On a tie the node popped first is kept.
            while (st.Count > 0) { Node c = st.Pop(); if (c.Parent != null && c.Big > 0 && !Safety.Protected(c.FullPath() + "\\")) { if (deep == null || c.Big > deep.Big) deep = c; } foreach (Node k in c.Kids) st.Push(k); }
            if (deep != null) m["mostBig"] = new Dictionary<string, object> { { "name", deep.Name }, { "path", deep.FullPath() }, { "count", deep.Big }, { "size", deep.Size } };
            Node dl = Scanner.Find(s, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
            if (dl != null) m["downloads"] = new Dictionary<string, object> { { "path", dl.FullPath() }, { "size", dl.Size } };
            List<Dictionary<string, object>> chain = new List<Dictionary<string, object>>();
            // Follows the largest child downward for at most six levels to build a drill-down
            // path.
            Node parent = s.Top; for (int lvl = 0; lvl < 6 && parent != null; lvl++) {
                List<Node> top2 = parent.Kids.Where(k => k.Size > 0).OrderByDescending(k => k.Size).Take(2).ToList();
                // Level 0 is named by the drive letter. "alt" is the second-largest child, or null
                // when there is only one.
                chain.Add(new Dictionary<string, object> { { "name", lvl == 0 ? d.Letter : parent.Name }, { "path", parent.FullPath() }, { "size", parent.Size }, { "alt", top2.Count > 1 ? new Dictionary<string, object> { { "name", top2[1].Name }, { "path", top2[1].FullPath() }, { "size", top2[1].Size } } : null } });
                // Descends only while the largest child is at least 1/60 of the root size. For a
                // 60 GB root, a child needs at least 1 GB; otherwise the chain stops.
                parent = top2.Count > 0 && top2[0].Size * 60 >= s.Top.Size ? top2[0] : null;
            }
            m["chain"] = chain;
        }
        // "days" is the whole number of days since the file last changed.
        m["biggest"] = s.Biggest.Take(120).Select(f => new Dictionary<string, object> { { "name", Path.GetFileName(f.Path) }, { "path", f.Path }, { "folder", Path.GetFileName(Path.GetDirectoryName(f.Path)) }, { "size", f.Size }, { "days", (int)(now - f.Changed).TotalDays }, { "cat", f.Cat }, { "protected", Safety.Protected(f.Path) }, { "why", Safety.Protected(f.Path) ? Safety.Why(f.Path) : "" } }).ToList();
        m["installers"] = s.Installers.OrderByDescending(f => f.Size).Take(150).Select(f => new Dictionary<string, object> { { "name", Path.GetFileName(f.Path) }, { "path", f.Path }, { "folder", Path.GetFileName(Path.GetDirectoryName(f.Path)) }, { "size", f.Size }, { "days", (int)(now - f.Changed).TotalDays }, { "cat", f.Cat }, { "protected", false }, { "why", "" } }).ToList();
        m["bigCount"] = s.BigCount; m["oldBig"] = s.OldBig; m["oldInstallers"] = s.OldInstallers;
        // recycle: this drive's own bin + every other local drive's bin that can be measured
        List<Dictionary<string, object>> bins = new List<Dictionary<string, object>>();
        // complete turns false as soon as any bin cannot be measured.
        long totB = 0, totN = 0; bool complete = hereBin[0] >= 0;
        foreach (DriveSnap dd in DriveSnap.All()) {
            // this drive's own bin was already measured above
            long[] c = string.Equals(dd.Letter, d.Letter, StringComparison.OrdinalIgnoreCase) ? hereBin : Win.RecycleBin(dd.Letter + "\\");
            if (c[0] < 0) complete = false; else { totB += c[0]; totN += c[1]; bins.Add(new Dictionary<string, object> { { "letter", dd.Letter }, { "bytes", c[0] }, { "items", c[1] } }); }
        }
        // Covers a current drive that DriveSnap.All omitted, for example a drive that is not
        // ready, as long as its bin was measured.
        if (!bins.Any(x => string.Equals((string)x["letter"], d.Letter, StringComparison.OrdinalIgnoreCase)) && hereBin[0] >= 0) {
            totB += hereBin[0]; totN += hereBin[1];
            bins.Add(new Dictionary<string, object> { { "letter", d.Letter }, { "bytes", hereBin[0] }, { "items", hereBin[1] } });
        }
        // An unmeasurable bin on this drive is reported as zero.
        m["recycle"] = new Dictionary<string, object> { { "bytes", totB }, { "items", totN }, { "here", Math.Max(0, hereBin[0]) }, { "hereItems", Math.Max(0, hereBin[1]) }, { "drives", bins }, { "ok", complete } };
        // freed records
        var fr = Store.Freed(d.Letter); long[] days = new long[14]; long today = 0, week = 0, month = 0, total = 0;
        // Index 13 of days is today and index 0 is thirteen days ago. week sums every record with
        // ago below 7. month uses the calendar month.
        foreach (var kv in fr) { int ago = (int)(DateTime.Today - kv.Key.Date).TotalDays; if (ago >= 0 && ago < 14) days[13 - ago] += kv.Value; if (ago == 0) today += kv.Value; if (ago < 7) week += kv.Value;
            if (kv.Key.Year == now.Year && kv.Key.Month == now.Month) month += kv.Value; total += kv.Value; }
        m["freed"] = new Dictionary<string, object> { { "days", days }, { "today", today }, { "week", week }, { "month", month }, { "total", total } };
        // The free-space history is recorded and returned only for completed scans.
        if (done) m["freeLog"] = Store.LogFree(d.Letter, d.Free).Select(p => new Dictionary<string, object> { { "d", p.Key.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture) }, { "free", p.Value } }).ToList();
        // Extensions are ranked by total bytes (Value[0]). Value[1] is the file count.
        m["topExt"] = s.Ext.OrderByDescending(e => e.Value[0]).Take(14).Select(e => new Dictionary<string, object> { { "ext", e.Key }, { "bytes", e.Value[0] }, { "count", e.Value[1] } }).ToList();
        // When still holds DateTime.MinValue, the time is sent as an empty string.
        m["when"] = s.When == DateTime.MinValue ? "" : s.When.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        return m;
    }
}
}
