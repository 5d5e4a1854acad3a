using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;
using Xunit;

namespace SelmeNex.Tests
{
    /// <summary>
    /// The stand-in remote (stubs/remote, node) on 127.0.0.1:8443, its certificate trusted by this
    /// user's .NET store while it runs, commands written to its stdin and its output read back.
    /// </summary>
    public sealed class RemoteStandIn : IDisposable
    {
        private readonly Process _node;
        /// <summary>
        /// Output events arrive on other threads, so every append and read takes this lock.
        /// </summary>
        private readonly StringBuilder _out = new StringBuilder();
        private readonly X509Certificate2 _cert;

        public RemoteStandIn()
        {
            // The search walks up from the test output folder until it finds a folder that holds
            // stubs/remote/remote.js.
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "remote", "remote.js"))) dir = Path.GetDirectoryName(dir);
            // The file name is unique per instance. The path reaches node through REMOTE_CERT_FILE
            // and is read back only after the listening line appears.
            var certFile = Path.Combine(Path.GetTempPath(), "selmenex-remote-" + Guid.NewGuid().ToString("N") + ".pem");
            var start = new ProcessStartInfo("node", "remote.js")
            {
                WorkingDirectory = Path.Combine(dir, "stubs", "remote"),
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            start.Environment["REMOTE_CERT_FILE"] = certFile;
            _node = Process.Start(start);
            _node.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _node.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            // No OutputDataReceived or ErrorDataReceived events fire until asynchronous reading
            // has begun.
            _node.BeginOutputReadLine();
            _node.BeginErrorReadLine();
            WaitFor("remote listening on https://127.0.0.1:8443/");
            _cert = X509Certificate2.CreateFromPem(File.ReadAllText(certFile));
            // The certificate is kept in memory, so the file is only needed until it has been
            // parsed.
            File.Delete(certFile);
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(_cert);
            }
        }

        public string Output { get { lock (_out) return _out.ToString(); } }

        public void Send(string line) => _node.StandardInput.WriteLine(line);

        public void WaitFor(string text) =>
            Assert.True(SpinWait.SpinUntil(() => Output.Contains(text), ProgramRun.Timeout), $"the remote never printed: {text}\n{Output}");

        public void Dispose()
        {
            if (_cert != null)
                using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    // The same certificate object that was added is removed, so the trust lasts
                    // only as long as this instance.
                    store.Remove(_cert);
                }
            // The process is killed and then awaited, so it has exited before the next test starts
            // node on the same port.
            _node.Kill();
            _node.WaitForExit();
        }
    }

    [Collection(MainThreadCollection.Name)]
    public class RemoteTests
    {
        // The program rewrites remote.json holding it exclusively: a read that meets its write is tried again.
        private static JObject RemoteJson(ProgramRun run)
        {
            // Only IOException is retried, every 50 ms until the deadline; after that it
            // propagates. A parse error is not caught.
            var until = DateTime.UtcNow + ProgramRun.Timeout;
            while (true)
                try { return JObject.Parse(File.ReadAllText(Path.Combine(run.UserDir, "remote.json"))); }
                catch (IOException) when (DateTime.UtcNow < until) { Thread.Sleep(50); }
        }

        private static void Pair(ProgramRun run, RemoteStandIn remote)
        {
            // The program reports Paired before the remote accepts; acceptance is sent only after
            // that.
            run.WaitForLog("Status with Remote: Paired");
            remote.Send("replay.pairing.accepted");
            remote.WaitFor("ack replay.pairing.accepted Paired. Ready for Provisioning");
            // The acceptance swaps the program's command listener, and a command sent before the new
            // one is up is dropped: commands go once the accepted connection is reported.
            Assert.True(SpinWait.SpinUntil(() => run.Log.LastIndexOf("Status of new connection") > run.Log.LastIndexOf("Newly paired, updating configuration"), ProgramRun.Timeout));
            // This wait confirms that the new pairing was written to remote.json before the test
            // goes on.
            Assert.True(SpinWait.SpinUntil(() => (string)RemoteJson(run)["remoteUrl"] == "https://127.0.0.1:8443/", ProgramRun.Timeout));
        }

        [Fact]
        public void a_code_typed_in_the_page_pairs_and_a_preparation_serves_the_package_and_ends_prepared()
        {
            // The remote comes up after the start's one SSDP search, so only the code finds it.
            using (var run = new ProgramRun())
            {
                run.WaitForPage();
                run.WaitForLog("Status with Remote: Discovery");
                Thread.Sleep(3500);
                using (var remote = new RemoteStandIn())
                {
                    // The code goes as a JSON string argument, and the reply script must contain
                    // true.
                    Assert.Contains("true", run.Call("remote.connect", "\"7F000001\""));
                    Pair(run, remote);
                    Assert.True((bool)RemoteJson(run)["isParied"]);

                    // The page's side: its address, and the test player's ready line once it is opened.
                    run.WebView.ScriptAnswer = (Func<string, string>)(s => s.Contains("document.location.href") ? (string)run.WebView.Url.AbsoluteString : null);
                    // This payload has no body, unlike the one in the other test.
                    remote.Send("replay.preparation.payload");
                    run.WaitForLog("WKNavigated to: http://localhost:8886/testplayer2/testplayer/home?prepareReplay&isReplay");
                    run.Post("logging", "TestPlayer is ready!");
                    remote.WaitFor("ack replay.preparation.payload Prepared with testcenter.example");
                    run.WaitForLog("Status with Remote: Prepared");
                    // Prepared opens the package's start page.
                    Assert.True(SpinWait.SpinUntil(() => Regex.Matches(run.Log, "WKNavigated to: http://localhost:8886/testplayer2/auth/onetimecode").Count > 1, ProgramRun.Timeout));
                    Assert.Equal("pkg-1", (string)RemoteJson(run)["preparedWith"]);
                    using (var http = new HttpClient())
                        Assert.Contains("stand-in test player", http.GetStringAsync("http://localhost:8886/testplayer2/testplayer/home").Result);
                    Assert.True(run.Exit(), "Main did not return after ReplayApp.Exit");
                }
            }
        }

        [Fact]
        public void ssdp_finds_the_remote_whose_commands_lock_relay_add_a_backup_and_unpair_and_a_payload_without_url_is_acked_with_its_error()
        {
            using (var remote = new RemoteStandIn())
            using (var run = new ProgramRun())
            {
                run.WaitForPage();
                // The remote sees the program's SSDP search, so here the remote is found without a
                // code.
                remote.WaitFor("ssdp search urn:schemas-upnp-org:device:RemoteServer:1");
                Pair(run, remote);

                // This payload has no url, and the program's null-reference message comes back in
                // the ack.
                remote.Send("replay.preparation.payload {\"id\":\"pkg-2\",\"password\":\"pw\",\"startUrl\":\"x\"}");
                remote.WaitFor("ack replay.preparation.payload Object reference not set");
                run.WaitForLog("Invalid testpackage received from remote");

                remote.Send("replay.control.lockdown {\"data\":{\"Unlock\":false}}");
                remote.WaitFor("ack replay.control.lockdown Lock Down: success (unlock: False)");
                run.WaitForLog("Lockdown status: True");
                remote.Send("replay.control.lockdown {\"data\":{\"Unlock\":true}}");
                remote.WaitFor("ack replay.control.lockdown Lock Down: success (unlock: True)");
                // The last False must come after the last True; the earlier unlocked state could
                // already have logged False.
                Assert.True(SpinWait.SpinUntil(() => run.Log.LastIndexOf("Lockdown status: False") > run.Log.LastIndexOf("Lockdown status: True"), ProgramRun.Timeout));

                remote.Send("secondary.remote.info {\"IpAddress\":\"127.0.0.2\",\"IsPromoted\":false}");
                remote.WaitFor("ack secondary.remote.info Secondary Remote info received (ip: 127.0.0.2)");
                run.WaitForLog("Possibly found remote @ https://127.0.0.2:8443/");
                // The program stores a bare IP here, while the log shows a full URL.
                Assert.Equal("127.0.0.2", (string)RemoteJson(run)["secondaryRemoteUrl"]);

                // A testplayer message reaches the page as an event; the page's ack goes back to the remote.
                remote.Send("testplayer {\"data\":{\"action\":\"hello\"}}");
                var published = run.WaitForScript(s => s.Contains("'testplayer'") && s.Contains("hello"));
                // The reply id is the 36-character GUID-form value that follows "id" and any
                // non-word characters in the published script.
                var id = Regex.Match(published, "id\\W+([0-9a-f-]{36})").Groups[1].Value;
                Assert.Contains("true", run.Call("remote.ackRemoteMessage", new JObject { ["id"] = id, ["args"] = "seen" }.ToString()));
                remote.WaitFor("ack testplayer seen");

                remote.Send("replay.pairing.unpair");
                remote.WaitFor("ack replay.pairing.unpair Unpaired");
                // Multiline makes $ an end of line, so the start URL, which has a query after
                // index.html, does not match.
                Assert.True(SpinWait.SpinUntil(() => Regex.IsMatch(run.Log, @"WKNavigated to: http://localhost:8886/index\.html$", RegexOptions.Multiline), ProgramRun.Timeout));
                Assert.False((bool)RemoteJson(run)["isParied"]);
                Assert.Null((string)RemoteJson(run)["remoteUrl"]);
                Assert.True(run.Exit(), "Main did not return after ReplayApp.Exit");
            }
        }

        /// <summary>
        /// Handlers are kept by event name so the test can raise events by hand. Emit always fails,
        /// which the Ask check relies on, while Open and Disconnect succeed at once.
        /// </summary>
        private class SocketStandIn : ISocketIOEventServiceClient
        {
            public readonly Dictionary<string, Action<IAck, object>> Handlers = new Dictionary<string, Action<IAck, object>>();
            public string Id => "stand-in";
            public void On(string @event, Action<IAck, object> toRun) => Handlers[@event] = toRun;
            public IObservable<Unit> Emit(string eventString, IAck ack, params object[] args) => Observable.Throw<Unit>(new Exception("socket is not connected"));
            public IObservable<Unit> Disconnect() => Observable.Return(Unit.Default);
            public IObservable<Unit> Open() => Observable.Return(Unit.Default);
        }

        /// <summary>
        /// Get returns null and Modify ignores its argument.
        /// </summary>
        private class NoConfig : IReplayAppConfigManager
        {
            public string Fullname => "";
            public IReadOnlyAppConfig Get() => null;
            public void Modify(Action<AppConfig> modifier) { }
        }

        [Fact]
        public void events_of_one_name_reach_subscribers_one_at_a_time_in_order_and_an_ask_whose_emit_fails_fails()
        {
            // The static flag is cleared for this test, and finally sets it back to true.
            ReplayApp.DEBUG_EnableDEBUGMODE = false;
            try
            {
                var socket = new SocketStandIn();
                var client = new SocketIOEventClient("https://127.0.0.1:8443/", socket, null, new NoConfig(), null, null);
                var seen = new List<int>();
                // The first event sleeps for 2 s. If events of one name ran in parallel, 2 would
                // be recorded before 1.
                client.Where("replay.control.lockdown").Subscribe(e => { if ((int)e.Data == 1) Thread.Sleep(2000); lock (seen) seen.Add((int)e.Data); });
                // The handlers are called directly, standing for two events arriving back to back.
                socket.Handlers["replay.control.lockdown"](null, 1);
                socket.Handlers["replay.control.lockdown"](null, 2);
                Assert.True(SpinWait.SpinUntil(() => { lock (seen) return seen.Count == 2; }, ProgramRun.Timeout));
                Assert.Equal(new[] { 1, 2 }, seen);

                // Ask's emit fails at once, so the task faults.
                var ask = client.Ask("replay.advertise", "hello").ToTask();
                // Wait wraps the failure in an AggregateException, and ToString includes the inner
                // message that is checked.
                Assert.Contains("socket is not connected", Assert.ThrowsAny<Exception>(() => ask.Wait(TimeSpan.FromSeconds(10))).ToString());
            }
            finally
            {
                ReplayApp.DEBUG_EnableDEBUGMODE = true;
            }
        }
    }
}
