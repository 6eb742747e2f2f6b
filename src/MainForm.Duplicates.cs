using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using System.Media;
using System.ComponentModel;

namespace DiskSpace {
  // ----------------------------------------------------------- main window
  partial class MainForm : Form {
    // One month back: the folders that grew most then, and the largest files of that month that
    // are still there.  A file's name and date are read only when somebody asks for it.
    void MonthDetail(int ago) {
      // s is a local copy, so a new scan replacing the field does not change it halfway through.
      // Only months 0 to 11 exist; anything else does nothing.
      var s = scan; if (s == null || ago < 0 || ago >= 12) return;
      var now = DateTime.Now;
      // Copied to a list now, because the pool thread below reads it after this method has
      // returned.
      var picks = s.MonthTop[ago].ToList();
      long total = s.Month[ago];

      var own = new List<KeyValuePair<Node, long>>();
      // An explicit stack rather than recursion, so a very deep folder tree cannot exhaust the
      // call stack. Visiting order does not matter because the list is sorted afterwards.
      var stk = new Stack<Node>(); stk.Push(s.Top);
      while (stk.Count > 0) {
        var n = stk.Pop();
        if (n.OwnMonth != null && n.OwnMonth[ago] > 0) own.Add(new KeyValuePair<Node, long>(n, n.OwnMonth[ago]));
        foreach (var k in n.Kids) stk.Push(k);
      }
      // Only the 14 folders whose own growth that month was largest are sent.
      var topF = own.OrderByDescending(x => x.Value).Take(14)
        .Select(x => new Dictionary<string, object> {
          { "name", x.Key.Parent == null ? x.Key.Name : x.Key.Name }, { "path", x.Key.FullPath() }, { "size", x.Value } }).ToList();

      // the files themselves, worth reading only now
      System.Threading.ThreadPool.QueueUserWorkItem(delegate {
        var files = new List<object>();
        foreach (var b in picks.OrderByDescending(x => x.Size)) {
          // Files deleted since the scan are skipped, and the size shown is read again now, not
          // taken from the scan.
          FileInfo f; try { f = new FileInfo(b.Path); if (!f.Exists) continue; } catch { continue; }
          files.Add(new Dictionary<string, object> {
            { "name", Path.GetFileName(b.Path) }, { "path", b.Path },
            { "folder", Path.GetFileName(Path.GetDirectoryName(b.Path)) }, { "dir", Path.GetDirectoryName(b.Path) },
            { "size", f.Length }, { "days", (int)(now - b.Changed).TotalDays },
            { "when", b.Changed.ToString("d MMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture) },
            { "cat", b.Cat }, { "protected", Safety.Protected(b.Path) }, { "why", Safety.Protected(b.Path) ? Safety.Why(b.Path) : "" } });
          // The cap of 30 counts only files that still exist, so missing ones do not use up
          // places.
          if (files.Count >= 30) break;
        }
        UI(() => Send(new { type = "monthDetail", ago = ago, total = total, files = files, folders = topF,
                            label = now.AddMonths(-ago).ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture) }));
      });
    }

    // Move one file to a folder the user picks; the original goes to the Recycle Bin.
    void MoveTo(string path) {
      using (var dlg = new FolderBrowserDialog {
        Description = "Move \"" + Path.GetFileName(path) + "\" to which folder? (another drive frees space on this one)",
        ShowNewFolderButton = true }) {
        // A cancel still sends a "done" reply, so the page always hears back after a move request.
        if (dlg.ShowDialog(this) != DialogResult.OK) { Send(new { type = "done", what = "move", ok = false, error = "Cancelled.", path = path }); return; }
        // The size must be read before the move, because the original is gone afterwards. It stays
        // 0 if it cannot be read.
        long size = 0; try { size = new FileInfo(path).Length; } catch {}
        Send(new { type = "busy", text = "Moving " + Path.GetFileName(path) + "..." });
        // Read while the dialog is still alive; the pool thread runs after the using block has
        // disposed it.
        var dest = dlg.SelectedPath;
        ThreadPool.QueueUserWorkItem(delegate {
          string err = Win.Move(path, dest);
          UI(delegate {
            if (err == null) {
              Forget(path, size, null);
              DeletedLog.Add(path, size, "Moved - a copy is in " + dest + ", this original went to the Recycle Bin");
              // Space counts as freed only if the destination is on another drive. For example,
              // "C:\Backup" has the root "C:\", which equals "C:" + "\", so nothing is added.
              if (!string.Equals(System.IO.Path.GetPathRoot(dest), drive.Letter + "\\", StringComparison.OrdinalIgnoreCase))
                Store.AddFreed(drive.Letter, size, Path.GetFileName(path));
            }
            Send(new { type = "done", what = "move", ok = err == null, error = err, path = path, size = size, to = dest });
            if (err == null) Send(Summary.Build(scan, drive, true, health));
          });
        });
      }
    }

    // Duplicate finder: files with exactly the same contents, looked for on a pool thread that
    // reports as it goes.  Groups are ranked by the space their extra copies take.
    void Twins() {
      var s = scan; if (s == null) return;
      // Cleared before starting, so a stop left over from an earlier run does not end this one at
      // once.
      twinsStop = false;
      ThreadPool.QueueUserWorkItem(delegate {
        var last = DateTime.MinValue;
        var groups = DiskSpace.Twins.Find(s, delegate (string f) {
          // At most one progress message per 300 ms. Because last starts at MinValue, the first
          // file is reported immediately.
          if ((DateTime.Now - last).TotalMilliseconds > 300) { last = DateTime.Now; UI(() => Send(new { type = "twinsProgress", file = f })); }
        }, () => twinsStop);
        // The group size is read again from the first copy now; it is 0 if that copy has gone.
        var safe = groups.Select(g => new Dictionary<string, object> { { "size", SafeLen(g[0]) }, { "files", g.Select(p => new Dictionary<string, object>
              { { "path", p }, { "name", Path.GetFileName(p) }, { "folder", Path.GetDirectoryName(p) }, { "protected", Safety.Protected(p) } }).ToList() } })
          .OrderByDescending(g => (long)g["size"] * (((List<Dictionary<string, object>>)g["files"]).Count - 1)).ToList();
        // Waste is size times extra copies. For example, three copies of 10 MB waste 20 MB.
        long wasted = safe.Sum(g => (long)g["size"] * (((List<Dictionary<string, object>>)g["files"]).Count - 1));
        UI(() => Send(new { type = "twins", groups = safe, wasted = wasted, stopped = twinsStop }));
      });
    }

    static double MemGb() {
      // 1073741824 is 2^30, so the value is in GiB with one decimal (17179869184 bytes gives
      // 16.0). The result is 0 if the query fails.
      try { return Math.Round(new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / 1073741824.0, 1); }
      catch { return 0; }
    }
    /// <summary>
    /// A file that is missing or unreadable counts as 0 bytes.
    /// </summary>
    static long SafeLen(string p) { try { return new FileInfo(p).Length; } catch { return 0; } }

    // Duplicate finder, page three: exact copies among the chosen kinds of file in the chosen
    // places, looked for on a background thread.
    void DupeScan(string types, string places) {
      // dupeBusy is shared by every scan and removal on these pages, so only one runs at a time.
      if (dupeBusy) return;
      dupeBusy = true; dupeStop = false;
      // Entries are trimmed and blanks dropped, so "jpg, png," gives {jpg, png}.
      var kinds = new HashSet<string>(types.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
      // Places that Dupes.PlaceProblem objects to are dropped without a message. Repeats are
      // removed regardless of case.
      var pl = places.Split('|').Where(p => p.Length > 0 && Dupes.PlaceProblem(p) == null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      // The search (DupeSearch, MainForm.Searches.cs) records each file's length and write time in
      // dupSeen, so AsSeen can later refuse anything that has changed since; its finally clears
      // dupeBusy even if it throws, so the pages never stay locked.
      new System.Threading.Thread(new DupeSearch { kinds = kinds, pl = pl, form = this }.Run)
        { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
    }

    /// <summary>
    /// True only if the path was recorded and the file still exists with the same length (s[0]) and
    /// write-time ticks (s[1]).
    /// </summary>
    static bool AsSeen(Dictionary<string, long[]> seen, string p) {
      long[] s;
      lock (seen) { if (!seen.TryGetValue(p, out s)) return false; }
      try { var fi = new FileInfo(p); return fi.Exists && fi.Length == s[0] && fi.LastWriteTime.Ticks == s[1]; } catch { return false; }
    }

    void DupeRecycle(IList items) {
      if (items == null || dupeBusy) return;
      dupeBusy = true;
      var jobs = new List<KeyValuePair<string, List<string>>>();
      foreach (object o in items) {
        var b = o as Dictionary<string, object>; if (b == null) continue;
        IList del = b.ContainsKey("del") ? b["del"] as IList : null; if (del == null) del = new object[0];
        // Each item has a "keep" path and a "del" list. A missing "del" counts as empty. The jobs
        // are built before the thread starts.
        jobs.Add(new KeyValuePair<string, List<string>>(S(b, "keep"), del.Cast<object>().Select(x => x.ToString()).ToList()));
      }
      new System.Threading.Thread(delegate() {
        var gone = new List<string>(); var goneSz = new List<long>(); var fails = new List<object>(); long freed = 0;
        int total = jobs.Sum(j => j.Value.Count), done = 0;
        foreach (var j in jobs) foreach (string f in j.Value) {
          // doneSoFar is a copy, because the queued lambda would otherwise read done after it has moved
          // on.
          done++; int doneSoFar = done;
          UI(() => Send(new { type = "dupeRecProg", done = doneSoFar, total = total }));
          // The size is read before removal, since the file will not be there afterwards.
          string reason = null; long size = SafeLen(f);
          // If the kept path appears anywhere in the delete list, every file of that group is
          // refused, not only that one.
          if (j.Value.Any(x => string.Equals(x, j.Key, StringComparison.OrdinalIgnoreCase))) reason = "It is the copy being kept.";
          // both files must still be as they were at the scan
          else if (!AsSeen(dupSeen, f) || !AsSeen(dupSeen, j.Key)) reason = "It changed since the scan (or the kept copy did) - left alone.";
          else if (!Dupes.StillSame(j.Key, f)) reason = "Not the same as the kept copy any more (or the kept copy is gone) - left alone.";
          else if (Apps.FakeRoot != null && !f.StartsWith(Apps.FakeRoot, StringComparison.OrdinalIgnoreCase)) reason = "Not a file of the test PC.";
          else if (Apps.FakeRoot != null) { try { string binned = Path.Combine(Apps.FakeRoot, "_binned"); Directory.CreateDirectory(binned);
            // The six-character GUID prefix keeps files with the same name from clashing in
            // _binned.
            File.Move(f, Path.Combine(binned, Guid.NewGuid().ToString("N").Substring(0, 6) + "-" + Path.GetFileName(f))); } catch (Exception ex) { reason = ex.Message; } }
          else reason = Win.Recycle(f);
          // Win.Recycle and the test branch leave reason null only on success.
          if (reason == null) { gone.Add(f); goneSz.Add(size); freed += size;
            DeletedLog.Add(f, size, "Duplicate finder");
            // The drive key is the first two characters of the root, uppercased; "c:\" gives "C:".
            try { Store.AddFreed(Path.GetPathRoot(f).Substring(0, 2).ToUpperInvariant(), size, Path.GetFileName(f)); } catch { } }
          else fails.Add(new { path = f, error = reason });
        }
        long fr = freed;
        UI(delegate {
          // Only removed files on the drive being shown are taken out of its tree. A failure there
          // is ignored.
          for (int i = 0; i < gone.Count; i++) if (drive != null && Path.GetPathRoot(gone[i]).StartsWith(drive.Letter, StringComparison.OrdinalIgnoreCase)) try { Forget(gone[i], goneSz[i], null); } catch { }
          // Cleared on the UI thread after the tree is updated, so a new scan cannot start before
          // that.
          dupeBusy = false;
          Send(new { type = "dupeRecycled", removed = gone, freed = fr, fails = fails });
          if (gone.Count > 0 && scan != null) Send(Summary.Build(scan, drive, true, health));
        });
      }) { IsBackground = true }.Start();
    }

    // Duplicate finder, page four: photos that look alike though their bytes differ, looked for
    // on a background STA thread.
    void SimScan(string places, bool close) {
      if (dupeBusy) return;
      dupeBusy = true; dupeStop = false;
      var pl = places.Split('|').Where(p => p.Length > 0 && Dupes.PlaceProblem(p) == null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      // SimilarSearch (MainForm.Searches.cs) fills simSeen for SimRecycle and clears dupeBusy when it ends.
      var t = new System.Threading.Thread(new SimilarSearch { pl = pl, close = close, form = this }.Run)
        { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal };
      // The apartment state must be set before Start; afterwards it can no longer be changed.
      t.SetApartmentState(System.Threading.ApartmentState.STA);
      t.Start();
    }

    void SimRecycle(IList items) {
      if (items == null || dupeBusy) return;
      dupeBusy = true;
      var jobs = new List<KeyValuePair<string, List<string>>>();
      foreach (object o in items) {
        var b = o as Dictionary<string, object>; if (b == null) continue;
        IList del = b.ContainsKey("del") ? b["del"] as IList : null; if (del == null) del = new object[0];
        jobs.Add(new KeyValuePair<string, List<string>>(S(b, "keep"), del.Cast<object>().Select(x => x.ToString()).ToList()));
      }
      new System.Threading.Thread(delegate() {
        var gone = new List<string>(); var goneSz = new List<long>(); var fails = new List<object>(); long freed = 0;
        int total = jobs.Sum(j => j.Value.Count), done = 0;
        foreach (var j in jobs) foreach (string f in j.Value) {
          done++; int doneSoFar = done;
          UI(() => Send(new { type = "dupeSimRecProg", done = doneSoFar, total = total }));
          string reason = null; long size = SafeLen(f);
          // Read under the lock, because the scan thread fills simSeen.
          long[] s; bool seen; lock (simSeen) seen = simSeen.TryGetValue(f, out s);
          // Here only the kept photo itself is refused, not its whole group.
          if (f.Equals(j.Key, StringComparison.OrdinalIgnoreCase)) reason = "It is the photo being kept.";
          else if (!File.Exists(j.Key)) reason = "The photo being kept is not there any more - left alone.";
          else if (!seen || !File.Exists(f) || size != s[0] || File.GetLastWriteTime(f).Ticks != s[1]) reason = "It changed since the scan - left alone.";
          else if (Apps.FakeRoot != null && !f.StartsWith(Apps.FakeRoot, StringComparison.OrdinalIgnoreCase)) reason = "Not a file of the test PC.";
          else if (Apps.FakeRoot != null) { try { string binned = Path.Combine(Apps.FakeRoot, "_binned"); Directory.CreateDirectory(binned);
            File.Move(f, Path.Combine(binned, Guid.NewGuid().ToString("N").Substring(0, 6) + "-" + Path.GetFileName(f))); } catch (Exception ex) { reason = ex.Message; } }
          else reason = Win.Recycle(f);
          if (reason == null) { gone.Add(f); goneSz.Add(size); freed += size;
            DeletedLog.Add(f, size, "Similar photos");
            try { Store.AddFreed(Path.GetPathRoot(f).Substring(0, 2).ToUpperInvariant(), size, Path.GetFileName(f)); } catch { } }
          else fails.Add(new { path = f, error = reason });
        }
        long fr = freed;
        UI(delegate {
          for (int i = 0; i < gone.Count; i++) if (drive != null && Path.GetPathRoot(gone[i]).StartsWith(drive.Letter, StringComparison.OrdinalIgnoreCase)) try { Forget(gone[i], goneSz[i], null); } catch { }
          dupeBusy = false;
          Send(new { type = "dupeSimRecycled", removed = gone, freed = fr, fails = fails });
          if (gone.Count > 0 && scan != null) Send(Summary.Build(scan, drive, true, health));
        });
      }) { IsBackground = true }.Start();
    }

    // Page five: folders with nothing in them.
    void EmptyScan(string places) {
      if (dupeBusy) return;
      dupeBusy = true; dupeStop = false;
      var pl = places.Split('|').Where(p => p.Length > 0 && Dupes.PlaceProblem(p) == null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      new System.Threading.Thread(delegate() {
        try {
          // Find reports at most every 250 ms, with the number of folders looked at so far.
          var found = EmptyDirs.Find(pl, (n, d) => UI(() => Send(new { type = "dupeEmptyProgress", looked = n, text = d })), () => dupeStop);
          // found stops at 5000 folders; EmptyDirs.Found counts them all.
          int all = EmptyDirs.Found;
          var items = found.Select(h => new { path = h.Path, name = Path.GetFileName(h.Path), made = h.Made.ToString("d MMM yyyy"), note = h.Note, inside = h.Inside }).ToList();
          UI(() => Send(new { type = "dupeEmpty", found = all, items = items, done = !dupeStop }));
        } catch (Exception ex) { App.Log("empty folders: " + ex); UI(() => Send(new { type = "dupeBad", message = ex.Message })); }
        finally { dupeBusy = false; }
      }) { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
    }

    // Removes empty folders, each looked at again first: EmptyDirs.StillEmpty must still say so,
    // and the main folders and drive roots always stay.
    void EmptyRecycle(IList paths) {
      if (paths == null || dupeBusy) return;
      dupeBusy = true;
      // longest first, so nested folders go before the folders that hold them
      var ps = paths.Cast<object>().Select(x => x.ToString()).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(x => x.Length).ToList();
      new System.Threading.Thread(delegate() {
        var gone = new List<string>(); var fails = new List<object>();
        foreach (string p in ps) {
          // Reports a missing folder as removed if it lies under a folder already removed.
          if (!Directory.Exists(p) && gone.Any(g => p.StartsWith(g + "\\", StringComparison.OrdinalIgnoreCase))) { gone.Add(p); continue; }
          string reason = null;
          // Emptiness is checked again just before removal, because something may have been put in
          // since the scan.
          if (!EmptyDirs.StillEmpty(p)) reason = "Something is in it now - left alone.";
          else if (Dupes.Places(p.Substring(0, 2)).Any(x => string.Equals(x[1].TrimEnd('\\'), p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) || p.TrimEnd('\\').Length <= 3) reason = "One of your main folders - it stays.";
          else if (Apps.FakeRoot != null && !p.StartsWith(Apps.FakeRoot, StringComparison.OrdinalIgnoreCase)) reason = "Not a folder of the test PC.";
          else if (Apps.FakeRoot != null) { try { string binned = Path.Combine(Apps.FakeRoot, "_binned"); Directory.CreateDirectory(binned);
            Directory.Move(p, Path.Combine(binned, Guid.NewGuid().ToString("N").Substring(0, 6) + "-" + Path.GetFileName(p))); } catch (Exception ex) { reason = ex.Message; } }
          else reason = Win.Recycle(p);
          // Empty folders are logged as freeing 0 bytes.
          if (reason == null) { gone.Add(p); DeletedLog.Add(p, 0, "Empty folders"); }
          else fails.Add(new { path = p, error = reason });
        }
        UI(delegate { dupeBusy = false; Send(new { type = "dupeEmpRecycled", removed = gone, fails = fails }); });
      }) { IsBackground = true }.Start();
    }

    // One step of an app's removal, for the page to tick off.  UI() so it can be called from a
    // worker thread.
    void AppStep(string step, string state, string text) {
      UI(() => Send(new { type = "appStep", step = step, state = state, text = text }));
    }

    static object AppJson(AppInfo a) {
      // A null Date is sent as an empty string; the other fields are passed on as they are.
      return new { id = a.Id, name = a.Name, version = a.Version, publisher = a.Publisher, date = a.Date ?? "",
                   location = a.Location, uninstall = a.Uninstall, url = a.Url, icon = a.Icon, bits = a.Bits,
                   size = a.Size, msi = a.Msi, comment = a.Comment };
    }
  }
}
