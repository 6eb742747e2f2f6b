/*
 * Shows one page from the program's embedded "fx/" resources in a WebView2 by serving every
 * request to a local-only host. On Load it checks that the page exists, creates the WebView2
 * environment in the given data folder, hooks the request, navigation and message handlers, and
 * only then navigates. Any failure there is logged, sets Failed and closes the window. Messages
 * from the page reach Message as dictionaries, and Send posts objects back as JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DiskSpace
{
    // A small window (welcome, update, remove) showing the page fx/<page> in a WebView2, served
    // from the program's resources as the main window serves ui/.
    internal class FxWindow : Form
    {
        const string Host = "https://fx.diskspace.local/";
        readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly string page, dataFolder;
        // Each message of the page, on the UI thread.
        public event Action<Dictionary<string, object>> Message;
        // Set when WebView2 or the page could not come up; the window then closes.
        public bool Failed;

        public FxWindow(string page, string title, int width, int height, string userDataFolder)
        {
            this.page = page; dataFolder = userDataFolder;
            Text = title;
            ClientSize = new Size(width, height);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(web);
            Load += async delegate
            {
                try
                {
                    if (!Fx.Has(page)) throw new FileNotFoundException("fx/" + page);
                    await web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, dataFolder));
                    var core = web.CoreWebView2;
                    // Without this filter, requests to the host would never reach
                    // WebResourceRequested and nothing would load.
                    core.AddWebResourceRequestedFilter(Host + "*", CoreWebView2WebResourceContext.All);
                    core.WebResourceRequested += (s, e) =>
                    {
                        var p = e.Request.Uri.Substring(Host.Length).Split('?')[0];
                        Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("fx/" + p);
                        // A missing resource gets an empty 404; a found one is returned with the
                        // content type that MainForm.Mime gives for its name.
                        e.Response = st == null
                            ? core.Environment.CreateWebResourceResponse(null, 404, "Not found", "")
                            : core.Environment.CreateWebResourceResponse(st, 200, "OK", "Content-Type: " + MainForm.Mime(p));
                    };
                    // Any navigation off the host is cancelled and handed to Win.OpenUrl instead.
                    core.NavigationStarting += (s, e) => { if (!e.Uri.StartsWith(Host)) { e.Cancel = true; Win.OpenUrl(e.Uri); } };
                    core.WebMessageReceived += (s, e) =>
                    {
                        // Bad JSON or an exception in a handler is only logged, so one broken
                        // message cannot stop later ones.
                        try { if (Message != null) Message(json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson)); }
                        catch (Exception x) { App.Log("fx msg: " + x.Message); }
                    };
                    core.Navigate(Host + page);
                }
                catch (Exception ex) { App.Log("fx " + page + ": " + ex.Message); Failed = true; Close(); }
            };
        }

        public void Send(object o)
        {
            // Until the core exists, which is after Load has finished, nothing is sent; errors
            // while posting are dropped.
            try { if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(o)); }
            catch { }
        }
    }
}
