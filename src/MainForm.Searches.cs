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
        private sealed partial class gw
        {
            internal sealed partial class gx
            {
                public void Apply()
                {
                    bool changed;
                    long delta;
                    Node folder;
                    int cat;
                    Node node;

                    double since;
                    arv.ars.binBusy = false;
                    // Results for a scan, drive or letter that has since been replaced are
                    // dropped. binBusy is already cleared above, so a stale result still frees the
                    // next check.
                    if (b < 0 || arv.ars.scan != arv.s || arv.ars.drive == null || arv.ars.drive.Letter != arv.letter)
                    {
                        return;
                    }
                    // Summaries are only rebuilt when something moved: the first reading (binLast
                    // below zero), a different b, free space shifting by more than 64 MiB
                    // (67108864 bytes), or a tree change left pending by an earlier deferred call.
                    changed = arv.ars.binLast < 0 || b != arv.ars.binLast || Math.Abs(f - arv.ars.freeLast) > 67108864 || arv.ars.treeChanged;
                    arv.ars.treeChanged = false;
                    arv.ars.binLast = b;
                    arv.ars.freeLast = f;
                    // The same path may be reported more than once, compared without regard to
                    // case. Only the first entry is forgotten, so its size is taken off the totals
                    // once.
                    foreach (BigFile file in gone.GroupBy(g => g.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
                    {
                        arv.ars.Forget(file.Path, file.Size, file.Changed);
                        changed = true;
                    }
                    foreach (KeyValuePair<BigFile, long> entry in resized)
                    {
                        // The delta must be taken before the recorded size is overwritten below.
                        // For example, recorded 1000 and now 1500 adds +500 to every ancestor, the
                        // scan total and the category.
                        delta = entry.Value - entry.Key.Size;
                        folder = Scanner.Find(arv.s, Path.GetDirectoryName(entry.Key.Path));
                        cat = Cats.Of(Path.GetFileName(entry.Key.Path), false);
                        for (node = folder; node != null; node = node.Parent)
                        {
                            node.Size += delta;
                            node.Cat[cat] += delta;
                        }
                        arv.s.Bytes += delta;
                        arv.s.Cat[cat] += delta;
                        // Storing the new size makes a later Apply measure from here, so the same
                        // growth is never added twice.
                        entry.Key.Size = entry.Value;
                        changed = true;
                    }
                    if (changed)
                    {
                        // No summary is sent while a worker is still alive.
                        if (arv.ars.worker == null || (arv.ars.worker != null && !arv.ars.worker.IsAlive))
                        {
                            since = (DateTime.Now - arv.ars.lastSum).TotalMilliseconds;
                            // At most one summary per 1500 ms. A call inside that window keeps
                            // treeChanged set and arms a one-shot timer for the rest of the window
                            // plus 20 ms. For example, since = 400 fires after 1120 ms.
                            if (since < 1500)
                            {
                                arv.ars.treeChanged = true;
                                if (arv.ars.sumLater == null)
                                {
                                    // Created disarmed (-1, -1) and reused, so repeated deferrals
                                    // just move the single pending firing.
                                    arv.ars.sumLater = new System.Threading.Timer(new System.Threading.TimerCallback(OnSumTimer), null, -1, -1);
                                }
                                arv.ars.sumLater.Change((int)(1500 - since) + 20, -1);
                            }
                            else
                            {
                                arv.ars.lastSum = DateTime.Now;
                                // A fresh drive snapshot is taken so the summary carries current
                                // free space.
                                arv.ars.drive = new DriveSnap(arv.letter + "\\");
                                arv.ars.Send(Summary.Build(arv.s, arv.ars.drive, true, arv.ars.health));
                            }
                        }
                    }
                    // A check requested while this one was busy is rerun now.
                    if (arv.ars.binAgain)
                    {
                        arv.ars.binAgain = false;
                        arv.ars.Soon();
                    }
                }

                private void OnSumTimer(object state)
                {
                    // The timer fires on a pool thread, so the check is marshalled to the UI
                    // thread. It runs a full BinCheck rather than sending a summary, and the
                    // pending treeChanged makes that pass count as changed.
                    arv.ars.UI(new Action(RunBinCheck));
                }

                private void RunBinCheck()
                {
                    arv.ars.BinCheck();
                }
            }

        }

        private sealed class DupeSearch
        {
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
                Action<long> onRead;
                FileRead reader;

                bool taken;
                Dictionary<string, long[]> seen = null;
                State state;
                Failure failure;
                try
                {
                    state = new State();

                    state.search = this;

                    state.last = DateTime.MinValue;
                    state.files = 0;
                    state.same = 0;
                    state.match = 0;
                    state.wasted = 0;
                    cloud = 0;
                    hard = 0;
                    state.P = new Action<int, double, string, bool>(state.Report);
                    stop = new Func<bool>(IsStopped);
                    hits = Dupes.List(pl, kinds, new Action<long, string>(state.OnListed), stop, ref cloud, 102400);
                    state.files = hits.Count;
                    state.P(1, 1, "", true);
                    // Only sizes shared by at least two files can hold identical content. same
                    // counts the files in those groups and is the denominator for stage 2
                    // progress.
                    sizeGroups = hits.GroupBy<Dupes.Hit, long>(new Func<Dupes.Hit, long>(SizeOf)).Where<IGrouping<long, Dupes.Hit>>(new Func<IGrouping<long, Dupes.Hit>, bool>(HasMany)).ToList<IGrouping<long, Dupes.Hit>>();
                    state.same = sizeGroups.Sum(new Func<IGrouping<long, Dupes.Hit>, long>(CountOf));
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
                            print = Dupes.Print(hit.Path, hit.Size, out id);
                            done += 1;
                            state.P(2, (state.same > 0 ? (double)done / (double)state.same : 1), hit.Path, false);
                            // Files whose print comes back null take no further part.
                            if (print != null)
                            {
                                // A second file with an id already seen in this size group is
                                // counted in hard and not compared. Files without an id are always
                                // kept.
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
                        // Only prints shared by two or more files go on to the next stage.
                        foreach (List<Dupes.Hit> printed in byPrint.Values)
                        {
                            if (printed.Count <= 1)
                            {
                                continue;
                            }
                            candidates.Add(printed);
                        }
                    }
                    state.P(2, 1, "", true);
                    // Only candidates above 131072 bytes are read in full, so only they count
                    // toward stage 3 bytes. For example, three files of 200000 bytes add 600000.
                    state.toRead = candidates.Where<List<Dupes.Hit>>(new Func<List<Dupes.Hit>, bool>(IsLarge)).Sum(new Func<List<Dupes.Hit>, long>(BytesToRead));
                    state.readB = 0;
                    groups = new List<List<Dupes.Hit>>();
                    foreach (List<Dupes.Hit> candidate in candidates)
                    {
                        if (stop())
                        {
                            break;
                        }
                        // Groups at or below 131072 bytes are accepted on the print match alone,
                        // with no full read. n copies count n-1 matches and size*(n-1) wasted
                        // bytes. For example, four files of 1 MB waste 3 MB.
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
                                // One reader per file, so its progress callback can report that
                                // file's path.
                                reader = new FileRead();
                                reader.state = state;

                                reader.h = hit;
                                onRead = new Action<long>(reader.OnRead);
                                hash = Dupes.Full(reader.h.Path, onRead, stop);
                                // A null hash leaves the file out of every group.
                                if (hash == null)
                                {
                                    continue;
                                }
                                if (!byHash.TryGetValue(hash, out equal))
                                {
                                    byHash[hash] = equal = new List<Dupes.Hit>();
                                }
                                equal.Add(reader.h);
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
                            state.P(3, (state.toRead > 0 ? (double)state.readB / (double)state.toRead : 1), "", false);
                        }
                    }
                    state.P(3, 1, "", true);
                    taken = false;
                    try
                    {
                        // Locks on the dictionary itself. Exit runs only if Enter actually took
                        // the lock. Every reported file gets its size and modified ticks recorded.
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
                    // Only the 3000 groups with the most wasted bytes are sent, but match and
                    // wasted still cover every group found.
                    state.list = groups.OrderByDescending<List<Dupes.Hit>, long>(new Func<List<Dupes.Hit>, long>(WastedBytes)).Take<List<Dupes.Hit>>(3000).Select<List<Dupes.Hit>, Dictionary<string, object>>(new Func<List<Dupes.Hit>, Dictionary<string, object>>(ToGroup)).ToList<Dictionary<string, object>>();
                    // Results are copied into the state before marshalling, so the UI action sends
                    // these values.
                    state.stopped = form.dupeStop;
                    state.fF = state.files;
                    state.mM = state.match;
                    state.wW = state.wasted;
                    state.cC = cloud;
                    state.hH = hard;
                    form.UI(new Action(state.SendResult));
                }
                catch (Exception ex)
                {
                    failure = new Failure();

                    failure.search = this;

                    failure.ex = ex;
                    App.Log(String.Concat("dupes: ", failure.ex));
                    form.UI(new Action(failure.SendError));
                }
                finally
                {
                    // Runs on success, failure and stop alike, so a new search can start.
                    form.dupeBusy = false;
                }
            }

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
                return g.Count<Dupes.Hit>() > 1;
            }

            private static long CountOf(IGrouping<long, Dupes.Hit> g)
            {
                return g.Count<Dupes.Hit>();
            }

            private static bool IsLarge(List<Dupes.Hit> l)
            {
                return l[0].Size > 131072;
            }

            private static long BytesToRead(List<Dupes.Hit> l)
            {
                return l[0].Size * l.Count;
            }

            private static long WastedBytes(List<Dupes.Hit> g)
            {
                return g[0].Size * (g.Count - 1);
            }

            private static Dictionary<string, object> ToGroup(List<Dupes.Hit> g)
            {
                return new Dictionary<string, object>() {
                    { "kind", Dupes.KindOf(g[0].Path) },
                    { "size", g[0].Size },
                    { "keep", Dupes.KeepIndex(g) },
                    { "files", g.Select<Dupes.Hit, Dictionary<string, object>>((Dupes.Hit h) => new Dictionary<string, object>() {
                        { "path", h.Path },
                        { "name", Path.GetFileName(h.Path) },
                        { "folder", Path.GetDirectoryName(h.Path) },
                        { "made", h.Made.ToString("d MMM yyyy") }
                    }).ToList<Dictionary<string, object>>() }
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

                public Action<int, double, string, bool> P;

                public long toRead;

                public long readB;

                public List<Dictionary<string, object>> list;

                public bool stopped;

                public long fF;

                public long mM;

                public long wW;

                public int cC;

                public int hH;

                /// <summary>
                /// Progress is throttled to one message per 200 ms unless forced. Counters are
                /// copied into locals so the queued UI action sends the values as they were at this
                /// call.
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

                    long filesNow = files;

                    long sameNow = same;

                    long matchNow = match;

                    long wastedNow = wasted;
                    search.form.UI(new Action(() =>
                    {
                        search.form.Send(new { type = "dupeProg", stage = stage, frac = frac, files = filesNow, same = sameNow, matches = matchNow, wasted = wastedNow, now = now ?? "" });

                    }));
                }

                public void OnListed(long n, string dir)
                {
                    // n is the number of files listed so far.
                    files = n;
                    P(1, 0, dir, false);
                }

                public void SendResult()
                {
                    search.form.Send(new { type = "dupes", groups = list, files = fF, matches = mM, wasted = wW, cloud = cC, hard = hH, stopped = stopped });
                }
            }

            internal sealed class FileRead
            {
                public State state;

                public Dupes.Hit h;

                public void OnRead(long n)
                {
                    state.readB += n;
                    state.P(3, (state.toRead > 0 ? (double)state.readB / (double)state.toRead : 1), this.h.Path, false);
                }
            }

            internal sealed class Failure
            {
                public DupeSearch search;

                public Exception ex;

                public void SendError()
                {
                    search.form.Send(new { type = "dupes", groups = new List<object>(), error = ex.Message });
                }
            }

        }

        private sealed class SimilarSearch
        {
            public List<string> pl;

            public MainForm form;

            public bool close;

            /// <summary>Find groups of similar photos</summary>
            public void Run()
            {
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

                Func<Similar.Pic, int> bitsOf;
                Func<Similar.Pic, double> aspectOf;

                Func<Similar.Pic, Dictionary<string, object>> toItem = null;

                try
                {
                    DateTime last = DateTime.MinValue;
                    int files = 0;
                    int looked = 0;
                    int cloud = 0;
                    Action<int, double, string, bool> P = (int stage, double frac, string now, bool force) =>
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
                        form.UI(new Action(() =>
                        {
                            form.Send(new { type = "dupeSimProg", stage = stage, frac = frac, files = filesNow, looked = lookedNow, now = now ?? "" });

                        }));
                    };
                    stop = (stop == null ? new Func<bool>(() => form.dupeStop || form.closing) : stop);
                    HashSet<string> kinds = new HashSet<string>();
                    kinds.Add("image");
                    hits = Dupes.List(pl, kinds, (long n, string dir) =>
                    {
                        files = (int)n;
                        P(1, 0, dir, false);
                    }, stop, ref cloud, 20480).Where<Dupes.Hit>((Dupes.Hit h) => Similar.IsPhoto(h.Path)).ToList<Dupes.Hit>();
                    files = hits.Count<Dupes.Hit>();
                    P(1, 1, "", true);
                    pics = Similar.LookAll(hits, (int n) =>
                    {
                        looked = n;
                        P(2, (files > 0 ? (double)n / (double)files : 1), null, false);
                    }, stop);
                    P(2, 1, "", true);
                    groups = Similar.Group(pics, close, stop);
                    P(3, 1, "", true);
                    total = 0;
                    List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                    // Groups are ranked by the bytes of every picture except the first, and only
                    // the top 400 are built.
                    foreach (List<Similar.Pic> g in groups.OrderByDescending<List<Similar.Pic>, long>((List<Similar.Pic> x) => x.Skip<Similar.Pic>(1).Sum<Similar.Pic>((Similar.Pic p) => p.Size)).Take<List<Similar.Pic>>(400))
                    {
                        if (stop())
                        {
                            break;
                        }
                        // Counts differing bits between the first picture's P and each other
                        // picture. maxBits is the worst case in the group.
                        bitsOf = new Func<Similar.Pic, int>((Similar.Pic p) => Similar.Bits(g[0].P ^ p.P));
                        maxBits = g.Skip<Similar.Pic>(1).Max<Similar.Pic>(bitsOf);
                        aspectOf = new Func<Similar.Pic, double>((Similar.Pic p) => Math.Abs(p.Aspect / g[0].Aspect - 1));
                        maxAspect = g.Skip<Similar.Pic>(1).Max<Similar.Pic>(aspectOf);
                        // Very close requires at most 6 differing bits and aspect ratios within 3%
                        // of the first picture.
                        veryClose = (maxBits > 6 ? false : maxAspect <= 0.03);
                        wasted = g.Skip<Similar.Pic>(1).Sum<Similar.Pic>((Similar.Pic p) => p.Size);
                        total += wasted;
                        // pc scales differing bits against 64, with a floor of 1. For example, 6
                        // bits gives 100 - 9.375, which rounds to 91.
                        row = new Dictionary<string, object>() {
                            { "m", (veryClose ? "vc" : "cl") },
                            { "pc", Math.Max(1, (int)Math.Round(100d - maxBits * 100d / 64d)) },
                            { "wasted", wasted }
                        };

                        // Built once and reused for every group, since it does not depend on g.
                        // Each listed picture's size and modified ticks are recorded under the
                        // simSeen lock.
                        toItem = (toItem == null ? new Func<Similar.Pic, Dictionary<string, object>>((Similar.Pic p) => {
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
                        }) : toItem);
                        row.Add("files", g.Select<Similar.Pic, Dictionary<string, object>>(toItem).ToList<Dictionary<string, object>>());
                        list.Add(row);
                    }
                    // stopped reflects dupeStop only, not closing.
                    bool stopped = form.dupeStop;
                    int fF = files;
                    // unread counts listed photos that LookAll returned no picture for.
                    int uL = files - pics.Count;
                    long wW = total;
                    form.UI(new Action(() =>
                    {
                        form.Send(new { type = "dupeSimRes", groups = list, files = fF, unread = uL, wasted = wW, close = close, cloud = cloud, stopped = stopped });

                    }));
                }
                catch (Exception ex)
                {
                    App.Log(String.Concat("similar: ", ex));
                    form.UI(new Action(() =>
                    {
                        form.Send(new { type = "dupeSimRes", groups = new List<object>(), error = ex.Message });

                    }));
                }
                finally
                {
                    // Runs on every exit path, including errors and stops.
                    form.dupeBusy = false;
                }
            }
        }
    }
}
