/*
 * Runs each command that the web page sends and answers with objects passed to Send. Every message
 * first passes one trial gate in OnMessage, and then a switch on its "cmd" string picks the
 * handler. Slow work runs on pool items or dedicated background threads, and each result is handed
 * back through UI(...) before it is sent, so replies always leave from the UI thread. Some
 * commands only set shared flags (dupeStop, twinsStop, rpSkip, Apps.StopNow) that jobs started by
 * other commands are expected to read. DeepInfo, BrowserInfo and SearchCmd are such workers: they
 * measure or search in the background and then send a single reply.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace DiskSpace
{
    // The board is a web page; this window runs every command it sends and answers with JSON objects.
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Every case reads message values through S and uses the result straight away as a string,
        /// with Length, Split and ==. A cmd that matches no case falls out of the switch, and
        /// nothing is sent back.
        /// </summary>
        void OnMessage(Dictionary<string, object> m)
        {
            // .............................................................
            // ONE gate for every paid command. The recycle commands of the
            // duplicate finder still pass when running against a fake root.
            Trial.Touch();
            // Trial.Touch runs for every message before Allowed is asked about the cmd, so even
            // refused commands pass through it.
            if (!Trial.Allowed(S(m, "cmd")))
            {
                // The exception covers just the three duplicate-finder recycle commands, and only
                // while Apps.FakeRoot is set. Any other refused command, or these three without a
                // fake root, gets the needKey reply.
                bool graceOk = (S(m, "cmd") == "dupeRecycle"
                    || S(m, "cmd") == "dupeSimRecycle" || S(m, "cmd") == "dupeEmpRecycle")
                    && Apps.FakeRoot != null;
                if (!graceOk)
                {
                    App.Log("free mode: needs a key - " + S(m, "cmd"));
                    // The clear asked for runs by itself once a key is activated (see "activate").
                    if (S(m, "cmd") == "privClear") { Program.FixAfter = true; Program.FixKeys = S(m, "keys"); }
                    // The reply echoes the refused cmd and the current trial info so the page
                    // knows which action was blocked. The return ends dispatch, so the switch
                    // never sees this message.
                    Send(new { type = "needKey", cmd = S(m, "cmd"), trial = Trial.Info() });
                    return;
                }
            }

            switch (S(m, "cmd"))
            {
                case "shape":
                    // A missing key, or a value that is not a list, gives null to Shape and
                    // SetPanes.
                    Shape(m.ContainsKey("rects") ? m["rects"] as System.Collections.IList : null);
                    SetPanes(m.ContainsKey("panes") ? m["panes"] as System.Collections.IList : null);
                    break;

                case "ready":
                    // The curtain goes up only once the picture is really there -
                    // a timer first so the last pixel of it is on screen before it leaves
                    var show = new System.Windows.Forms.Timer();
                    // The 180 ms delay gives the painted page time to reach the screen before the
                    // cover is lifted or the opening effect begins.
                    show.Interval = 180;
                    show.Tick += (s, e) =>
                    {
                        // Stopping first makes the tick run exactly once for this timer.
                        show.Stop();
                        // a skipped start (lite, the fx tick, minimized, NOFX) must let go too,
                        // or a failed one stays pinned and the cover never lifts
                        if (!introDone && cloaked && WindowState != FormWindowState.Minimized
                            && Environment.GetEnvironmentVariable("DS_NOFX") == null && Store.Get("lite", "0") != "1"
                            && Store.Get("fx", "1") != "0")
                        {
                            // Both flags are set before Jump, so a later "ready" skips the effect.
                            // If Jump throws, introRun goes back to false and Uncloak still lifts
                            // the cover.
                            introDone = true; introRun = true;
                            try { Jump(); }
                            catch (Exception ex) { App.Log("open fx: " + ex.Message); introRun = false; Uncloak(); }
                        }
                        else Uncloak();
                    };
                    show.Start();
                    // Stored settings are read with defaults here: fx counts as on unless it is
                    // stored as "0", lite counts as on only when stored as "1", and slowAsk counts
                    // as on when stored as "1".
                    Send(new
                    {
                        type = "hello", store = false, app = "Disk Space Pilot", version = App.Version, style = "vortex", title = "Disk Space Pilot", creator = "Alex Morgan",
                        theme = Store.Get("theme", "dark"), update = updateVersion, baseOff = Program.BaseOff, open = Program.OpenPage, admin = MftScanner.IsAdmin,
                        appsAuto = Program.AppsAuto, browserAuto = Program.BrowserAuto, browserFake = BrowserClean.FakeRoot != null, startDry = StartupApps.Dry, appsLevel = Program.AppsLevel, fake = Apps.FakeRoot != null,
                        kept = Kept.All(), perfOff = Program.PerfOff, trial = Trial.Info(), fx = Store.Get("fx", "1") != "0", lite = Store.Get("lite", "0") == "1", slowAsk = Store.Get("slowAsk", "1") == "1",
                        memGb = MemGb(), cores = Environment.ProcessorCount
                    });
                    if (Program.PickExe != null)
                    {
                        // The pending exe is cleared before Pick runs, so it is handled for only
                        // this one "ready".
                        string pe = Program.PickExe; Program.PickExe = null;
                        Pick(pe);
                    }
                    ThreadPool.QueueUserWorkItem(_ => {
                        // Trial.Check runs on a pool thread. Only a true result sends trialKey,
                        // and that send goes through UI.
                        if (Trial.Check(false)) UI(() => Send(new { type = "trialKey", ok = true, changed = true, trial = Trial.Info() }));
                    });
                    // privAuto is the value saved by the "privAuto" command. When it is "1", every
                    // privacy key, joined with commas, is cleared at startup.
                    if (Store.Get("privAuto", "0") == "1") ClearPrivacy(string.Join(",", Privacy.Keys), false);
                    // Without a drive in the message, the scan starts on the root of the system
                    // directory, for example "C:\" when Windows sits on C.
                    StartScan(S(m, "drive").Length > 0 ? S(m, "drive") : Path.GetPathRoot(Environment.SystemDirectory), false);
                    break;

                case "fastScan":
                    // the asked drive right away, else the current one, else the Windows drive
                    StartScan(S(m, "drive").Length > 0 ? S(m, "drive") : (drive != null ? drive.Letter : Path.GetPathRoot(Environment.SystemDirectory)), true);
                    break;

                case "scan":
                    StartScan(S(m, "drive"), false);
                    break;

                case "changes":
                {
                    // how much changed on the drive, marked right on the ring - never touches disk
                    CompareSnapshot(drive != null ? drive.Letter : "C");
                    break;
                }
                case "deepInfo":
                    DeepInfo();
                    break;
                case "deepBrowsers":
                    DeepJob("browsers");
                    break;
                case "deepWu":
                    DeepJob("wu");
                    break;
                case "deepRestore":
                    DeepJob("restore");
                    break;
                case "browserInfo":
                    BrowserInfo();
                    break;
                case "junkInfo":
                    JunkInfo();
                    break;
                case "hunterStart":
                    Hunter.Start();
                    break;
                case "hunterShortcut":
                    // A failed shortcut is reported as a notice. HunterInfo runs either way, so
                    // the page is refreshed after success or failure.
                    try { Hunter.Shortcut(S(m, "where")); }
                    catch (Exception ex) { Send(new { type = "notice", text = "Could not make the shortcut: " + ex.Message }); }
                    HunterInfo();
                    break;
                case "hunterInfo":
                    HunterInfo();
                    break;
                case "startInfo":
                    StartInfo();
                    break;
                case "privInfo":
                    PrivInfo();
                    break;
                case "privClear":
                    ClearPrivacy(S(m, "keys"), false);
                    break;
                case "privStop":
                {
                    string[] one = new[] { S(m, "key") };
                    // Only the exact strings "true" and "True" switch on; any other value,
                    // including a missing one, counts as off.
                    bool on = S(m, "on") == "true" || S(m, "on") == "True";
                    PrivStop(one, on, null);
                    break;
                }
                case "privShield":
                {
                    // ONE switch for the whole set
                    bool on = S(m, "on") == "true" || S(m, "on") == "True";
                    // Every privacy key except "jump" is stopped or released. Turning on also
                    // passes the full key list, jump included, as a comma string; turning off
                    // passes null.
                    PrivStop(Privacy.Keys.Where(k => k != "jump").ToArray(), on, on ? string.Join(",", Privacy.Keys) : null);
                    break;
                }
                case "privAuto":
                    // Saved as "1" or "0", the form that "ready" checks. PrivInfo then sends the
                    // new state.
                    Store.Set("privAuto", S(m, "on") == "true" || S(m, "on") == "True" ? "1" : "0");
                    PrivInfo();
                    break;
                case "startSet":
                    StartSet(S(m, "id"), S(m, "on") == "true" || S(m, "on") == "True");
                    break;
                case "search":
                    SearchCmd(S(m, "q"), S(m, "id"));
                    break;
                case "typeFiles":
                    TypeFiles(S(m, "cat"));
                    break;
                case "openPath":
                    OpenPath(S(m, "path"));
                    break;

                case "junkClean":
                    // Empty entries are dropped, and only names in JunkClean.Keys plus the extra
                    // key "types" get through. For example "temp,,types,xyz" keeps "types", keeps
                    // "temp" only if JunkClean.Keys contains it, and drops "xyz".
                    CleanJunk(S(m, "keys").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(k => JunkClean.Keys.Contains(k) || k == "types").ToList(), S(m, "explorer") == "true" || S(m, "explorer") == "True");
                    break;
                case "browserClean":
                    // Keys are matched ignoring case. Only mode "full" selects the full clean; any
                    // other mode gives false.
                    CleanBrowsers(new HashSet<string>(S(m, "keys").Split(','), StringComparer.OrdinalIgnoreCase), S(m, "mode") == "full",
                        S(m, "autofill") == "true" || S(m, "autofill") == "True",
                        S(m, "pw") == "true" || S(m, "pw") == "True");
                    break;
                case "browserClose":
                    BrowserCloseJob(S(m, "key"));
                    break;
                case "folder":
                    Send(Folder(S(m, "path")));
                    break;
                case "show":
                    Win.ShowInFolder(S(m, "path"));
                    break;
                case "openBin":
                    Win.OpenRecycleBin();
                    break;
                case "temp":
                    TempInfo(false);
                    break;
                case "tempOpen":
                    if (TempFiles.Dir != null)
                        try { System.Diagnostics.Process.Start("explorer.exe", "\"" + TempFiles.Dir + "\""); } catch { }
                    break;
                case "tempClean":
                    // The flag accepts "True" or "true"; anything else passes false.
                    TempClean(S(m, "newer") == "True" || S(m, "newer") == "true");
                    break;
                case "url":
                    Win.OpenUrl(S(m, "url"));
                    break;
                case "theme":
                    Store.Set("theme", S(m, "theme"));
                    break;
                case "recycle":
                    Recycle(S(m, "path"));
                    break;
                case "move":
                    MoveTo(S(m, "path"));
                    break;
                case "deletedList":
                    DeletedList();
                    break;
                case "monthDetail":
                {
                    // An unreadable "ago" leaves the value at 0.
                    int ago; int.TryParse(S(m, "ago"), out ago);
                    MonthDetail(ago);
                    break;
                }
                case "restore":
                    RestoreOne(S(m, "path"), S(m, "when"));
                    break;
                case "keep":
                    // Each change to the kept set is followed by SendKept, so the page list
                    // matches the stored set.
                    Kept.Set(S(m, "path"), true); SendKept();
                    break;
                case "unkeep":
                    Kept.Set(S(m, "path"), false); SendKept();
                    break;
                case "kept":
                    SendKept();
                    break;

                // ---- the opening effect: the page reports its steps, the window logs them
                case "hjReady":
                    // Hands the whole message on, so JumpReady reads its own fields.
                    JumpReady(m);
                    break;
                case "hjOutGo":
                    // the page can build one - now let the window do its part
                    RiftGo();
                    break;
                case "hjOutNo":
                    // The reason given by the page goes into the step log before Photo runs.
                    OpenReport.Step("no graphics card for it: " + S(m, "why"));
                    Photo();                           // the fail-over: the glass as it is, now
                    break;
                case "hjOutStop":
                    OpenReport.Step("THE PAGE STOPPED IT: " + S(m, "why"));
                    // A stop from the page also clears the lines before the fail-over picture is
                    // taken.
                    LinesGone();
                    Photo();
                    break;
                case "hjOutEnd":
                    // The late part is added only when the page sent a non-empty "late" value.
                    OpenReport.Step("the ship is gone: " + S(m, "pictures") + " pictures, longest wait " + S(m, "worst") + " ms"
                        + (S(m, "late").Length > 0 ? ", late:" + S(m, "late") : ""));
                    break;
                case "hjStep":
                    OpenReport.Step("page: " + S(m, "step"));
                    break;
                case "hjDone":
                    OpenReport.Step("FINISHED WELL: " + S(m, "pictures") + " pictures, about " + S(m, "fps") + " a second, longest wait " + S(m, "worst") + " ms");
                    break;
                case "hjStop":
                    OpenReport.Step("THE PAGE STOPPED IT: " + S(m, "why") + " (" + S(m, "pictures") + " pictures, longest wait " + S(m, "worst") + " ms)");
                    // opening is null when no effect is running, and then the stop is only logged.
                    if (opening != null) opening.Finish();
                    break;
                case "dupePlaces":
                {
                    // the places: this drive when they're only on the one, EVERY drive the moment there's more than one
                    string drives = S(m, "drives");
                    // The fallback order is "drives", then "drive", then the current drive's
                    // letter; if all are missing, drives stays empty.
                    if (drives == "") drives = S(m, "drive");
                    if (drives == "" && drive != null) drives = drive.Letter;
                    // Each '|' part keeps its first two characters in upper case; parts shorter
                    // than two are dropped; the rest are deduplicated and sorted. For example
                    // "d:\|C:|c:" gives ["C:", "D:"].
                    var scanned = drives.Split('|')
                        .Where(x => x.Length >= 2).Select(x => x.Substring(0, 2).ToUpperInvariant()).Distinct().OrderBy(x => x).ToList();
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    // With two or more drives, each place name gets its drive as a prefix, as in
                    // "D: Pictures".
                    bool many = scanned.Count > 1;
                    var items = new List<object>();
                    // DefaultIfEmpty(null) makes Dupes.Places run once with null when no drive is
                    // known, so places can still come back.
                    foreach (var d in scanned.DefaultIfEmpty(null))
                        foreach (var p in Dupes.Places(d))
                            items.Add(new { name = (many ? d + " " : "") + p[0], path = p[1] });
                    // own is true with no drive, under a fake root, or when the single drive's
                    // letter starts the user profile path. For example, home "C:\Users\x" and
                    // drive "C:" compare "C" and give true. With several drives it is true only
                    // under a fake root.
                    Send(new { type = "dupePlaces", drive = string.Join("+", scanned), own = scanned.Count == 0 || Apps.FakeRoot != null || (!many && home.StartsWith(scanned[0].Substring(0, 1), StringComparison.OrdinalIgnoreCase)), items = items });
                    break;
                }
                case "dupeAdd":
                    // The dialog is modal and owned by this window. A cancel sends nothing back.
                    using (var dlg = new FolderBrowserDialog { Description = "Pick a folder of your own files to look for duplicates in", ShowNewFolderButton = false })
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            string problem = Dupes.PlaceProblem(dlg.SelectedPath);
                            // When PlaceProblem reports a problem, the path is sent empty with the
                            // error. The name comes from the path with its trailing backslash
                            // trimmed, so "D:\Photos\" gives "Photos".
                            Send(new { type = "dupeAdded", path = problem == null ? dlg.SelectedPath : "", name = Path.GetFileName(dlg.SelectedPath.TrimEnd('\\')), error = problem });
                        }
                    break;
                case "dupeScan":
                    DupeScan(S(m, "types"), S(m, "places"));
                    break;
                case "dupeStop":
                    // Only sets the flag; the running duplicate scan is what has to notice it.
                    dupeStop = true;
                    break;
                case "dupeRecycle":
                    DupeRecycle(m.ContainsKey("items") ? m["items"] as System.Collections.IList : null);
                    break;
                case "dupeSimScan":
                    // close counts as on only for the exact string "1".
                    SimScan(S(m, "places"), S(m, "close") == "1");
                    break;
                case "dupeSimRecycle":
                    SimRecycle(m.ContainsKey("items") ? m["items"] as System.Collections.IList : null);
                    break;
                case "dupeEmpScan":
                    EmptyScan(S(m, "places"));
                    break;
                case "dupeEmpRecycle":
                    EmptyRecycle(m.ContainsKey("paths") ? m["paths"] as System.Collections.IList : null);
                    break;
                case "pref":
                {
                    string key = S(m, "key");
                    // Only these three preference keys can be written from the page; any other key
                    // is ignored.
                    if (key == "lite" || key == "slowAsk" || key == "fx")
                        Store.Set(key, S(m, "value"));
                    break;
                }
                case "twins":
                    Twins();
                    break;
                case "twinsStop":
                    twinsStop = true;
                    break;
                case "update":
                    // The callback may come from another thread, so the reply is sent through UI.
                    Updates.Check(v => UI(() => Send(new { type = "updateCheck", version = v, url = "https://www.vendor.example/#diskspace" })));
                    break;
                case "clear":
                    ClearData();
                    break;
                case "apps":
                    AppsList();
                    break;
                case "appUninstall":
                    AppUninstall(S(m, "id"), S(m, "restore") == "True" || S(m, "restore") == "true", Lvl(m));
                    break;
                case "appSkipRestore":
                    // Only sets the flag; the running uninstall step is what has to read it.
                    rpSkip = true;
                    break;
                case "appForce":
                    AppForce(S(m, "id"), S(m, "name"), S(m, "folder"), Lvl(m));
                    break;
                case "regScan":
                    RegScan();
                    break;
                case "locate":
                    Locate(S(m, "path"));
                    break;

                case "regOpen":
                    RegJump(S(m, "path"));
                    break;
                case "regPeek":
                    // An unreadable id becomes 0. When no entry in appLeft has the id, nothing is
                    // sent back.
                    int rid; int.TryParse(S(m, "id"), out rid);
                    var rpick = appLeft.FirstOrDefault(l => l.Id == rid);
                    if (rpick != null)
                    {
                        ThreadPool.QueueUserWorkItem(_ => {
                            // NEVER touches the registry - only the files, and only
                            // when the app's own folder is known.
                            string folder = "";
                            // Only "reg" entries that have a file give a folder. The text before
                            // the first ';' is trimmed and its quotes removed, and only a rooted
                            // path is used. For example "\"C:\App\a.exe\";x" gives the folder
                            // "C:\App". Any other case, or any exception, leaves folder empty.
                            if (rpick.Kind == "reg" && rpick.File.Length > 0)
                                try { string file = rpick.File.Split(';')[0].Trim().Replace("\"", ""); if (System.IO.Path.IsPathRooted(file)) folder = System.IO.Path.GetDirectoryName(file) ?? ""; }
                                catch { }
                            // The search runs with the folder found above, which may be empty, and
                            // the entry's Key.
                            var found = Apps.LeftBy(null, folder, null, rpick.Key);
                            UI(() => Send("regPeek", rid, found));
                        });
                    }
                    break;
                case "leftList":
                    ThreadPool.QueueUserWorkItem(_ => {
                        List<object> keep;
                        // If reading fails, an empty list is still sent, so the page always gets
                        // an answer.
                        try { keep = LeftRecs.Present(); }
                        catch (Exception ex) { App.Log("leftList: " + ex); keep = new List<object>(); }
                        UI(() => Send(new { type = "leftList", items = keep }));
                    });
                    break;
                case "leftForget":
                    LeftRecs.Forget(S(m, "key"));
                    break;
                case "leftScan":
                    LeftScan(S(m, "key"), Lvl(m));
                    break;
                case "appStop":
                    // Only sets the flag; "appScanNow" clears it again before a new scan.
                    Apps.StopNow = true;
                    break;
                case "appPickFolder":
                    using (var dlg = new FolderBrowserDialog { Description = "Pick the app's folder (where it was installed) - optional, it helps the search", ShowNewFolderButton = false })
                        Send(new { type = "appFolder", path = dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : "" });
                    break;
                case "appPeek":
                {
                    int id; int.TryParse(S(m, "id"), out id);
                    var left = appLeft.FirstOrDefault(l => l.Id == id);
                    // Only folder entries can be peeked; other kinds, or an unknown id, get no
                    // reply.
                    if (left != null && left.Kind == "dir")
                    {
                        // a peek at the folder: the page knows which id it asked for. Runs on its own
                        // thread, NOT as a pool item, because a tree read waits on the disk and the
                        // shared background pool must not be held up for that.
                        var th = new Thread(() => {
                            // If the first read gives no "size", the thread waits 900 ms and tries
                            // once more with 10000 in place of 5000 as the last argument. The
                            // second result is sent whatever it holds.
                            var info = Apps.PeekDir(left.File, 0, 5000);
                            if (info["size"] == null) { Thread.Sleep(900); info = Apps.PeekDir(left.File, 0, 10000); }
                            UI(() => Send("appPeek", id, info));
                        }); th.IsBackground = true; th.Start();
                    }
                    break;
                }
                case "appScanNow":
                {
                    // a fresh scan on its own thread, an earlier stop cleared first
                    var lv = Lvl(m);
                    // The flag is cleared before the thread starts, so a stop left over from an
                    // earlier scan cannot end this one.
                    Apps.StopNow = false;
                    var th = new Thread(() => { var found = AppHunt.Scan("", lv); UI(() => Send("appScan", found.ToArray())); });
                    th.IsBackground = true; th.Start();
                    break;
                }
                case "appDelayDelete":
                    AppDelayDelete();
                    break;
                case "storeApps":
                    StoreList();
                    break;
                case "storeRemove":
                    StoreRemove(S(m, "full"), S(m, "name"));
                    break;

                case "appDelete":
                    AppDelete(m.ContainsKey("ids") ? m["ids"] as System.Collections.IList : null);
                    break;
                case "appOpen":
                    // A folder opens in explorer and a file is shown in its folder. A path that is
                    // neither does nothing.
                    string path = S(m, "path");
                    if (Directory.Exists(path))
                        try { System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\""); } catch { }
                    else if (File.Exists(path))
                        Win.ShowInFolder(path);
                    break;

                case "updateWin":
                    FxUpdate.Show(this, S(m, "version"));
                    break;
                case "storeUninstall":
                    // the Windows apps settings page
                    try { System.Diagnostics.Process.Start("ms-settings:appsfeatures"); } catch { }
                    break;

                case "removePlan":
                    // The plan is built from App.DataGiven and sent back with Remover.Installed.
                    Send(new { type = "removePlan", items = Remover.Plan(App.DataGiven), installed = Remover.Installed });
                    break;
                case "removeSelf":
                    // The window closes right after Remover.Run returns.
                    Remover.Run(App.DataGiven, null);
                    Close();
                    break;
                case "quit":
                    Close();
                    break;
                case "win":
                    WindowCmd(S(m, "a"));
                    break;
                case "activate":
                    // activation is online: never block the UI thread on it
                    ThreadPool.QueueUserWorkItem(_ => {
                        // A null result means success. The page gets a success flag and the
                        // message, or "" on success.
                        string act = Trial.Activate(S(m, "key"));
                        UI(() => Send("activated", act == null, act ?? ""));
                        // FixAfter is set when a "privClear" was refused by the gate. If any pane
                        // is still live, the page is told to focus the privacy clear; otherwise
                        // Fix runs directly.
                        if (act == null && Program.FixAfter)
                        { Program.FixAfter = false; UI(() => { if (panes.Any(p => !p.Dead)) Send("focus", "privacy:clear"); else Fix(); }); }
                    });
                    break;
                case "keyRemove":
                    // the page drops its record only on the real reply
                    ThreadPool.QueueUserWorkItem(_ => {
                        // A null error means the release worked; the new trial info is sent either
                        // way.
                        string err = Trial.Release();
                        UI(() => Send(new { type = "keyRemoved", ok = err == null, error = err, trial = Trial.Info() }));
                    });
                    break;
                case "copyText":
                    // size-capped text from the page
                    try { string txt = S(m, "text"); if (txt.Length > 0 && txt.Length < 400) Clipboard.SetText(txt); } catch { }
                    break;
            }
        }
        // browser caches and the Windows Update store, measured off the UI thread
        void DeepInfo()
        {
            // A failure partway through the browser loop still sends the caches measured so far.
            // WuSize runs outside the try.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var list = new List<Dictionary<string, object>>();
                long total = 0;
                try
                {
                    foreach (var kv in DeepClean.BrowserCaches())
                    {
                        var measured = DeepClean.Measure(kv.Value);
                        // The total covers browser caches only; wu is sent on its own. measured[0] is
                        // bytes, measured[1] is files.
                        total += measured[0];
                        // Each cache becomes one entry with its name, bytes and files, and its
                        // bytes are added to the total.
                        list.Add(new Dictionary<string, object> { { "name", kv.Key }, { "bytes", measured[0] }, { "files", measured[1] } });
                    }
                }
                catch (Exception ex) { App.Log("deep: " + ex.Message); }
                // Measured after the browser loop and sent apart from the total.
                long wu = DeepClean.WuSize();
                SendDeep(list, total, wu);
            });
        }

        /// <summary>
        /// Lists each browser with its icon, whether it is running and three sizes. A failure still
        /// sends whatever entries were built before it.
        /// </summary>
        void BrowserInfo()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // each browser's icon is looked up once and kept
                var list = new List<Dictionary<string, object>>();
                try
                {
                    foreach (var b in BrowserClean.Found())
                    {
                        string icon;
                        // The cache is locked because several pool items can read and fill it at
                        // the same time. An icon is looked up only the first time its key appears.
                        lock (browserIcons)
                            if (!browserIcons.TryGetValue(b.Key, out icon))
                            { icon = BrowserClean.Icon(b); browserIcons[b.Key] = icon; }
                        // The size for "cache" uses Items with all flags false, and "full" uses
                        // the first two flags set. "pw" is what the third flag adds on top of
                        // full: for example, 120 MB with it and 100 MB without gives 20 MB.
                        list.Add(new Dictionary<string, object>
                        {
                            { "key", b.Key }, { "name", b.Name }, { "running", BrowserClean.Running(b) }, { "icon", icon },
                            { "firefox", b.Firefox },
                            { "cache", BrowserClean.Size(BrowserClean.Items(b, false, false, false)) },
                            { "full", BrowserClean.Size(BrowserClean.Items(b, true, true, false)) },
                            { "pw", BrowserClean.Size(BrowserClean.Items(b, true, true, true)) - BrowserClean.Size(BrowserClean.Items(b, true, true, false)) }
                        });
                    }
                }
                catch (Exception ex) { App.Log("browsers: " + ex.Message); }
                // Sent even after a failure, possibly with an empty list.
                UI(() => Send(new { type = "browsers", list = list }));
            });
        }

        // folder names from the scanned tree, file names from the name index
        void SearchCmd(string q, string id)
        {
            // the scan as it is right now
            var sc = scan;
            // The scan reference is taken and the query lower-cased and trimmed on the UI thread,
            // before the pool item starts. The worker then uses that snapshot even if a new scan
            // begins.
            q = (q ?? "").Trim().ToLowerInvariant();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var files = new List<Dictionary<string, object>>();
                var dirs = new List<Dictionary<string, object>>();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                int found = 0;
                try
                {
                    // With no scan or an empty query, both lists stay empty. The reply then
                    // carries ready false or no hits.
                    if (sc != null && q.Length > 0)
                    {
                        // Regex wildcards when present, else a plain contains
                        System.Text.RegularExpressions.Regex wild = null;
                        // With '*' or '?' present, the query becomes an anchored regex over the
                        // whole lower-case name. For example "*.log" escapes to "\*\.log" and
                        // becomes "^.*\.log$". Without them, a plain substring match is used.
                        if (q.IndexOf('*') >= 0 || q.IndexOf('?') >= 0)
                            wild = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(q)
                                .Replace("\\*", ".*").Replace("\\?", ".") + "$");

                        // folders by name - a walk over the tree, sizes already known
                        var hits = new List<Node>();
                        var stack = new Stack<Node>();
                        // The walk uses an explicit stack, so a deep folder tree cannot overflow
                        // the call stack.
                        if (sc.Top != null)
                            stack.Push(sc.Top);
                        while (stack.Count > 0)
                        {
                            Node n = stack.Pop();
                            // The top node has no parent and is never a hit itself; only its
                            // descendants are matched.
                            if (n.Parent != null)
                            {
                                string lo = n.Name.ToLowerInvariant();
                                if (wild != null ? wild.IsMatch(lo) : lo.Contains(q))
                                    hits.Add(n);
                            }
                            foreach (Node kid in n.Kids) stack.Push(kid);
                        }
                        // At most the 60 largest matching folders are checked. Folders that no
                        // longer exist are skipped, so fewer than 60 can be sent.
                        foreach (Node n in hits.OrderByDescending(x => x.Size).Take(60))
                        {
                            string path = n.FullPath();
                            if (!Directory.Exists(path)) continue;
                            dirs.Add(new Dictionary<string, object> { { "name", n.Name }, { "path", path }, { "size", n.Size }, { "files", n.Files }, { "protected", Safety.Protected(path + "\\") } });
                        }

                        // files
                        var nameHits = sc.Names.Find(q, 600);
                        found = nameHits.Count;
                        DateTime now = DateTime.Now;
                        foreach (var h in nameHits)
                        {
                            // At most 200 files are sent. The "more" flag in the reply shows when
                            // hits were left out.
                            if (files.Count >= 200)
                                break;
                            string folder = h.Dir.FullPath();
                            // Avoids a doubled backslash when the folder is a drive root that
                            // already ends with one, as in "C:\" + "a.txt".
                            string full = (folder.EndsWith("\\") ? folder : folder + "\\") + h.Name;
                            FileInfo fi;
                            try
                            {
                                fi = new FileInfo(full);
                                if (!fi.Exists) continue;
                                // the name as it is spelled on disk
                                FileInfo[] real = fi.Directory.GetFiles(fi.Name);
                                if (real.Length > 0) fi = real[0];
                            }
                            catch { continue; }
                            // Whole days since the last write, rounded down. "why" is filled only
                            // for protected files.
                            files.Add(new Dictionary<string, object> { { "name", fi.Name }, { "path", fi.FullName }, { "folder", fi.DirectoryName }, { "size", fi.Length }, { "days", (int)(now - fi.LastWriteTime).TotalDays }, { "cat", Cats.Of(fi.Name, false) }, { "protected", Safety.Protected(fi.FullName) }, { "why", Safety.Protected(fi.FullName) ? Safety.Why(fi.FullName) : "" } });
                        }
                    }
                }
                catch (Exception ex) { App.Log("search: " + ex.Message); }
                long ms = sw.ElapsedMilliseconds;
                // The request id and query are echoed so the page can match this reply. more is
                // true when the index found more than was sent; for example, 600 hits with 200
                // sent gives true, as do skipped missing files.
                UI(() => Send(new { type = "search", id = id, q = q, files = files, folders = dirs, more = found > files.Count, ms = ms, ready = sc != null, names = sc != null ? sc.Names.Count : 0 }));
            });
        }
    }
}
