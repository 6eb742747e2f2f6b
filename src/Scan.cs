using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Management;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Windows.Forms;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using WIN = System.Windows;
using WMEDIA = System.Windows.Media;
using UIA = System.Windows.Automation;

namespace DiskSpace
{
    // One installed program, as the Registry describes it. Sizes in bytes.
    public class AppInfo
    {
        /// <summary>
        /// Plain public fields. Any that are never set stay null.
        /// </summary>
        public string Id, Name, Version, Publisher, Date, Location, Uninstall, Url, IconSpec, Icon, Bits, RegPath, Comment;
        public long Size;
        public bool Msi;
    }

    // One folder the app's uninstaller leaves behind, or one value it leaves
    // behind in the Registry, that still exists after the uninstaller has run.
    public class Leftover
    {
        /// <summary>
        /// Counts and Size stay 0 and strings stay null until something fills them in.
        /// </summary>
        public int Id, Sure, Files, Dirs;
        public string Kind, Path, Value, Place, Why, Note, When;
        public long Size;
        public bool Admin;
        // File: the file or folder on disk - the item itself, or the file a registry entry names
        // ("" when none). Key: the registry key of a registry entry, "" for the others. Items
        // made without them (the remembered ones) get these from Kind and Path.
        string file, key;
        public string File { get { return file ?? (Kind == "reg" ? "" : Path); } set { file = value; } }
        public string Key { get { return key ?? (Kind == "reg" ? Path : ""); } set { key = value; } }
    }
}
