using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

// One program at a time: Mono's X11 layer loops or stalls when another process's window, lying
// under the pointer, goes away while this one's window opens or closes.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DiskSpace.Tests
{
    // The program run as a user starts it: under Mono, the page's side of the conversation on
    // standard input, the replies read from standard output.
    internal sealed class ProgramRun : IDisposable
    {
        readonly Process p;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        readonly StringBuilder err = new StringBuilder();

        public ProgramRun(params string[] args) : this(null, null, args) { }

        // env: variables set for the program (null removes one), such as a HOME of the test's own;
        // dir: the folder it starts in.
        public ProgramRun(IDictionary<string, string> env, string dir, params string[] args)
        {
            string exe = new Uri(typeof(DiskSpace.MainForm).Assembly.CodeBase).LocalPath;
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (dir != null) psi.WorkingDirectory = dir;
            if (env != null)
                foreach (var kv in env)
                    if (kv.Value == null) psi.EnvironmentVariables.Remove(kv.Key); else psi.EnvironmentVariables[kv.Key] = kv.Value;
            p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
        }

        public string Errors { get { lock (err) return err.ToString(); } }

        public void Say(string line) { p.StandardInput.WriteLine(line); p.StandardInput.Flush(); }

        // Sends one message as the page does and waits for the first reply of that type.
        public Dictionary<string, object> Ask(object msg, string type)
        {
            Say(new JavaScriptSerializer().Serialize(msg));
            return Reply(type);
        }

        // The first reply of this type; it fails with the program's notes when none came in time.
        public Dictionary<string, object> Reply(string type, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            string line;
            while (DateTime.Now < until)
            {
                // A program that ended has nothing more to say.
                if (!lines.TryTake(out line, 200)) { if (p.HasExited && p.WaitForExit(5000) && lines.Count == 0) break; continue; }
                Dictionary<string, object> m;
                try { m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line); } catch { continue; }
                if (m != null && m.ContainsKey("type") && (string)m["type"] == type) return m;
            }
            throw new TimeoutException("no " + type + " reply; the stand-in noted:\n" + Errors);
        }

        // Waits until the stand-in noted a line holding this text.
        public bool Noted(string text, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until) { if (Errors.Contains(text)) return true; System.Threading.Thread.Sleep(100); }
            return false;
        }

        // The exit code, once the program ended by itself.
        public int Exit(int seconds = 60)
        {
            if (!p.WaitForExit(seconds * 1000)) { p.Kill(); return int.MinValue; }
            p.WaitForExit();
            return p.ExitCode;
        }

        public void Dispose()
        {
            try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { }
            p.Dispose();
        }

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "dsp-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
