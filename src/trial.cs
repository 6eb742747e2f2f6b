/*
 * Keeps the program's licence as one cached record. The record is stored in an HMAC-signed data
 * file, with a signed copy of the key's proof (the "note") in the current user's registry and a
 * signed list of gift keys already used here. Activate sends a key down one of three paths: the
 * offline gift path, reuse of the activation named in the note, or a fresh server activation; when
 * the server reports the key already in use, it asks the checker whether this PC holds it. Check
 * revalidates in the background, Release deactivates and wipes local state, and Allowed gates
 * commands on Active. Get loads the record lazily and callers mutate it under the shared lock and
 * then call Save; all network traffic goes through Call (or FakeCall when Fake is set), while
 * RealEnd and FindOnThisPc use the separate CheckerUrl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace DiskSpace
{
    // Licences.  A bought key is checked with the key server; a gift key carries its own terms.
    // Every product runs for the months it is worth, from the day it was activated here,
    // unless the key checker knows the real end date.
    internal static class Trial
    {
        public static string RegKey = @"Software\DORTATIX-DRALALIN\DiskSpacePilot";
        /// <summary>
        /// Base address that Call prefixes to paths such as "/licenses/validate",
        /// "/licenses/activate" and "/licenses/deactivate".
        /// </summary>
        public static string Server = "https://live.dodopayments.com";
        /// <summary>
        /// One key under the current user holds two values: "ku" for the used-gift list and NoteVal
        /// for the key note. With TestData the note moves to NoteTestFile and the registry copy of
        /// the used list is skipped.
        /// </summary>
        private const string UsedReg = @"Software\DortatixDralalin\DiskSpacePilot";
        private const string NoteVal = "kn";

        private class Lic
        {
            /// <summary>
            /// From and End are UTC instants and Checked is the last server validation time. End is
            /// start plus Months unless EndOk says it came from the key checker. Bad is set only by
            /// an explicit rejection in Check.
            /// </summary>
            public int Months; public DateTime From, End, Checked; public bool Bad, EndOk;
            public string Key = "", Inst = "", Plan = "", Name = "", LicId = "";
        }

        /// <summary>
        /// Captured when the class is first used. Now adds the real time elapsed since this moment
        /// to any fake time, so a faked clock still runs forward.
        /// </summary>
        private static DateTime launched = DateTime.UtcNow;
        public static bool TestData;
        public static bool Fake;
        private static DateTime? fakeNow;

        /// <summary>
        /// Re-reads the environment on every access and is true only for the exact text "1".
        /// </summary>
        public static bool TestOk { get { return Environment.GetEnvironmentVariable("DS_TRIAL_TEST") == "1"; } }

        // Lets trial-checking read as if the clock had been set to the given ISO date/time.
        public static void SetFakeNow(string iso)
        {
            DateTime t;
            // Text without a zone is taken as UTC. Unparsable text leaves any earlier fake time in
            // place, and once a fake time is set it can only be replaced, not cleared.
            if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)) fakeNow = t;
        }
        /// <summary>
        /// Example: a fake time T is set and 10 minutes have passed since launched; Now returns T +
        /// 10 minutes. Without a fake time it is plain UtcNow.
        /// </summary>
        public static DateTime Now { get { return fakeNow.HasValue ? fakeNow.Value + (DateTime.UtcNow - launched) : DateTime.UtcNow; } }

        private static readonly object lk = new object();
        private static string pcCode;
        private static Lic L;
        private static string FileName { get { return Path.Combine(App.DataDir, "license.dat"); } }
        /// <summary>
        /// The HMAC key is built from the machine GUID and the Windows user name. As a result, the
        /// licence file, used-gift list and note only verify for the same machine and user. A
        /// missing GUID just leaves that part empty.
        /// </summary>
        private static byte[] Secret
        {
            get
            {
                string g = "";
                try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) g = (k.GetValue("MachineGuid") ?? "") as string ?? ""; } catch { }
                return Encoding.UTF8.GetBytes("DSP-lic-" + g + "-" + Environment.UserName);
            }
        }
        /// <summary>
        /// Returns the Base64 HMAC-SHA256 of the text. Callers prefix "used:" or "note:" so a
        /// signature for one kind of record never verifies another kind.
        /// </summary>
        private static string Sign(string s) { using (HMACSHA256 h = new HMACSHA256(Secret)) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(s))); }

        private static string T(DateTime d) { return d.ToString("o", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns DateTime.MinValue when the text can't be parsed; callers treat that as "no
        /// date", and Ms turns it into 0.
        /// </summary>
        private static DateTime D(string s) { DateTime d; return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d) ? d : DateTime.MinValue; }

        /// <summary>
        /// Loads the file once and then returns the same cached instance, so every caller shares
        /// and mutates one object. Any failure leaves an empty record whose Key is "", which makes
        /// Has false.
        /// </summary>
        private static Lic Get()
        {
            lock (lk)
            {
                if (L != null) return L;
                L = new Lic();
                try
                {
                    if (!File.Exists(FileName)) return L;
                    string[] lines = File.ReadAllLines(FileName);
                    if (lines.Length < 2) return L;
                    string body = Encoding.UTF8.GetString(Convert.FromBase64String(lines[0]));
                    // A signature that doesn't match (file edited, or copied from another machine
                    // or user) yields an empty record rather than an error.
                    if (Sign(body) != lines[1]) { App.Log("licence: note changed by hand - ignored"); return L; }
                    string[] f = body.Split('\n');
                    L.Key = f[0]; L.Inst = f[1]; L.Plan = f[2]; L.Name = f[3];
                    // A body with fewer than nine fields throws on indexing and the catch resets
                    // the record. A body with fewer than eleven fields loads with LicId empty and
                    // EndOk false.
                    int.TryParse(f[4], out L.Months); L.From = D(f[5]); L.End = D(f[6]); L.Checked = D(f[7]); L.Bad = f[8] == "1";
                    if (f.Length > 10) { L.LicId = f[9]; L.EndOk = f[10] == "1"; }
                }
                catch (Exception er) { App.Log("licence read: " + er.Message); L = new Lic(); }
                return L;
            }
        }
        /// <summary>
        /// Writes whatever Get currently caches, in the eleven-field order Get reads. Callers
        /// therefore change Get() under the lock first and then call Save. Write failures are only
        /// logged.
        /// </summary>
        private static void Save()
        {
            lock (lk)
            {
                try
                {
                    Lic v = Get();
                    string body = string.Join("\n", new string[] { v.Key, v.Inst, v.Plan, v.Name, v.Months.ToString(), T(v.From), T(v.End), T(v.Checked), (v.Bad ? "1" : "0"), (v.LicId ?? ""), (v.EndOk ? "1" : "0") });
                    Directory.CreateDirectory(App.DataDir);
                    File.WriteAllLines(FileName, new string[] { Convert.ToBase64String(Encoding.UTF8.GetBytes(body)), Sign(body) });
                }
                catch (Exception er) { App.Log("licence save: " + er.Message); }
            }
        }

        // ── which gift keys have already been used on THIS PC ──
        private static string UsedFile { get { return Path.Combine(App.DataDir, "keys-used.dat"); } }
        /// <summary>
        /// Each store holds one record: a comma list of gift ids, "|", then its signature. The ids
        /// from every source that verifies are merged case-insensitively. A record that fails to
        /// verify, or has nothing before the bar, is skipped silently.
        /// </summary>
        private static HashSet<string> UsedGifts()
        {
            HashSet<string> s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> add = delegate(string rec)
            {
                if (string.IsNullOrEmpty(rec)) return;
                int b = rec.LastIndexOf('|'); if (b < 1) return;
                string body = rec.Substring(0, b);
                if (Sign("used:" + body) != rec.Substring(b + 1)) return;
                foreach (string g in body.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) s.Add(g);
            };
            if (!TestData) try { using (RegistryKey r = Registry.CurrentUser.OpenSubKey(UsedReg))
            {
                if (r != null) add(r.GetValue("ku") as string);
            } } catch { }
            // Unlike the registry read, the file copy is read even with TestData set, so tests see
            // only the file.
            try { if (File.Exists(UsedFile)) add(File.ReadAllText(UsedFile).Trim()); } catch { }
            return s;
        }
        /// <summary>
        /// Rewrites both the registry and the file with the full merged set, so deleting one copy
        /// doesn't forget a gift the other still lists. The signature covers whatever order the set
        /// produces.
        /// </summary>
        private static void AddUsedGift(string gid)
        {
            HashSet<string> s = UsedGifts(); s.Add(gid);
            string body = string.Join(",", s.ToArray());
            string rec = body + "|" + Sign("used:" + body);
            if (!TestData) try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UsedReg)) k.SetValue("ku", rec); } catch (Exception er) { App.Log("used keys (registry): " + er.Message); }
            try { Directory.CreateDirectory(App.DataDir); File.WriteAllText(UsedFile, rec); } catch (Exception er) { App.Log("used keys (file): " + er.Message); }
        }

        // ── the NOTE: a copy of the in-use key's proof and End date, kept in THIS user's registry ──
        private static string NoteTestFile { get { return App.DataDir.TrimEnd('\\') + "-keynote.dat"; } }
        /// <summary>
        /// Only a SHA-256 fingerprint of the upper-cased key goes into the note. Activate compares
        /// Fp(key) with note[0], so the same key typed in another case still matches.
        /// </summary>
        private static string Fp(string key) { using (SHA256 h = SHA256.Create()) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes("dsp-key:" + (key ?? "").ToUpperInvariant()))); }
        /// <summary>
        /// Returns the note's fields in WriteNote's order: fingerprint, instance, licence id, plan,
        /// name, months, from, end, endOk. It returns null when the note is missing, signed for
        /// another machine or user, not Base64, or has fewer than nine fields.
        /// </summary>
        private static string[] ReadNote()
        {
            string r = null;
            try { if (TestData) { if (File.Exists(NoteTestFile)) r = File.ReadAllText(NoteTestFile).Trim(); } else { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UsedReg)) if (k != null) r = k.GetValue(NoteVal) as string; } } catch { }
            if (string.IsNullOrEmpty(r)) return null;
            int b = r.LastIndexOf('|'); if (b < 1) return null;
            string body = r.Substring(0, b); if (Sign("note:" + body) != r.Substring(b + 1)) { App.Log("licence: the PC's key note doesn't belong to this PC - ignored"); return null; }
            try { string[] f = Encoding.UTF8.GetString(Convert.FromBase64String(body)).Split('\n'); return f.Length >= 9 ? f : null; } catch { return null; }
        }
        private static void WriteNote(Lic l)
        {
            // The fields are Base64-encoded before signing, so the newlines between them can't
            // collide with the "|" that separates body and signature.
            string body = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", new string[] { Fp(l.Key), l.Inst, (l.LicId ?? ""), l.Plan, l.Name, l.Months.ToString(), T(l.From), T(l.End), (l.EndOk ? "1" : "0") })));
            string r = body + "|" + Sign("note:" + body);
            try { if (TestData) File.WriteAllText(NoteTestFile, r); else { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UsedReg)) k.SetValue(NoteVal, r); } }
            catch (Exception er) { App.Log("licence note: " + er.Message); }
        }
        private static void ForgetNote()
        {
            // Removes only the note; the used-gift list and the licence file are left alone.
            try { if (TestData) { if (File.Exists(NoteTestFile)) File.Delete(NoteTestFile); }
                  else using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UsedReg, true)) if (k != null && k.GetValue(NoteVal) != null) k.DeleteValue(NoteVal, false); }
            catch { }
        }

        // Asks the key checker for the key's real end date.
        private static bool RealEnd(string key, string licId, out DateTime end)
        {
            end = DateTime.MinValue;
            // With Fake set, no checker address, or no licence id, it returns false without any
            // network call, and end stays MinValue.
            if (Fake || string.IsNullOrEmpty(CheckerUrl) || string.IsNullOrEmpty(licId)) return false;
            try
            {
                // OR-ing adds TLS 1.2 to the process-wide protocol set without removing the
                // protocols already enabled.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(CheckerUrl);
                r.Method = "POST"; r.ContentType = "application/json"; r.Accept = "application/json";
                r.Timeout = 12000; r.UserAgent = "DiskSpacePilot/1.0.0";
                // Esc yields complete JSON string literals, quotes included, so both values can be
                // spliced into the body directly.
                byte[] body = Encoding.UTF8.GetBytes("{\"key\":" + Esc(key) + ",\"id\":" + Esc(licId) + "}");
                r.ContentLength = body.Length;
                using (Stream s = r.GetRequestStream()) s.Write(body, 0, body.Length);
                string reply;
                using (HttpWebResponse rp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(rp.GetResponseStream())) reply = sr.ReadToEnd();
                Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reply);
                // Success needs an expires_at that parses. A missing, null or unreadable value, or
                // any exception, gives false, and the caller keeps its estimated End.
                if (d == null || !d.ContainsKey("expires_at") || d["expires_at"] == null) return false;
                end = D(string.Concat(d["expires_at"]));
                return end > DateTime.MinValue;
            }
            catch (Exception er) { App.Log("key checker: " + er.Message); return false; }
        }

        // A short code for this PC, made from its machine id.
        public static string PcCode
        {
            get
            {
                // Computed once per process; later reads return the cached code.
                if (pcCode != null) return pcCode;
                string env = TestData ? Environment.GetEnvironmentVariable("DS_PC_CODE") : null;
                // The DS_PC_CODE override is only read with TestData set, and only accepted if it
                // is exactly 12 hex digits, which are upper-cased.
                if (!string.IsNullOrEmpty(env) && Regex.IsMatch(env, "^[0-9A-Fa-f]{12}$")) return pcCode = env.ToUpperInvariant();
                string g = "";
                // Reads the 64-bit registry view explicitly, while Secret uses the default view.
                try { using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) g = k.GetValue("MachineGuid") as string ?? ""; } catch { }
                if (g.Length == 0) g = Environment.MachineName;
                // The code is the first 12 hex characters (6 bytes) of SHA-256 over "dsp-pc:" and
                // the lower-cased machine GUID. When no GUID can be read, the machine name is used
                // instead.
                using (SHA256 h = SHA256.Create()) pcCode = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes("dsp-pc:" + g.ToLowerInvariant()))).Replace("-", "").Substring(0, 12);
                return pcCode;
            }
        }
        /// <summary>
        /// Sent as the instance name on activation, so the checker can match this PC's instance by
        /// its code.
        /// </summary>
        private static string InstName { get { return Environment.MachineName + " - " + PcCode + " - Disk Space Pilot"; } }
        /// <summary>
        /// Sent as "legacy" in the find request, so instances named in this form without a code can
        /// also be matched.
        /// </summary>
        private static string OldInstName { get { return Environment.MachineName + " - Disk Space Pilot"; } }

        public static bool Has { get { return Get().Key.Length > 0; } }
        /// <summary>
        /// Needs a key, no explicit rejection, and Now before End. A lifetime gift passes for 100
        /// years, and a faked clock moves the end check too.
        /// </summary>
        public static bool Active { get { Lic v = Get(); return v.Key.Length > 0 && !v.Bad && Now < v.End; } }
        public static bool Over { get { return !Active; } }
        public static void Touch() { }

        /// <summary>
        /// Unix milliseconds for the Settings page: one second after the epoch gives 1000, and
        /// MinValue gives 0.
        /// </summary>
        private static long Ms(DateTime t) { return t > DateTime.MinValue ? (long)(t - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds : 0; }

        // For the Settings page.
        public static object Info()
        {
            Lic v = Get();
            // "new" means no key at all; "over" covers both an ended and a rejected key.
            string state = !Has ? "new" : (Active ? "on" : "over");
            return new {
                state,
                start = Ms(v.From),
                end = Ms(v.End),
                now = Ms(Now),
                over = !Active,
                plan = v.Plan,
                months = v.Months,
                name = v.Name,
                key = Mask(v.Key)
            };
        }

        private static string Mask(string k)
        {
            // Keys of eight characters or fewer are shown whole. "ABCD-1234-WXYZ" (14 characters)
            // shows as "ABCD…WXYZ".
            if (k.Length <= 8) return k;
            return k.Substring(0, 4) + "…" + k.Substring(k.Length - 4);
        }

        // How many months a product runs for.  Read from the product's name.
        private static int MonthsOf(string product)
        {
            // Works on the lower-cased product name. "Disk Space Pilot - 3 Months" matches the
            // first pattern and gives 3; "… - 1 Year" matches the second and gives 12; "0 months"
            // is raised to 1. Names with no count give 12.
            string n = (product ?? "").ToLowerInvariant();
            Match m = Regex.Match(n, @"(\d+)\s*(month|mo\b)");
            if (m.Success) return Math.Max(1, int.Parse(m.Groups[1].Value));
            m = Regex.Match(n, @"(\d+)\s*year");
            if (m.Success) return 12 * Math.Max(1, int.Parse(m.Groups[1].Value));
            if (n.Contains("year") || n.Contains("annual")) return 12;
            return 12;
        }
        private static string PlanName(int months)
        {
            // 12 gives "1 year", 24 gives "2 years", 3 gives "3 months" and 1 gives "1 month".
            // Multiples of twelve always read in years.
            if (months % 12 == 0) { int y = months / 12; return y + (months == 12 ? " year" : " years"); }
            return months + (months == 1 ? " month" : " months");
        }

        /// <summary>
        /// Public, so it can be replaced. An empty value turns off both RealEnd and the
        /// FindOnThisPc network lookup.
        /// </summary>
        public static string CheckerUrl = "https://key-checker.example";

        // The product IDs the checker knows, and the months each one is worth.
        // 0 means the product is unknown here and the real end date decides on its own.
        private static int MonthsOfProduct(string pid)
        {
            // Used only by ReuseOnThisPc. An exact product id gives its months; anything else
            // gives 0, and the caller then estimates from the end date.
            if (pid == "pdt_PRODUCT_ID_3M") return 3;
            if (pid == "pdt_PRODUCT_ID_6M") return 6;
            if (pid == "pdt_PRODUCT_ID_12M") return 12;
            return 0;
        }

        // Find this PC's activation on the checker, so the key isn't activated a second time.
        private static Dictionary<string, object> FindOnThisPc(string key)
        {
            if (Fake)
            {
                // Only keys starting with TEST-FULLHERE get a canned record, created 12 days ago
                // and ending in 80 days. FakeCall answers every TEST-FULL activation with 422, so
                // these keys reach this lookup.
                if (!key.ToUpperInvariant().StartsWith("TEST-FULLHERE")) return null;
                return new Dictionary<string, object> { { "instance_id", "lki_here" }, { "license_key_id", "lic_test" }, { "expires_at", T(Now.AddDays(80)) }, { "product_id", "pdt_PRODUCT_ID_3M" }, { "created_at", T(Now.AddDays(-12)) } };
            }
            if (string.IsNullOrEmpty(CheckerUrl)) return null;
            try
            {
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(CheckerUrl);
                r.Method = "POST"; r.ContentType = "application/json"; r.Accept = "application/json";
                r.Timeout = 20000; r.UserAgent = "DiskSpacePilot/1.0.0";
                byte[] body = Encoding.UTF8.GetBytes("{\"op\":\"find\",\"key\":" + Esc(key) + ",\"pc\":" + Esc(PcCode) + ",\"legacy\":" + Esc(OldInstName) + "}");
                r.ContentLength = body.Length;
                using (Stream s = r.GetRequestStream()) s.Write(body, 0, body.Length);
                string reply;
                using (HttpWebResponse rp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(rp.GetResponseStream())) reply = sr.ReadToEnd();
                Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reply);
                // Any reply without an instance_id starting with "lki_" counts as not found, like
                // every network or parse failure here.
                return d != null && d.ContainsKey("instance_id") && string.Concat(d["instance_id"]).StartsWith("lki_") ? d : null;
            }
            catch (WebException er) { HttpWebResponse rr = er.Response as HttpWebResponse; App.Log("key checker (find): " + (rr != null ? ((int)rr.StatusCode).ToString() : er.Status.ToString())); return null; }
            catch (Exception er) { App.Log("key checker (find): " + er.Message); return null; }
        }
        /// <summary>
        /// Returns null when this PC's activation was found, validated and adopted, otherwise a
        /// short reason. Activate only tests for null.
        /// </summary>
        private static string ReuseOnThisPc(string key)
        {
            Dictionary<string, object> d = FindOnThisPc(key);
            if (d == null) return "not here";
            string inst = string.Concat(d["instance_id"]);
            string info; int code = Call("/licenses/validate", "{\"license_key\":" + Esc(key) + ",\"license_key_instance_id\":" + Esc(inst) + "}", out info);
            // The found instance must pass the store's validate call before it is trusted; any
            // non-2xx status or a reply without "valid":true rejects it.
            if (code < 200 || code >= 300 || !info.Replace(" ", "").Contains("\"valid\":true")) return "not valid";
            DateTime start = d.ContainsKey("created_at") && d["created_at"] != null ? D(string.Concat(d["created_at"])) : Now;
            // A creation time that can't be read, or lies more than a day ahead of Now, is
            // replaced by Now.
            if (!(start > DateTime.MinValue) || start > Now.AddDays(1)) start = Now;
            DateTime endTs = d.ContainsKey("expires_at") && d["expires_at"] != null ? D(string.Concat(d["expires_at"])) : DateTime.MinValue;
            int months = MonthsOfProduct(d.ContainsKey("product_id") ? string.Concat(d["product_id"]) : "");
            // Estimate when the product id is unknown: an end 91 days after start gives 91 / 30.4
            // = 2.99, which rounds to 3 months. With no usable end date it falls back to 12.
            if (months == 0) months = endTs > start ? Math.Max(1, (int)Math.Round((endTs - start).TotalDays / 30.4)) : 12;
            lock (lk)
            {
                Lic v = Get();
                v.Key = key; v.Inst = inst; v.LicId = d.ContainsKey("license_key_id") ? string.Concat(d["license_key_id"]) : ""; v.Months = months;
                v.Plan = PlanName(months); v.Name = "";
                // The checker's end date wins when present; otherwise End is start plus months.
                // EndOk records which of the two was used.
                v.From = start; v.End = endTs > DateTime.MinValue ? endTs : start.AddMonths(months);
                v.EndOk = endTs > DateTime.MinValue; v.Checked = Now; v.Bad = false;
            }
            // Writing the note means the next Activate with this key takes the note path and
            // validates this instance, instead of starting a new activation.
            Save(); WriteNote(Get());
            App.Log("licence: the key is already active on THIS PC (found by its PC code) - its activation reused");
            return null;
        }

        /// <summary>
        /// Returns the HTTP status, with the body in reply even for error statuses. It returns 0
        /// when no response arrived (timeout, DNS, TLS) or on any other exception. Activate, Check
        /// and Release all read 0 as "server unreachable".
        /// </summary>
        private static int Call(string path, string json, out string reply)
        {
            reply = "";
            if (Fake) return FakeCall(path, json, out reply);
            try
            {
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Server + path);
                r.Method = "POST"; r.ContentType = "application/json"; r.Accept = "application/json";
                r.Timeout = 15000; r.UserAgent = "DiskSpacePilot/1.0.0";
                byte[] body = Encoding.UTF8.GetBytes(json);
                r.ContentLength = body.Length;
                using (Stream s = r.GetRequestStream()) s.Write(body, 0, body.Length);
                using (HttpWebResponse rp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(rp.GetResponseStream()))
                {
                    reply = sr.ReadToEnd();
                    return (int)rp.StatusCode;
                }
            }
            catch (WebException er)
            {
                HttpWebResponse rr = er.Response as HttpWebResponse;
                if (rr == null) { App.Log("licence: " + er.Status); return 0; }
                try { using (StreamReader sr = new StreamReader(rr.GetResponseStream())) reply = sr.ReadToEnd(); } catch { }
                return (int)rr.StatusCode;
            }
            catch (Exception er) { App.Log("licence: " + er.Message); return 0; }
        }

        // Test answers for keys starting with TEST-.
        private static int FakeCall(string path, string json, out string reply)
        {
            reply = "";
            // Reads license_key from the request JSON; the checks below run in order, so the first
            // matching prefix decides.
            Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            string key = (d.ContainsKey("license_key") ? string.Concat(d["license_key"]) : "").ToUpperInvariant();
            // Non-TEST keys give 404. TEST-FULL gives 422 on activate but passes through to
            // validate. TEST-OFF gives 403 on every path.
            if (!key.StartsWith("TEST-")) return 404;
            if (key.StartsWith("TEST-FULL") && path.EndsWith("activate")) return 422;
            if (key.StartsWith("TEST-OFF")) return 403;
            if (path.EndsWith("activate"))
            {
                // The product name is picked so MonthsOf yields 3 for TEST-3M, 6 for TEST-6M and
                // 12 for every other test key.
                string product = key.StartsWith("TEST-3M") ? "Disk Space Pilot - 3 Months" : (key.StartsWith("TEST-6M") ? "Disk Space Pilot - 6 Months" : "Disk Space Pilot - 1 Year");
                reply = new JavaScriptSerializer().Serialize(new {
                    id = "lki_test123",
                    license_key_id = "lic_test",
                    created_at = T(Now),
                    customer = new { name = "Test Buyer", email = "x" },
                    product = new { product_id = "pdt_test", name = product }
                });
                return 201;
            }
            if (path.EndsWith("validate"))
            {
                // Any test key containing "END" validates as false, and every other test key
                // validates as true.
                reply = "{\"valid\":" + (key.Contains("END") ? "false" : "true") + "}";
                return 200;
            }
            return 200;
        }

        /// <summary>
        /// Returns a quoted JSON string literal; null becomes the literal for an empty string.
        /// </summary>
        private static string Esc(string s) { return new JavaScriptSerializer().Serialize(s ?? ""); }
        /// <summary>
        /// Strips every whitespace character, inner ones included, so a key pasted across lines
        /// joins up: "AB CD\n12" becomes "ABCD12".
        /// </summary>
        private static string KeyOf(string text) { return Regex.Replace((text ?? "").Trim(), @"\s+", ""); }

        // Sign in with a key.  Returns null on success, otherwise the words the screen should show.
        public static string Activate(string text)
        {
            string key = KeyOf(text);
            if (key.Length < 6) return "Please paste the whole key from your email.";

            // A GIFT key works with no internet: it names its own end date.
            DiskSpaceTrial.TrialCore.GiftKey g = DiskSpaceTrial.TrialCore.ReadGift(key);
            // A non-null result is treated as a gift key, and none of the server paths below run
            // for it.
            if (g != null)
            {
                DateTime now0 = Now;
                // The key is refused once Now is more than 31 days past g.Issued, using the
                // possibly faked clock.
                if (now0 > g.Issued.AddDays(31)) return "This gift key is too old - it had to be used within 30 days of being made. Please ask Dortatix for a new one.";
                // The id becomes eight upper-case hex digits, e.g. 255 gives "000000FF". It is
                // used in the used-gift list and as the "gift-" instance marker.
                string gid = g.Id.ToString("X8");
                bool counts = g.Days > 0 || g.Months > 0;   // a TRIAL (days>0) or a ONE-TIME gift (months>0) is used once and finished - a LIFETIME gift (months 0) may come back
                // Lifetime gifts (Days 0 and Months 0) are never recorded or checked, so they can
                // be entered again at any time.
                if (counts && UsedGifts().Contains(gid))
                {
                    // If THIS key is already in use on this PC (the active
                    // record carries its id), don't say "already used".
                    Lic cur = Get();
                    // Re-entering the gift that is already active here succeeds without changing
                    // or re-saving anything.
                    if (cur.Inst == "gift-" + gid && Active) return null;
                    // Reaching here with Days of zero or less means a one-time gift with months,
                    // since counts was true.
                    if (g.Days <= 0) return "This key was already used on this PC. Please ask Dortatix for a new one.";
                    return "This trial key was already used on this PC. To keep using Disk Space Pilot, buy a key on keyshop.example.";
                }
                lock (lk)
                {
                    Lic v = Get();
                    v.Key = key;
                    v.Inst = "gift-" + gid;
                    v.Months = g.Months;
                    // Examples: Days 14 gives "14-day trial"; Days 0 with Months 0 gives
                    // "Lifetime"; Months 6 gives "6 months". Days take priority over Months
                    // everywhere below.
                    v.Plan = g.Days > 0 ? g.Days + "-day trial" : (g.Months == 0 ? "Lifetime" : PlanName(g.Months));
                    v.Name = g.Days > 0 ? "Trial key" : "Gift key";
                    v.From = now0;
                    // A lifetime gift ends 100 years from now, so Active stays true in practice.
                    v.End = g.Days > 0 ? now0.AddDays(g.Days) : (g.Months == 0 ? now0.AddYears(100) : now0.AddMonths(g.Months));
                    v.Checked = now0; v.Bad = false;
                }
                // The gift is recorded as used before Save. A failed Save still leaves it marked,
                // and the note is not touched on this path.
                if (counts) AddUsedGift(gid);
                Save();
                App.Log("licence: gift key activated, " + (g.Days > 0 ? g.Days + "-day trial" : (g.Months == 0 ? "lifetime" : PlanName(g.Months))));
                return null;
            }

            // The same key as before: no new activation (it can only be
            // activated a few times).  If it's missing on the server but still due, try a fresh activation below.
            string[] note = ReadNote();
            // This path runs only when the note's fingerprint matches this key and names an
            // instance. It reuses that instance instead of spending another activation.
            if (note != null && note[0] == Fp(key) && note[1].Length > 0)
            {
                string info; int code = Call("/licenses/validate", "{\"license_key\":" + Esc(key) + ",\"license_key_instance_id\":" + Esc(note[1]) + "}", out info);
                // No connection stops here with an error rather than trying a fresh activation.
                // Any other failure falls through to the activate call below.
                if (code == 0) return "Can't reach the key server. Please check the internet connection and try again.";
                if (code >= 200 && code < 300 && info.Replace(" ", "").Contains("\"valid\":true"))
                {
                    // Months come from the note; text that can't be parsed leaves 0.
                    int m; int.TryParse(note[5], out m);
                    lock (lk)
                    {
                        Lic v = Get();
                        v.Key = key; v.Inst = note[1]; v.LicId = note[2]; v.Plan = note[3]; v.Name = note[4]; v.Months = m;
                        v.From = D(note[6]); v.End = D(note[7]); v.EndOk = note[8] == "1";
                        v.Checked = Now; v.Bad = false;
                    }
                    Lic nl = Get();
                    DateTime realEnd;
                    // Only asks the checker when the noted end is still an estimate; a success
                    // replaces End and sets EndOk.
                    if (!nl.EndOk && RealEnd(key, nl.LicId, out realEnd)) { lock (lk) { nl.End = realEnd; nl.EndOk = true; } }
                    Save();
                    WriteNote(Get());
                    App.Log("licence: the same key again on this PC - its activation reused");
                    return null;
                }
            }
            // The instance name carries this PC's code, which FindOnThisPc later relies on to
            // recognise the activation.
            string info2; int c = Call("/licenses/activate", "{\"license_key\":" + Esc(key) + ",\"name\":" + Esc(InstName) + "}", out info2);
            if (c == 0) return "Can't reach the key server. Please check the internet connection and try again.";
            if (c == 404) return "That key doesn't exist. Please copy it again from your email - every letter.";
            if (c == 403) return "This key isn't active any more (it has ended or was turned off). You can buy a new key on keyshop.example.";
            if (c == 422)
            {
                // "This key is already in use" - it may be THIS PC's own activation,
                // so ask the checker who holds it first.
                if (ReuseOnThisPc(key) != null) return "This key is already in use on another PC. On that PC open your profile and press \"Move to another PC\" first.";
                return null;
            }
            if (c < 200 || c >= 300) return "The key server said no (" + c + "). Please try again in a minute.";
            try
            {
                // A reply that isn't a JSON object, or a field of an unexpected type, lands in the
                // catch and shows the "couldn't be read" message.
                Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(info2);
                Dictionary<string, object> pr = d.ContainsKey("product") ? d["product"] as Dictionary<string, object> : null;
                Dictionary<string, object> cu = d.ContainsKey("customer") ? d["customer"] as Dictionary<string, object> : null;
                string product = pr != null && pr.ContainsKey("name") ? string.Concat(pr["name"]) : "";
                // Months come from the product name: "… - 6 Months" gives End = start + 6 months
                // until RealEnd supplies the checker's date.
                int months = MonthsOf(product);
                DateTime start = d.ContainsKey("created_at") ? D(string.Concat(d["created_at"])) : Now;
                // Same clamp as in ReuseOnThisPc: an unreadable or far-future creation time
                // becomes Now.
                if (!(start > DateTime.MinValue) || start > Now.AddDays(1)) start = Now;
                string licId = d.ContainsKey("license_key_id") ? string.Concat(d["license_key_id"]) : "";
                lock (lk)
                {
                    Lic v = Get();
                    v.Key = key;
                    v.Inst = d.ContainsKey("id") ? string.Concat(d["id"]) : "";
                    v.LicId = licId;
                    v.Months = months;
                    v.Plan = PlanName(months);
                    v.Name = cu != null && cu.ContainsKey("name") ? string.Concat(cu["name"]) : "";
                    v.From = start;
                    v.End = start.AddMonths(months);
                    v.EndOk = false; v.Checked = Now; v.Bad = false;
                }
                DateTime realEnd;
                if (RealEnd(key, licId, out realEnd)) lock (lk) { Lic nv = Get(); nv.End = realEnd; nv.EndOk = true; }
                Save();
                WriteNote(Get());
                // The log names the estimated plan length even when the checker supplied the end
                // date.
                App.Log("licence: activated, " + PlanName(months) + (Get().EndOk ? " (real end date from the key checker)" : ""));
                return null;
            }
            catch (Exception er) { App.Log("licence reply: " + er.Message); return "The key server's answer couldn't be read. Please try again."; }
        }

        // Check with the key server in the background.  Only an explicit "no" turns it off.  Lost internet does not.
        // Returns true if the key wasn't confirmed as valid.
        public static bool Check(bool force)
        {
            Lic v = Get();
            // Returns false, which does not mean "unconfirmed", for no key, an already rejected
            // key, a gift key, or (below) a check within the last six hours unless forced.
            if (v.Key.Length == 0 || v.Bad) return false;
            // A GIFT key is not a store key: its end date is inside its own code.
            if (v.Inst.StartsWith("gift-")) return false;

            if (!force && (Now - v.Checked).TotalHours < 6) return false;

            // The instance id is sent only when one is known.
            string info; int code = Call("/licenses/validate", "{\"license_key\":" + Esc(v.Key) + (v.Inst.Length > 0 ? ",\"license_key_instance_id\":" + Esc(v.Inst) : "") + "}", out info);
            // No connection leaves Checked unchanged, so the next call tries again rather than
            // waiting six hours.
            if (code == 0) return false;                    // no internet - carry on with what we have
            bool valid = code >= 200 && code < 300 && info.Replace(" ", "").Contains("\"valid\":true");
            lock (lk)
            {
                v.Checked = Now;
                // Only 200 with a non-valid answer, 404 or 403 mark the key Bad. Other failures,
                // such as a 500, leave it usable but still return true.
                if (!valid && (code == 200 || code == 404 || code == 403)) v.Bad = true;
            }

            DateTime realEnd;
            // The checker is asked only after a positive validation and only while End is still an
            // estimate. The note is rewritten then, so a later Activate restores the real date.
            if (valid && !v.EndOk && RealEnd(v.Key, v.LicId, out realEnd))
            {
                lock (lk) { v.End = realEnd; v.EndOk = true; }
                WriteNote(v);
            }

            // Saved even when nothing else changed, so the new Checked time persists and the
            // six-hour window restarts.
            Save();
            return !valid;
        }

        // Let this licence go on this PC, so it can be used again elsewhere.
        // Returns an error message or null.
        public static string Release()
        {
            // With no key there is nothing to release and it reports success.
            Lic v = Get();
            if (v.Key.Length == 0) return null;
            // Gift keys and records without an instance are not sent to the server and count as
            // 200.
            string info; int code = v.Inst.Length > 0 && !v.Inst.StartsWith("gift-") ? Call("/licenses/deactivate", "{\"license_key\":" + Esc(v.Key) + ",\"license_key_instance_id\":" + Esc(v.Inst) + "}", out info) : 200;
            // Only an unreachable server stops the release. Any status, including an error, still
            // clears the local record.
            if (code == 0) return "Can't reach the key server. Please check the internet connection and try again.";
            // The cached record, licence file and note are all cleared. The used-gift list is
            // kept, so a released trial or one-time gift still can't be used again here.
            lock (lk) L = new Lic();
            try { File.Delete(FileName); } catch { }
            ForgetNote();
            App.Log("licence: released from this PC (" + code + ")");
            return null;
        }

        // The commands that need an active licence.
        private static readonly HashSet<string> Paid = new HashSet<string> { "deepBrowsers", "deepWu", "deepRestore", "junkClean", "browserClean", "tempClean", "recycle", "move", "privClear", "privShield", "privStop", "startSet", "appUninstall", "appForce", "appDelete", "appDelayDelete", "storeRemove", "tempOpen", "appOpen", "locate", "regOpen", "keep", "unkeep", "privAuto", "hunterShortcut", "browserClose", "appPickFolder", "leftForget", "dupeRecycle", "dupeSimRecycle", "dupeEmpRecycle" };
        /// <summary>
        /// Commands outside the paid set are always allowed. Names are compared exactly, case
        /// included, because the set uses the default comparer.
        /// </summary>
        public static bool Allowed(string cmd) { return Active || !Paid.Contains(cmd); }
    }
}
