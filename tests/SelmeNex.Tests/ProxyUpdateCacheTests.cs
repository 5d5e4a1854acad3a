/*
 * Checks three paths through the program's local server and web view: a config saved for a URL
 * through /replayApi is applied when the web view goes there and starts the update download it
 * names; a proxy's 407 opens the proxy form, and the credentials typed there let the resent
 * download through; and cookies and website data that a page left behind are gone after the
 * cleaner's first clean. Each test starts a ProgramRun, waits for the start page and finishes with
 * End, which also waits for port 8886 to be released. LocalServer serves the update bytes and,
 * when it acts as a proxy, records every Proxy-Authorization header it receives.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SelmeNex.Tests
{
    /// <summary>
    /// The collection keeps these runs from overlapping on port 8886 and on process-wide statics
    /// such as HttpClient.DefaultProxy.
    /// </summary>
    [Collection(MainThreadCollection.Name)]
    public class ProxyUpdateCacheTests
    {
        /// <summary>
        /// The config is saved under exactly this string, and Navigate waits for exactly this
        /// string, so the two must stay equal.
        /// </summary>
        private const string IndexUrl = "http://localhost:8886/index.html";
        /// <summary>
        /// The folder name matches the version in Update. LocalServer.Dispose deletes that folder,
        /// so each test's size check sees a fresh download.
        /// </summary>
        private static readonly string Installer = Path.Combine(Path.GetTempPath(), "SelmeNexInstallTemp", "9.9.9", "SelmeNex.pkg");

        [Fact]
        public async Task a_config_saved_for_a_url_is_applied_on_navigation_there_and_its_other_version_downloaded()
        {
            // Without credential checks the server answers 200 to every request, so the download
            // goes straight through.
            using (var server = new LocalServer(false))
            using (var run = new ProgramRun())
            {
                run.WaitForPage();
                // DEBUG_EnableDEBUGMODE is what the wait below polls to see the saved config
                // applied. It is not the log line.
                await Save(IndexUrl, "{ \"DEBUG_EnforceOsLockdowns\": false, \"DEBUG_EnableDEBUGMODE\": true, " + Update(server) + " }");
                Navigate(run, IndexUrl);

                // The log says "Applying cfg" before the config is set, and the start's own config may say it first.
                Assert.True(SpinWait.SpinUntil(() => (bool)run.Static("SelmeNex.Domain.Services.Application.Remote.ReplayApp", "DEBUG_EnableDEBUGMODE"), ProgramRun.Timeout), "the saved config was not applied");
                // The hints are awaited in order: first downloading, then installing.
                run.WaitForScript(s => s.Contains("setProgressHint('Downloading update...')"));
                run.WaitForScript(s => s.Contains("setProgressHint('Installing...')"));
                // This matches a fractional progress value such as setProgress(0.42).
                Assert.Contains(run.Scripts, s => s.Contains("setProgress(0."));
                // The file on disk must hold all 300000 served bytes.
                Assert.Equal(LocalServer.Body.Length, new FileInfo(Installer).Length);

                // A page without a config of its own, so without a download, is checked too.
                Navigate(run, "http://localhost:8886/testplayer/home");
                // This URL has no config saved for it, so the update entry is null and the program
                // logs that it refuses to download it.
                run.WaitForLog("Cannot download a null update");
                End(run);
            }
        }

        [Fact]
        public async Task a_407_from_a_proxy_shows_the_proxy_form_and_the_typed_credentials_let_the_resend_through()
        {
            // DefaultProxy is process-wide, so the earlier value is kept here and put back in
            // finally; otherwise later tests would send requests through a stopped proxy.
            var before = HttpClient.DefaultProxy;
            using (var proxy = new LocalServer(true))
            {
                // The machine's proxy, for the local server's port only.
                HttpClient.DefaultProxy = proxy;
                try
                {
                    using (var run = new ProgramRun())
                    {
                        run.WaitForPage();
                        await Save(IndexUrl, "{ \"DEBUG_EnforceOsLockdowns\": false, " + Update(proxy) + " }");
                        Navigate(run, IndexUrl);

                        // This blocks until the form is visible or the run's timeout fails the
                        // test.
                        var form = run.Form("EtoHttpProxyForm");
                        // The Eto controls are read, filled in and clicked on the UI thread.
                        run.OnUi(() =>
                        {
                            var children = ((System.Collections.IEnumerable)form.Children).Cast<dynamic>().ToArray();
                            var boxes = children.Where(c => c.GetType().Name == "TextBox").OrderBy(c => (int)c.TabIndex).ToArray();
                            boxes[0].Text = "CORP";
                            boxes[1].Text = "student1";
                            boxes[2].Text = "proxy-pass";
                            children.Single(c => c.GetType().Name == "Button" && c.Text == "OK").PerformClick();
                        });

                        run.WaitForScript(s => s.Contains("setProgressHint('Installing...')"));
                        Assert.Equal(LocalServer.Body.Length, new FileInfo(Installer).Length);
                        // Last is the most recent header. Requests made before the form was filled
                        // in carried none, so they were answered 407 and added nothing to the
                        // queue.
                        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("CORP\\student1:proxy-pass")), proxy.Authorizations.Last());
                        End(run);
                    }
                }
                finally
                {
                    HttpClient.DefaultProxy = before;
                }
            }
        }

        [Fact]
        public void cookies_and_website_data_a_page_set_are_cleared_at_the_pre_clean()
        {
            // The container is captured inside beforeStart so that the test can inspect it after
            // the clean.
            CookieContainer cookies = null;
            // The test listens on nothing at this address. The URL only keys the seeded cookie and
            // data record.
            var page = new Uri("http://127.0.0.1:8887/page");
            // The cleaner is switched on, and beforeStart runs after replay.json is written but
            // before Main starts, so the seeded data is already there when the pre-clean runs.
            using (var run = new ProgramRun("{ \"DEBUG_EnforceOsLockdowns\": false, \"FEATURE_DisableCleanCache\": false }", null, r =>
            {
                // What a page of an earlier session left in the web view's store (the stand-in
                // keeps it in memory only).
                var storage = r.Static("Foundation.NSHttpCookieStorage", "SharedStorage");
                // The cookie jar behind SharedStorage is a non-public property, so it is reached
                // by reflection.
                cookies = (CookieContainer)storage.GetType().GetProperty("Container", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(storage);
                cookies.Add(page, new Cookie("exam", "1"));
                var store = r.Static("WebKit.WKWebsiteDataStore", "DefaultDataStore");
                store.GetType().GetMethod("AddRecordFor", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(store, new[] { Activator.CreateInstance(r.Type("Foundation.NSUrl"), page.AbsoluteUri) });
                // The cleaner's first clean for a config restarts the app and ends this one, before
                // MacModule has set the app's exit: here the restart does nothing and the exit is
                // MacModule's, so the test host goes on.
                var replayApp = r.Type("SelmeNex.Domain.Services.Application.Remote.ReplayApp");
                // A no-op restart keeps the clean from starting a second copy of the program.
                replayApp.GetProperty("OnRestartAppOverride").SetValue(null, (Action<bool>)(_ => { }));
                var app = r.Type("AppKit.NSApplication").GetProperty("SharedApplication").GetValue(null);
                // The replacement Exit allows AppDelegate to exit and then calls Terminate.
                // Because ProgramRun turned off ExitOnTerminate, that ends Main rather than the
                // test host.
                replayApp.GetField("Exit").SetValue(null, (Action)(() =>
                {
                    r.Type("SelmeNex.macOS.AppDelegate").GetProperty("AllowExit").SetValue(null, true);
                    app.GetType().GetMethod("Terminate").Invoke(app, new object[] { null });
                }));
            }))
            {
                // The host of the seeded page appears in the cleaner's log line.
                run.WaitForLog("Cache 127.0.0.1 [Deleted]");
                Assert.Contains("cleaning [RemoteClientCleaner]", run.Log);
                // The cookie was added for this URL before start, so an empty result shows that
                // the clean removed it.
                Assert.Empty(cookies.GetCookies(page));
                End(run);
            }
        }

        /// <summary>
        /// Ends the run and waits until its local server, if it started, has stopped, so the next
        /// run can listen.
        /// </summary>
        private static void End(ProgramRun run)
        {
            // Exit returns false if Main has not returned within the run's timeout.
            Assert.True(run.Exit());
            // The wait for Stopped happens only if the server logged Listening; a run whose server
            // never started would otherwise fail after a full timeout.
            if (run.Log.Contains("WebServer New State - Listening"))
                run.WaitForLog("WebServer New State - Stopped");
        }

        /// <summary>
        /// The version must match the folder in Installer, and the URL's .pkg suffix is what makes
        /// LocalServer send Body.
        /// </summary>
        private static string Update(LocalServer server) =>
            "\"DownloadmacOS\": { \"Version\": \"9.9.9\", \"DownloadUrl\": \"" + server.Url + "/SelmeNex.pkg\" }";

        /// <summary>
        /// Saves a config for the url in the store through the local server's /replayApi.
        /// </summary>
        private static async Task Save(string url, string cfg)
        {
            // The target URL is escaped so that its own query characters stay inside the url
            // parameter. A non-success status fails the test.
            using (var http = new HttpClient())
                (await http.PostAsync("http://localhost:8886/replayApi/save?url=" + Uri.EscapeDataString(url), new StringContent(cfg))).EnsureSuccessStatusCode();
        }

        /// <summary>
        /// The page's link to the url, clicked (again while the browser's own start page load
        /// still takes over).
        /// </summary>
        private static void Navigate(ProgramRun run, string url) =>
            Assert.True(SpinWait.SpinUntil(() =>
            {
                // Each attempt clicks and then waits up to 2000 ms for the URL. If the start
                // page's own load replaces the first click, the next attempt tries again, until
                // the run's timeout.
                run.WebView.ClickLink((dynamic)Activator.CreateInstance(run.Type("Foundation.NSUrl"), url), false);
                return SpinWait.SpinUntil(() => (string)run.WebView.Url?.AbsoluteString == url, 2000);
            }, ProgramRun.Timeout), "the web view did not open " + url);

        /// <summary>
        /// A web server on 127.0.0.1 that sets a cookie with each answer; as a proxy (for its own
        /// port only) it answers 407 until a request brings credentials.
        /// </summary>
        private sealed class LocalServer : IWebProxy, IDisposable
        {
            /// <summary>
            /// (byte)i wraps, so the 300000 bytes cycle through 0 to 255; this makes a truncated or
            /// reordered download show up in the length check.
            /// </summary>
            public static readonly byte[] Body = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            /// <summary>
            /// Header values are stored in arrival order. The queue is concurrent because each
            /// connection is served on its own task.
            /// </summary>
            public readonly ConcurrentQueue<string> Authorizations = new ConcurrentQueue<string>();
            /// <summary>
            /// Port 0 lets the OS choose a free port; Port reads the chosen one after Start.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly bool _asksCredentials;

            public LocalServer(bool asksCredentials)
            {
                _asksCredentials = asksCredentials;
                _listener.Start();
                // The accept loop has no exit of its own. It ends when Stop makes
                // AcceptTcpClientAsync throw.
                Task.Run(async () =>
                {
                    while (true)
                    {
                        var client = await _listener.AcceptTcpClientAsync();
                        // Each client gets its own task, so a keep-alive connection does not hold
                        // up further accepts.
                        _ = Task.Run(() => Serve(client));
                    }
                });
            }

            public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
            public string Url => "http://127.0.0.1:" + Port;
            public ICredentials Credentials { get; set; }
            /// <summary>
            /// Every destination maps to this server, but IsBypassed sends everything not on this
            /// port direct. Only requests to the server's own port take the proxy path.
            /// </summary>
            public Uri GetProxy(Uri destination) => new Uri(Url);
            public bool IsBypassed(Uri host) => host.Port != Port;

            private void Serve(TcpClient client)
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // Requests are read on one connection until the client closes it and ReadLine
                    // returns null.
                    while (reader.ReadLine() is string request)
                    {
                        string line, auth = null;
                        // Header lines are read up to the blank line. 21 is the length of
                        // "Proxy-Authorization: ", so only the credential value is stored.
                        while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                            if (line.StartsWith("Proxy-Authorization: ", StringComparison.OrdinalIgnoreCase))
                                Authorizations.Enqueue(auth = line.Substring(21));
                        var body = request.Contains(".pkg") ? Body : Encoding.ASCII.GetBytes("<html></html>");
                        // The check is made per request: on a reused connection, any later request
                        // without the header gets 407 again.
                        var head = _asksCredentials && auth == null
                            ? "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0\r\n\r\n"
                            : $"HTTP/1.1 200 OK\r\nSet-Cookie: exam=1\r\nContent-Type: text/html\r\nContent-Length: {body.Length}\r\n\r\n";
                        stream.Write(Encoding.ASCII.GetBytes(head));
                        // A 407 declares Content-Length 0, so no body follows it.
                        if (!head.StartsWith("HTTP/1.1 407"))
                            stream.Write(body);
                    }
                }
            }

            public void Dispose()
            {
                // Stopping the listener ends the accept loop. The installer folder is removed so
                // that the next test downloads again.
                _listener.Stop();
                if (Directory.Exists(Path.GetDirectoryName(Installer)))
                    Directory.Delete(Path.GetDirectoryName(Installer), true);
            }
        }
    }
}
