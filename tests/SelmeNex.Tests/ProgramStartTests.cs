using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SelmeNex.Tests
{
    /// <summary>
    /// Starts the program as Main does. The program's statics (the macOS main thread, the one Eto
    /// application, ReplayAppBridge's single run) live in a load context of its own, so the other
    /// tests' copies are left alone. Its local server has the fixed port 8886, so this is the only
    /// test that starts it.
    /// </summary>
    public class ProgramStartTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        private const string StartPage = "http://localhost:8886/index.html?pages=server&startUrl=testcenter.example&startPath=testplayer2/testplayer/home&isReplay";

        [Fact]
        public async Task main_opens_the_start_page_from_the_local_server_answers_page_calls_and_exit_ends_it()
        {
            var program = new ProgramContext();
            var dir = Path.Combine(Path.GetTempPath(), "selmenex-start-" + Guid.NewGuid().ToString("N"));
            dynamic consts = Activator.CreateInstance(program.Type("SelmeNex.Domain.Interface.ReplayConsts"));
            consts.AppWorkingDirectory = Path.Combine(dir, "app");
            consts.UserWorkingDirectory = Path.Combine(dir, "user");
            // The OS lockdown checks (bundle in /Applications, the shipped index.html's hash) cannot
            // pass on this machine, so the app's own settings file turns its debug switch for them off.
            Directory.CreateDirectory((string)consts.AppWorkingDirectory);
            File.WriteAllText(Path.Combine((string)consts.AppWorkingDirectory, "replay.json"), "{ \"DEBUG_EnforceOsLockdowns\": false }");
            var replayApp = program.Type("SelmeNex.Domain.Services.Application.Remote.ReplayApp");

            // The test host is the process here, so the app's Terminate ends Main instead of the process.
            program.Type("AppKit.NSApplication").GetProperty("ExitOnTerminate").SetValue(null, false);
            var run = program.Type("SelmeNex.macOS.MacReplayApp").GetMethod("Run", new[] { typeof(string[]), program.Type("SelmeNex.Domain.Interfaces.IReplayAppConsts") });
            var main = new Thread(() => run.Invoke(null, new object[] { new string[0], consts })) { IsBackground = true, Name = "main" };
            main.Start();

            dynamic app = program.Type("AppKit.NSApplication").GetProperty("SharedApplication").GetValue(null);
            dynamic webView = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                foreach (var window in app.Windows)
                    if (window.ContentViewController?.GetType().Name == "ViewController")
                        webView = window.ContentViewController.WebView;
                return webView?.Url?.AbsoluteString == StartPage;
            }, Timeout), "the web view did not open the start page");

            using (var http = new HttpClient())
                Assert.True((await http.GetAsync("http://localhost:8886/index.html")).IsSuccessStatusCode);
            Assert.Contains((string[])webView.EvaluatedScripts, s => s.Contains("window.__rstatus('startup', 'status', 'Loading modules')"));
            // A page call through the web view's "replayapi" handler is answered by replayApiResponse.
            webView.Configuration.UserContentController.PostMessage("replayapi",
                (dynamic)Activator.CreateInstance(program.Type("Foundation.NSString"), "{\"id\":\"7\",\"api\":\"hostApp.getAppVersionInfo\"}"));
            Assert.True(SpinWait.SpinUntil(() => ((string[])webView.EvaluatedScripts).Any(s => s.Contains("window.replayApiResponse('7', false")), Timeout),
                "the page call got no reply");
            // A console line posted to the "logging" handler reaches the host's log.
            webView.Configuration.UserContentController.PostMessage("logging",
                (dynamic)Activator.CreateInstance(program.Type("Foundation.NSString"), "JS log: exam page ready"));
            var log = File.ReadAllText(Path.Combine((string)consts.AppWorkingDirectory, "replay.log"));
            Assert.Contains("Loading module: MacReplayApp", log);
            Assert.Contains("WKNavigated to: " + StartPage, log);
            Assert.Contains("JS log: exam page ready", log);

            ((Action)replayApp.GetField("Exit").GetValue(null))();
            Assert.True(main.Join(Timeout), "Main did not return after ReplayApp.Exit");
        }

        /// <summary>
        /// Loads the program's assemblies (all but the framework's) afresh from the test output.
        /// </summary>
        private class ProgramContext : AssemblyLoadContext
        {
            private readonly Assembly _program;

            public ProgramContext() : base("program")
            {
                _program = LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "SelmeNex.Mac.dll"));
            }

            public Type Type(string name) =>
                _program.GetReferencedAssemblies().Select(LoadFromAssemblyName).Append(_program)
                    .Select(a => a.GetType(name)).First(t => t != null);

            protected override Assembly Load(AssemblyName name)
            {
                var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
