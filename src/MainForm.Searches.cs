/*
 * Runs three jobs for the main form: applying a finished bin check to the scanned tree and
 * summary, finding files with identical content, and finding groups of similar photos. A bin check
 * result is dropped if the scan or drive changed meanwhile; otherwise removed and resized files
 * are folded into folder totals, and a summary is rebuilt at most once every 1500 ms, with a
 * one-shot timer for the rest. Both searches post throttled progress messages and a final result
 * through form.UI, record reported paths in a form-level map under a Monitor lock, and clear
 * dupeBusy when they end. The duplicate search narrows by size, then by print, then by a full hash
 * for files over 128 KiB.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DiskSpace
{
    internal partial class MainForm : Form
    {
        private sealed partial class BinCheckScope
        {
            internal sealed partial class Result
            {
                public void Apply()
                {
                    bool changed;
                    long delta;
                    Node folder;
                    int cat;
                    Node node;

                    double since;
                    // binBusy is cleared before the checks below, so a later check can start even
                    // when this result is dropped.
                    scope.form.binBusy = false;
                    // A negative bin, an older scan, or a different drive letter means the result
                    // no longer matches what the form shows, so nothing is applied.
                    if (bin < 0 || scope.form.scan != scope.scan || scope.form.drive == null || scope.form.drive.Letter != scope.letter)
                    {
                        return;
                    }
                    // Summaries are only rebuilt when something moved: the first reading (binLast
                    // below zero), a different bin size, free space shifting by more than 64 MiB
                    // (67108864 bytes), or a tree change left pending by an earlier deferred call.
                    changed = scope.form.binLast < 0 || bin != scope.form.binLast || Math.Abs(free - scope.form.freeLast) > 67108864 || scope.form.treeChanged;
                    // treeChanged is now part of changed, so it is reset here; it is set again
                    // below if the rebuild has to be put off.
                    scope.form.treeChanged = false;
                    // bin and free become the baseline for the next result's comparison.
                    scope.form.binLast = bin;
                    scope.form.freeLast = free;
                    // gone entries are grouped by path, ignoring case, so a file listed twice is
                    // forgotten once, with the size and change time of its first entry.
                    foreach (BigFile file in gone.GroupBy(g => g.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
                    {
                        scope.form.Forget(file.Path, file.Size, file.Changed);
                        changed = true;
                    }
                    foreach (KeyValuePair<BigFile, long> entry in resized)
                    {
                        // Example: a file recorded at 1,000 bytes that is now 1,500 gives delta
                        // +500, added to its folder, every ancestor up to the root, and the scan
                        // total, each in both the overall size and the file's category.
                        delta = entry.Value - entry.Key.Size;
                        // If Find returns null the loop below does nothing, but the scan-wide
                        // totals still take the delta.
                        folder = Scanner.Find(scope.scan, Path.GetDirectoryName(entry.Key.Path));
                        cat = Cats.Of(Path.GetFileName(entry.Key.Path), false);
                        for (node = folder; node != null; node = node.Parent)
                        {
                            node.Size += delta;
                            node.Cat[cat] += delta;
                        }
                        scope.scan.Bytes += delta;
                        scope.scan.Cat[cat] += delta;
                        // The stored size is updated after the totals, so the next result computes
                        // its delta against the new size.
                        entry.Key.Size = entry.Value;
                        changed = true;
                    }
                    if (changed)
                    {
                        // A summary is only built while no worker thread is alive.
                        if (scope.form.worker == null || (scope.form.worker != null && !scope.form.worker.IsAlive))
                        {
                            // At most one summary per 1500 ms. Example: the last summary was 400
                            // ms ago, so the timer fires in 1100 + 20 = 1120 ms, and the pending
                            // treeChanged makes that later check rebuild even if nothing else
                            // moved.
                            since = (DateTime.Now - scope.form.lastSum).TotalMilliseconds;
                            if (since < 1500)
                            {
                                scope.form.treeChanged = true;
                                if (scope.form.sumLater == null)
                                {
                                    // The timer is made once with due time and period -1, so it
                                    // does not fire; Change below arms it as a one-shot.
                                    scope.form.sumLater = new System.Threading.Timer(OnSumTimer, null, -1, -1);
                                }
                                scope.form.sumLater.Change((int)(1500 - since) + 20, -1);
                            }
                            else
                            {
                                scope.form.lastSum = DateTime.Now;
                                // A fresh drive snapshot is taken so the summary reflects current
                                // free space.
                                scope.form.drive = new DriveSnap(scope.letter + "\\");
                                scope.form.Send(Summary.Build(scope.scan, scope.form.drive, true, scope.form.health));
                            }
                        }
                    }
                    // binAgain marks a request that came in while a check was running; Soon
                    // schedules it now that this one is done.
                    if (scope.form.binAgain)
                    {
                        scope.form.binAgain = false;
                        scope.form.Soon();
                    }
                }

                /// <summary>
                /// The timer callback runs off the UI thread, so it hands RunBinCheck to form.UI,
                /// which then starts a new check.
                /// </summary>
                private void OnSumTimer(object state)
                {
                    scope.form.UI(RunBinCheck);
                }

                private void RunBinCheck()
                {
                    scope.form.BinCheck();
                }
            }

        }

        private sealed class DupeSearch
        {
            /// <summary>
            /// kinds and pl are passed to Dupes.List to choose what gets listed.
            /// </summary>
            public HashSet<string> kinds;

            public List<string> pl;

            public MainForm form;

            /// <summary>Find groups of files with identical content</summary>
            public void Run()
            {
                int cloud;
                int hard;
                Func<bool> stop;
                List<Dupes.Hit> hits;

                List<IGrouping<long, Dupes.Hit>> sizeGroups;
                long done;
                List<List<Dupes.Hit>> candidates;
                Dictionary<string, List<Dupes.Hit>> byPrint;

                HashSet<string> ids;
                string id;
                string print;
                List<Dupes.Hit> bucket;

                List<List<Dupes.Hit>> groups;
                Dictionary<string, List<Dupes.Hit>> byHash;

                string hash;
                List<Dupes.Hit> equal;
                FileRead reader;

                bool taken;
                Dictionary<string, long[]> seen = null;
                State state;
                Failure failure;
                try
                {
                    // State holds the counters that the worker updates and that progress reports
                    // and the final result read.
                    state = new State();

                    state.search = this;

                    state.last = DateTime.MinValue;
                    state.files = 0;
                    state.same = 0;
                    state.match = 0;
                    state.wasted = 0;
                    cloud = 0;
                    hard = 0;
                    // Progress goes through Report, which throttles messages to one per 200 ms
                    // unless forced.
                    state.progress = state.Report;
                    stop = IsStopped;
                    // Stage 1 lists the files; cloud is counted by reference and sent with the
                    // result.
                    hits = Dupes.List(pl, kinds, state.OnListed, stop, ref cloud, Dupes.Min);
                    state.files = hits.Count;
                    state.progress(1, 1, "", true);
                    // A file whose size no other file shares cannot have a duplicate, so only
                    // sizes with two or more files go on. Example: sizes 10, 10 and 20 leave one
                    // group, and same becomes 2.
                    sizeGroups = hits.GroupBy(SizeOf).Where(HasMany).ToList();
                    state.same = sizeGroups.Sum(CountOf);
                    done = 0;
                    candidates = new List<List<Dupes.Hit>>();
                    foreach (IGrouping<long, Dupes.Hit> sized in sizeGroups)
                    {
                        if (stop())
                        {
                            break;
                        }
                        byPrint = new Dictionary<string, List<Dupes.Hit>>();
                        ids = new HashSet<string>();
                        foreach (Dupes.Hit hit in sized)
                        {
                            if (stop())
                            {
                                break;
                            }
                            // The print is taken per file; a null print leaves the file out of
                            // every bucket.
                            print = Dupes.Print(hit.Path, hit.Size, out id);
                            done += 1;
                            // Stage 2 fraction is files printed over files in shared-size groups;
                            // same of zero reports 1.
                            state.progress(2, (state.same > 0 ? (double)done / (double)state.same : 1), hit.Path, false);
                            if (print != null)
                            {
                                // Within one size group, a repeated id is counted in hard and the
                                // hit is not added, so the same id never appears twice in a
                                // bucket.
                                if (id != null && !ids.Add(id))
                                {
                                    hard++;
                                }
                                else
                                {
                                    hit.Id = id;
                                    if (!byPrint.TryGetValue(print, out bucket))
                                    {
                                        byPrint[print] = bucket = new List<Dupes.Hit>();
                                    }
                                    bucket.Add(hit);
                                }
                            }
                        }
                        // Only prints shared by two or more files become candidates.
                        foreach (List<Dupes.Hit> printed in byPrint.Values)
                        {
                            if (printed.Count <= 1)
                            {
                                continue;
                            }
                            candidates.Add(printed);
                        }
                    }
                    state.progress(2, 1, "", true);
                    // Only candidates above 131072 bytes are read in full, so only they count
                    // toward toRead. Example: three files of 200,000 bytes add 600,000.
                    state.toRead = candidates.Where(IsLarge).Sum(BytesToRead);
                    state.readB = 0;
                    groups = new List<List<Dupes.Hit>>();
                    foreach (List<Dupes.Hit> candidate in candidates)
                    {
                        if (stop())
                        {
                            break;
                        }
                        // Candidates of 131072 bytes or less are accepted on their print alone.
                        // Example: four files of 100,000 bytes add 3 to match and 300,000 to
                        // wasted.
                        if (candidate[0].Size <= 131072)
                        {
                            groups.Add(candidate);
                            state.match += candidate.Count - 1;
                            state.wasted += candidate[0].Size * (candidate.Count - 1);
                        }
                        else
                        {
                            byHash = new Dictionary<string, List<Dupes.Hit>>();
                            foreach (Dupes.Hit hit in candidate)
                            {
                                if (stop())
                                {
                                    break;
                                }
                                // FileRead ties the shared State to this hit, so each chunk read
                                // reports bytes and the current path.
                                reader = new FileRead();
                                reader.state = state;

                                reader.hit = hit;
                                // A null hash leaves the file out of every group.
                                hash = Dupes.Full(reader.hit.Path, reader.OnRead, stop);
                                if (hash == null)
                                {
                                    continue;
                                }
                                if (!byHash.TryGetValue(hash, out equal))
                                {
                                    byHash[hash] = equal = new List<Dupes.Hit>();
                                }
                                equal.Add(reader.hit);
                            }
                            foreach (List<Dupes.Hit> hashed in byHash.Values)
                            {
                                if (hashed.Count <= 1)
                                {
                                    continue;
                                }
                                groups.Add(hashed);
                                state.match += hashed.Count - 1;
                                state.wasted += hashed[0].Size * (hashed.Count - 1);
                            }
                            // Stage 3 progress is updated after each large candidate, as well as
                            // during reads.
                            state.progress(3, (state.toRead > 0 ? (double)state.readB / (double)state.toRead : 1), "", false);
                        }
                    }
                    state.progress(3, 1, "", true);
                    taken = false;
                    try
                    {
                        // dupSeen is locked through the taken flag, so Monitor.Exit only runs if
                        // the lock was acquired; each path in a group records its size and change
                        // ticks.
                        Monitor.Enter(seen = form.dupSeen, ref taken);
                        foreach (List<Dupes.Hit> group in groups)
                        {
                            foreach (Dupes.Hit hit in group)
                            {
                                form.dupSeen[hit.Path] = new long[] { hit.Size, hit.Changed.Ticks };
                            }
                        }
                    }
                    finally
                    {
                        if (taken)
                        {
                            Monitor.Exit(seen);
                        }
                    }
                    // Groups are sorted by wasted bytes, largest first, and at most 3000 are sent.
                    state.list = groups.OrderByDescending(WastedBytes).Take(3000).Select(ToGroup).ToList();
                    // stopped reflects dupeStop only; a stop caused by closing is not reported as
                    // stopped.
                    state.stopped = form.dupeStop;
                    // The final counts are copied into the sent fields that SendResult reads on
                    // the UI thread.
                    state.sentFiles = state.files;
                    state.sentMatches = state.match;
                    state.sentWasted = state.wasted;
                    state.sentCloud = cloud;
                    state.sentHard = hard;
                    form.UI(state.SendResult);
                }
                catch (Exception ex)
                {
                    // On any exception the error is logged and an empty group list with the
                    // message is sent, so the page still receives a dupes reply.
                    failure = new Failure();

                    failure.search = this;

                    failure.ex = ex;
                    App.Log("dupes: " + failure.ex);
                    form.UI(failure.SendError);
                }
                finally
                {
                    // dupeBusy is cleared on success, failure and stop alike.
                    form.dupeBusy = false;
                }
            }

            /// <summary>
            /// Polled between files and passed into the Dupes routines, so either a user stop or
            /// form closing ends the search early.
            /// </summary>
            private bool IsStopped()
            {
                return form.dupeStop || form.closing;
            }

            private static long SizeOf(Dupes.Hit h)
            {
                return h.Size;
            }

            private static bool HasMany(IGrouping<long, Dupes.Hit> g)
            {
                return g.Count() > 1;
            }

            private static long CountOf(IGrouping<long, Dupes.Hit> g)
            {
                return g.Count();
            }

            private static bool IsLarge(List<Dupes.Hit> l)
            {
                // Uses the same 131072-byte threshold as the choice between print-only and full
                // hashing in Run.
                return l[0].Size > 131072;
            }

            private static long BytesToRead(List<Dupes.Hit> l)
            {
                return l[0].Size * l.Count;
            }

            private static long WastedBytes(List<Dupes.Hit> g)
            {
                // One copy is treated as kept. Example: three copies of 5,000,000 bytes waste
                // 10,000,000.
                return g[0].Size * (g.Count - 1);
            }

            private static Dictionary<string, object> ToGroup(List<Dupes.Hit> g)
            {
                // Every file in a group has the same size, so the first file gives the group's
                // kind and size; keep is the index chosen by Dupes.KeepIndex.
                return new Dictionary<string, object>() {
                    { "kind", Dupes.KindOf(g[0].Path) },
                    { "size", g[0].Size },
                    { "keep", Dupes.KeepIndex(g) },
                    { "files", g.Select(h => new Dictionary<string, object>() {
                        { "path", h.Path },
                        { "name", Path.GetFileName(h.Path) },
                        { "folder", Path.GetDirectoryName(h.Path) },
                        { "made", h.Made.ToString("d MMM yyyy") }
                    }).ToList() }
                };
            }

            internal sealed class State
            {
                public DupeSearch search;

                public DateTime last;

                public long files;

                public long same;

                public long match;

                public long wasted;

                public Action<int, double, string, bool> progress;

                public long toRead;

                public long readB;

                public List<Dictionary<string, object>> list;

                public bool stopped;

                public long sentFiles;

                public long sentMatches;

                public long sentWasted;

                public int sentCloud;

                public int sentHard;

                /// <summary>
                /// force skips the 200 ms throttle; Run forces it at the end of each stage so the
                /// final fraction of 1 is always sent.
                /// </summary>
                public void Report(int stage, double frac, string now, bool force)
                {
                    if (!force)
                    {
                        if ((DateTime.Now - last).TotalMilliseconds < 200)
                        {
                            return;
                        }
                    }
                    last = DateTime.Now;

                    // The counters are copied to locals so the queued message shows the values at
                    // report time, not when the UI runs it.
                    long filesNow = files;

                    long sameNow = same;

                    long matchNow = match;

                    long wastedNow = wasted;
                    search.form.UI(() =>
                    {
                        search.form.Send(new { type = "dupeProg", stage = stage, frac = frac, files = filesNow, same = sameNow, matches = matchNow, wasted = wastedNow, now = now ?? "" });

                    });
                }

                /// <summary>
                /// Called while listing: files holds the running count, and the fraction stays 0
                /// because the total is not known yet.
                /// </summary>
                public void OnListed(long n, string dir)
                {
                    files = n;
                    progress(1, 0, dir, false);
                }

                public void SendResult()
                {
                    // Runs on the UI thread through form.UI, reading only the sent fields and the
                    // prepared list.
                    search.form.Send(new { type = "dupes", groups = list, files = sentFiles, matches = sentMatches, wasted = sentWasted, cloud = sentCloud, hard = sentHard, stopped = stopped });
                }
            }

            internal sealed class FileRead
            {
                public State state;

                public Dupes.Hit hit;

                public void OnRead(long n)
                {
                    // readB grows with every chunk from every large file, so the stage 3 fraction
                    // is bytes read over toRead.
                    state.readB += n;
                    state.progress(3, (state.toRead > 0 ? (double)state.readB / (double)state.toRead : 1), this.hit.Path, false);
                }
            }

            internal sealed class Failure
            {
                public DupeSearch search;

                public Exception ex;

                public void SendError()
                {
                    // Sends the same message type as a result, with no groups and the exception
                    // message.
                    search.form.Send(new { type = "dupes", groups = new List<object>(), error = ex.Message });
                }
            }

        }

        private sealed class SimilarSearch
        {
            public List<string> pl;

            public MainForm form;

            /// <summary>
            /// close is passed to Similar.Group and echoed back in the result message.
            /// </summary>
            public bool close;

            /// <summary>Find groups of similar photos</summary>
            public void Run()
            {
                // stop starts as null, so the assignment below always creates the check on
                // dupeStop and closing.
                Func<bool> stop = null;
                List<Dupes.Hit> hits;

                List<Similar.Pic> pics;
                List<List<Similar.Pic>> groups;
                long total;
                int maxBits;
                double maxAspect;
                bool veryClose;
                long wasted;
                Dictionary<string, object> row;

                Func<Similar.Pic, Dictionary<string, object>> toItem = null;

                try
                {
                    DateTime last = DateTime.MinValue;
                    int files = 0;
                    int looked = 0;
                    int cloud = 0;
                    // Same 200 ms throttle as the duplicate search; files and looked are copied to
                    // locals before the message is queued.
                    Action<int, double, string, bool> progress = (int stage, double frac, string now, bool force) =>
                    {
                        if (!force)
                        {
                            if ((DateTime.Now - last).TotalMilliseconds < 200)
                            {
                                return;
                            }
                        }
                        last = DateTime.Now;

                        int filesNow = files;

                        int lookedNow = looked;
                        form.UI(() =>
                        {
                            form.Send(new { type = "dupeSimProg", stage = stage, frac = frac, files = filesNow, looked = lookedNow, now = now ?? "" });

                        });
                    };
                    stop = (stop == null ? () => form.dupeStop || form.closing : stop);
                    HashSet<string> kinds = new HashSet<string>();
                    kinds.Add("image");
                    // Only the image kind is listed, and of those only paths that Similar.IsPhoto
                    // accepts are kept.
                    hits = Dupes.List(pl, kinds, (long n, string dir) =>
                    {
                        files = (int)n;
                        progress(1, 0, dir, false);
                    }, stop, ref cloud, Similar.Min).Where(h => Similar.IsPhoto(h.Path)).ToList();
                    files = hits.Count();
                    progress(1, 1, "", true);
                    // Stage 2 looks at each photo; pics can be shorter than hits, and the
                    // difference is sent as unread.
                    pics = Similar.LookAll(hits, (int n) =>
                    {
                        looked = n;
                        progress(2, (files > 0 ? (double)n / (double)files : 1), null, false);
                    }, stop);
                    progress(2, 1, "", true);
                    groups = Similar.Group(pics, close, stop);
                    progress(3, 1, "", true);
                    total = 0;
                    List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                    // Groups are ranked by the bytes of all pictures but the first, and at most
                    // 400 are sent.
                    foreach (List<Similar.Pic> g in groups.OrderByDescending(x => x.Skip(1).Sum(p => p.Size)).Take(400))
                    {
                        if (stop())
                        {
                            break;
                        }
                        // maxBits is the largest count of differing bits between the first
                        // picture's P and any other. A group is very close only when that is at
                        // most 6 and every aspect ratio is within 3% of the first. Example:
                        // aspects 1.50 and 1.53 differ by 0.02, so 6 bits gives vc.
                        maxBits = g.Skip(1).Max(p => Similar.Bits(g[0].P ^ p.P));
                        maxAspect = g.Skip(1).Max(p => Math.Abs(p.Aspect / g[0].Aspect - 1));
                        veryClose = (maxBits > 6 ? false : maxAspect <= 0.03);
                        wasted = g.Skip(1).Sum(p => p.Size);
                        total += wasted;
                        // pc maps bit difference to a percentage, never below 1. Example: maxBits
                        // 10 gives 100 - 15.625 = 84.375, rounded to 84.
                        row = new Dictionary<string, object>() {
                            { "m", (veryClose ? "vc" : "cl") },
                            { "pc", Math.Max(1, (int)Math.Round(100d - maxBits * 100d / 64d)) },
                            { "wasted", wasted }
                        };

                        // toItem is built on the first group and reused; each call records the
                        // picture's size and change ticks in simSeen under its lock before
                        // building the item.
                        toItem = (toItem == null ? p => {
                            bool taken = false;
                            Dictionary<string, long[]> seen = null;
                            try
                            {
                                Monitor.Enter(seen = form.simSeen, ref taken);
                                form.simSeen[p.Path] = new long[] { p.Size, p.Changed.Ticks };
                            }
                            finally
                            {
                                if (taken)
                                {
                                    Monitor.Exit(seen);
                                }
                            }
                            return new Dictionary<string, object>() {
                                { "path", p.Path },
                                { "name", Path.GetFileName(p.Path) },
                                { "folder", Path.GetDirectoryName(p.Path) },
                                { "w", p.W },
                                { "h", p.H },
                                { "size", p.Size },
                                { "made", p.Made.ToString("d MMM yyyy") },
                                { "src", Similar.Source(p.Path) },
                                { "img", Similar.Thumb(p.Path, p.Orient) }
                            };
                        } : toItem);
                        row.Add("files", g.Select(toItem).ToList());
                        list.Add(row);
                    }
                    // The values are copied to locals so the queued message does not read
                    // variables that change later.
                    bool stopped = form.dupeStop;
                    int fileCount = files;
                    int unread = files - pics.Count;
                    long wastedTotal = total;
                    form.UI(() =>
                    {
                        form.Send(new { type = "dupeSimRes", groups = list, files = fileCount, unread = unread, wasted = wastedTotal, close = close, cloud = cloud, stopped = stopped });

                    });
                }
                catch (Exception ex)
                {
                    App.Log("similar: " + ex);
                    form.UI(() =>
                    {
                        form.Send(new { type = "dupeSimRes", groups = new List<object>(), error = ex.Message });

                    });
                }
                finally
                {
                    // dupeBusy is cleared on success, failure and stop alike.
                    form.dupeBusy = false;
                }
            }
        }
    }
}
