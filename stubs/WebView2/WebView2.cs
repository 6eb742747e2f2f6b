// STAND-IN for Microsoft Edge WebView2 (a browser engine whose runtime exists only on Windows).
// It plays the host's part plainly: Navigate raises NavigationStarting, then asks the window for
// the page (and the files the page names) through WebResourceRequested as a browser would. The
// page's side of the conversation is this process's standard input: each line is one JSON message,
// raised as WebMessageReceived on the UI thread. Each PostWebMessageAsJson is written to standard
// output as one line. The stand-in's own notes (each page request with its status) go to standard
// error. The control lists the lines it passed, so the window shows the conversation.
// Input is awaited with poll and only the bytes already there are read, so the reader never sits in
// a read that the runtime must break at exit: a break that comes just before such a read is lost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly ListBox lines = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        public WebView2() { Controls.Add(lines); }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.FromResult(0);
        }

        internal void Show(string line)
        {
            if (IsDisposed) return;
            lines.Items.Add(line.Length > 300 ? line.Substring(0, 300) + "..." : line);
            if (lines.Items.Count > 500) lines.Items.RemoveAt(0);
            lines.TopIndex = lines.Items.Count - 1;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; set; }
    }

    public class CoreWebView2WebResourceRequest { public string Uri { get; set; } }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2
    {
        // Standard input belongs to the newest live view: each line goes to it.
        static readonly List<CoreWebView2> live = new List<CoreWebView2>();
        static Thread reader;
        static readonly object outLock = new object();

        readonly WebView2 control;
        readonly List<string> filters = new List<string>();
        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Environment Environment { get; private set; }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal CoreWebView2(WebView2 control, CoreWebView2Environment environment)
        {
            this.control = control;
            Environment = environment;
            Settings = new CoreWebView2Settings();
            lock (live) live.Add(this);
            lock (outLock)
                if (reader == null) { reader = new Thread(ReadInput) { IsBackground = true, Name = "webview2 stdin" }; reader.Start(); }
        }
        internal void Close() { lock (live) live.Remove(this); }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { filters.Add(uri); }

        public void Navigate(string uri)
        {
            var nav = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, nav);
            if (nav.Cancel) { Note("navigation to " + uri + " cancelled"); return; }
            string page = Fetch(uri);
            if (page == null) return;
            // The files the page names (scripts, styles) are asked for as a browser would.
            foreach (Match m in Regex.Matches(page, "(?:src|href)=\"([^\"#:]+)\""))
                Fetch(new Uri(new Uri(uri), m.Groups[1].Value).ToString());
        }

        // Asks the window for one file; returns its text when it was served.
        string Fetch(string uri)
        {
            if (!filters.Exists(f => uri.StartsWith(f.TrimEnd('*')))) { Note("GET " + uri + " -> not served (no filter)"); return null; }
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            WebResourceRequested?.Invoke(this, e);
            var r = e.Response;
            Note("GET " + uri + " -> " + (r == null ? "no response" : r.StatusCode + " " + r.ReasonPhrase));
            if (r == null || r.StatusCode != 200 || r.Content == null) return null;
            using (var sr = new StreamReader(r.Content, Encoding.UTF8)) return sr.ReadToEnd();
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (outLock) { Console.Out.WriteLine(webMessageAsJson); Console.Out.Flush(); }
            Show("< " + webMessageAsJson);
        }

        static void Note(string s)
        {
            lock (outLock) { Console.Error.WriteLine("webview2: " + s); Console.Error.Flush(); }
        }

        void Show(string line)
        {
            try { if (control.IsHandleCreated && !control.IsDisposed) control.BeginInvoke((Action)(() => control.Show(line))); }
            catch (InvalidOperationException) { }
        }

        static void ReadInput()
        {
            string line;
            while ((line = NextLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                CoreWebView2 to = null;
                // A line arriving before any page is up waits for one.
                for (int i = 0; i < 200 && to == null; i++)
                {
                    lock (live) to = live.Count > 0 ? live[live.Count - 1] : null;
                    if (to == null || !to.control.IsHandleCreated) { to = null; Thread.Sleep(50); }
                }
                if (to == null) { Note("no page for: " + line); continue; }
                string msg = line;
                try
                {
                    to.control.BeginInvoke((Action)(() =>
                    {
                        to.control.Show("> " + msg);
                        to.WebMessageReceived?.Invoke(to, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = msg });
                    }));
                }
                catch (InvalidOperationException) { Note("page gone for: " + msg); }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd { public int Fd; public short Events, Revents; }
        [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, UIntPtr count, int timeout);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buffer, UIntPtr count);
        static readonly byte[] bytes = new byte[4096];
        static Decoder decoder;
        static string rest = "";

        // The next line of standard input, or null at its end.
        static string NextLine()
        {
            if (decoder == null) decoder = Console.InputEncoding.GetDecoder();
            int end;
            while ((end = rest.IndexOf('\n')) < 0)
            {
                var fd = new PollFd { Fd = 0, Events = 1 /* POLLIN */ };
                int ready = poll(ref fd, (UIntPtr)1, 200);
                long n = ready > 0 ? (long)read(0, bytes, (UIntPtr)bytes.Length) : ready;
                if (ready == 0 || n < 0 && Marshal.GetLastWin32Error() == 4 /* EINTR */) continue;
                if (n <= 0) { string last = rest; rest = ""; return last.Length > 0 ? last : null; }
                var chars = new char[decoder.GetCharCount(bytes, 0, (int)n)];
                decoder.GetChars(bytes, 0, (int)n, chars, 0);
                rest += new string(chars);
            }
            string line = rest.Substring(0, end).TrimEnd('\r');
            rest = rest.Substring(end + 1);
            return line;
        }
    }
}
