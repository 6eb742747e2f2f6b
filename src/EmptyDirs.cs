using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DiskSpace
{
    // Folders which contain nothing, and only ever contained other folders
    // that are themselves empty.
    //
    // A folder is offered only when the search has seen it:
    //   - its whole subtree was read, and contains no file at all
    //   - no entry of it is a reparse point (a junction is somebody's
    //     pointer, not an empty folder)
    //   - it is not part of a project, and not one of Windows' own folders
    // What is empty now may not be empty when it is removed, so every folder
    // is checked afresh at that moment - see StillEmpty.
    internal static class EmptyDirs
    {
        /// <summary>
        /// Lower case, because file names are lowered before the lookup.
        /// </summary>
        static readonly string[] Ignore = { "desktop.ini", "thumbs.db", ".ds_store", "ehthumbs.db" };

        // Left alone by NAME, always. Windows' own shell folders are empty by
        // design, and Windows makes them back.
        static readonly string[] WinOwn = {
            "camera roll", "saved pictures", "screenshots", "captures",
            "my music", "my pictures", "my videos", "sound recordings", "recorded tv",
            "playlists", "scanned documents", "fax", "outlook files", "onenote notebooks",
            "custom office templates", "my shapes", "my data sources",
            "windowspowershell", "powershell" };

        // Folders an installed application owns by NAME and may create empty.
        // Such a folder is still offered, but marked as the application's.
        static readonly string[] AppOwn = { "zoom", "my games", "discord", "obs", "obs-studio",
            "rockstar games", "bluestacks", "steam", "epic games", "ubisoft", "ea",
            "electronic arts", "battle.net", "adobe", "audacity", "github",
            "visual studio 2019", "visual studio 2022", "visual studio code", "unity",
            "unreal projects", "sql server management studio", "iisexpress", "my web sites",
            "snagit", "camtasia", "teams", "whatsapp", "telegram desktop", "anydesk",
            "teamviewer", "remote desktop connection manager", "nvidia", "amd", "intel",
            "logitech", "razer", "corsair", "battlefield", "call of duty", "fifa",
            "minecraft", "roblox", "riot games", "valorant", "pubg", "gta v", "fortnite",
            "overwatch", "wondershare", "kingsoft", "wps cloud files" };

        // Anything in here means it is a project, not debris.
        static readonly string[] ProjectMarks = { ".git", ".svn", ".hg", "package.json",
            "cmakelists.txt", "pom.xml", "build.gradle", "cargo.toml", "go.mod", "projectsettings",
            "makefile", ".vscode", ".idea" };
        static readonly System.Text.RegularExpressions.Regex ProjectFile =
            new System.Text.RegularExpressions.Regex(@"\.(sln|csproj|vcxproj|vbproj|fsproj|uproject|xcodeproj|pyproj)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Inside lists every folder below Path that would go with it. Note is "app" for a name in
        /// AppOwn, and "ini" where the tree still holds files from Ignore.
        /// </summary>
        public class Hit { public string Path; public DateTime Made; public string Note = ""; public List<string> Inside = new List<string>(); }
        /// <summary>
        /// Counts every qualifying folder, while the returned list stops at 5000.
        /// </summary>
        public static int Found;

        public static List<Hit> Find(IEnumerable<string> places, Action<int, string> prog, Func<bool> cancel)
        {
            List<Hit> hits = new List<Hit>();
            Found = 0;
            // MinValue makes the first folder be reported at once.
            DateTime last = DateTime.MinValue;
            int looked = 0;
            // walk(dir) reads dir and returns true when dir is empty, with
            // desc listing every folder being removed underneath it. Bounded
            // depth keeps it off cycles.
            Func<string, int, List<string>, bool> walk = null;
            walk = (dir, depth, desc) =>
            {
                // A folder too deep or reached after cancelling counts as not empty, so no folder
                // above it is offered either.
                if (cancel() || depth > 40) return false;
                looked++;
                if ((DateTime.Now - last).TotalMilliseconds > 250) { last = DateTime.Now; prog(looked, dir); }
                DirectoryInfo di = new DirectoryInfo(dir);
                FileSystemInfo[] ents;
                // A folder that cannot be listed counts as full.
                try { ents = di.GetFileSystemInfos(); }
                catch { return false; }

                // A project root is never offered, and neither is anything
                // under one.
                foreach (FileSystemInfo e in ents)
                {
                    string nm = e.Name.ToLowerInvariant();
                    // Returning false also makes every parent count as full, which keeps the trees
                    // above a project out of the list.
                    if (Array.IndexOf(ProjectMarks, nm) >= 0 || ProjectFile.IsMatch(nm)) return false;
                }

                bool empty = true;
                // Folders to remove if, and only if, `dir` turns out to be
                // all empty. Held back until then so nothing is reported for a
                // folder that is not going to qualify.
                List<KeyValuePair<string, List<string>>> reap = new List<KeyValuePair<string, List<string>>>();
                foreach (FileSystemInfo e in ents)
                {
                    FileAttributes a;
                    // An entry whose attributes cannot be read counts as content.
                    try { a = e.Attributes; } catch { empty = false; continue; }
                    if ((a & FileAttributes.Directory) == 0)
                    {
                        // Shell clutter such as desktop.ini does not make a
                        // folder full.
                        if (Array.IndexOf(Ignore, e.Name.ToLowerInvariant()) < 0) empty = false;
                        continue;
                    }
                    string nm = e.Name.ToLowerInvariant();
                    // Reparse points, hidden or system folders, Windows' own folders and the
                    // listed tool folders are kept, and count as content of the parent.
                    if ((a & FileAttributes.ReparsePoint) != 0 || (a & FileAttributes.Hidden) != 0 ||
                        (a & FileAttributes.System) != 0 || Array.IndexOf(WinOwn, nm) >= 0 ||
                        nm.StartsWith("onedrive") || Array.IndexOf(new string[] {
                            "node_modules", "$recycle.bin", "system volume information", "appdata",
                            "__pycache__", ".vs" }, nm) >= 0 ||
                        Safety.Protected(e.FullName + "\\x"))
                    { empty = false; continue; }
                    List<string> inside = new List<string>();
                    bool sub = walk(e.FullName, depth + 1, inside);
                    // A folder made within the last day may be about to be
                    // filled.
                    if (sub) try { if ((DateTime.Now - ((DirectoryInfo)e).CreationTime).TotalHours < 24) sub = false; } catch { sub = false; }
                    if (sub) { reap.Add(new KeyValuePair<string, List<string>>(e.FullName, inside)); }
                    else empty = false;
                }
                // All of dir qualifies, so its folders travel up in desc and the parent is offered
                // as one entry instead of many.
                if (empty)
                {
                    foreach (var r in reap) { desc.Add(r.Key); desc.AddRange(r.Value); }
                    return true;
                }
                // dir stays, so each empty child below it is offered on its own.
                foreach (var r in reap)
                {
                    if (hits.Count < 5000) hits.Add(MakeHit(r.Key, r.Value));
                    Found++;
                }
                return false;
            };

            foreach (string root in places)
            {
                if (cancel()) break;
                List<string> desc = new List<string>();
                // When root is not empty, walk has already recorded its empty children.
                if (!walk(root, 0, desc)) continue;
                // `root` itself is a place the user named: it stays even when
                // it is empty, because removing it would not be tidying.
                foreach (string top in Directory.GetDirectories(root))
                {
                    List<string> inside;
                    // FindAll never returns null, so the second test only fills inside. The
                    // trailing backslash keeps "a\b" from claiming "a\bc".
                    if (desc.Contains(top) && (inside = desc.FindAll(x => x.StartsWith(top + "\\", StringComparison.OrdinalIgnoreCase))) != null)
                    {
                        if (hits.Count < 5000) hits.Add(MakeHit(top, inside));
                        Found++;
                    }
                }
            }
            return hits;
        }

        static Hit MakeHit(string path, List<string> inside)
        {
            Hit h = new Hit { Path = path, Inside = inside };
            try { h.Made = Directory.GetCreationTime(path); } catch { }
            string nm = Path.GetFileName(path).ToLowerInvariant();
            // AppOwn takes precedence, and "ini" marks a tree that holds only ignored files.
            if (Array.IndexOf(AppOwn, nm) >= 0) h.Note = "app";
            else try { if (Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any()) h.Note = "ini"; }
                catch { }
            return h;
        }

        // Fresh, at the moment of the move. The machine keeps changing while
        // the walk above runs, and a folder that has since been filled must
        // never be erased.
        public static bool StillEmpty(string path)
        {
            try
            {
                // Anything that cannot be checked, including a folder no longer there, counts as
                // not empty.
                if (!Directory.Exists(path) || Safety.Protected(path + "\\x")) return false;
                foreach (string f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    if (Array.IndexOf(Ignore, Path.GetFileName(f).ToLowerInvariant()) < 0) return false;
                foreach (string d in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories))
                    if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) return false;
                return true;
            }
            catch { return false; }
        }
    }
}
