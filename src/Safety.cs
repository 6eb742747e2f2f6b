using System;
using System.IO;

namespace DiskSpace
{
    internal static class Safety
    {
        // Folders whose contents Windows manages or reads back. Nothing is deleted
        // under these no matter what the caller asks for.
        public static bool Protected(string path)
        {
            try
            {
                // Resolving the full path first means "C:\Temp\..\Windows" is caught as well.
                string f = Path.GetFullPath(path).ToLowerInvariant();
                string root = Path.GetPathRoot(f);
                string[] blocked =
                {
                    "windows\\", "program files\\", "program files (x86)\\",
                    "programdata\\", "$recycle.bin\\", "system volume information\\",
                    "recovery\\", "boot\\", "$windows.~bt\\", "$windows.~ws\\"
                };
                foreach (string b in blocked)
                    if (f.StartsWith(root + b) || f == root + b.TrimEnd('\\')) return true;
                // top-level system files that must not be edited while Windows runs
                string fn = Path.GetFileName(f);
                // These names are protected only when they sit directly at the drive root.
                if (Path.GetDirectoryName(f).TrimEnd('\\') + "\\" == root &&
                    (fn == "pagefile.sys" || fn == "hiberfil.sys" || fn == "swapfile.sys" ||
                     fn == "dumpstack.log.tmp")) return true;
                // Windows' own folders for its shell apps (Photos, Calculator, etc.)
                if (f.Contains("\\appdata\\local\\microsoft\\windowsapps\\")) return true;
                return false;
            }
            catch { return true; }   // unreadable = not safe to touch
        }

        public static string Why(string path)
        {
            string f = path.ToLowerInvariant();
            if (f.Contains("\\program files")) return "App files - remove the app in Windows Settings > Apps instead";
            return "Windows needs this";
        }
    }
}
