using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Xunit;

namespace SelmeNex.Tests
{
    /// <summary>
    /// Starts the program as Main does (MacReplayApp.Run), with working directories of its own and
    /// the given replay.json. The program's statics (the macOS main thread, the one Eto
    /// application, ReplayAppBridge's single run) live in a load context of its own, so other runs'
    /// and tests' copies are left alone. Its local server has the fixed port 8886, so tests that
    /// start it run in the main-thread collection, one at a time.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        public const string StartPage = "http://localhost:8886/index.html?pages=server&startUrl=testcenter.example&startPath=testplayer2/testplayer/home&isReplay";

        private readonly ProgramContext _program = new ProgramContext();
        private readonly Thread _main;

        public ProgramRun(string replayJson = "{ \"DEBUG_EnforceOsLockdowns\": false }", string[] args = null, Action<ProgramRun> beforeStart = null)
        {
            Dir = Path.Combine(Path.GetTempPath(), "selmenex-run-" + Guid.NewGuid().ToString("N"));
            Consts = Activator.CreateInstance(Type("SelmeNex.Domain.Interface.ReplayConsts"));
            Consts.AppWorkingDirectory = Path.Combine(Dir, "app");
            Consts.UserWorkingDirectory = Path.Combine(Dir, "user");
            // The OS lockdown checks (bundle in /Applications, the shipped index.html's hash) cannot
            // pass on this machine, so by default the app's own settings file turns them off.
            // The SSDP search for remotes stays on this machine in every run.
            var replay = Newtonsoft.Json.Linq.JObject.Parse(replayJson);
            replay["SsdpSearchAddress"] ??= "127.0.0.1";
            File.WriteAllText(Path.Combine(AppDir, "replay.json"), replay.ToString());
            beforeStart?.Invoke(this);

            // The test host is the process here, so the app's Terminate ends Main instead of the process.
            Type("AppKit.NSApplication").GetProperty("ExitOnTerminate").SetValue(null, false);
            var run = Type("SelmeNex.macOS.MacReplayApp").GetMethod("Run", new[] { typeof(string[]), Type("SelmeNex.Domain.Interfaces.IReplayAppConsts") });
            _main = new Thread(() => run.Invoke(null, new object[] { args ?? new string[0], Consts })) { IsBackground = true, Name = "main" };
            _main.Start();
            App = Type("AppKit.NSApplication").GetProperty("SharedApplication").GetValue(null);
        }

        public string Dir { get; }
        public dynamic Consts { get; }
        public dynamic App { get; }
        public string AppDir => (string)Consts.AppWorkingDirectory;
        public string UserDir => (string)Consts.UserWorkingDirectory;
        public bool Ended => !_main.IsAlive;

        /// <summary>
        /// The main window's web view, once the view controller's window is up.
        /// </summary>
        public dynamic WebView
        {
            get
            {
                foreach (var window in App.Windows)
                    if (window.ContentViewController?.GetType().Name == "ViewController")
                        return window.ContentViewController.WebView;
                return null;
            }
        }

        public string[] Scripts => WebView == null ? new string[0] : (string[])WebView.EvaluatedScripts;
        public string Log => File.Exists(Path.Combine(AppDir, "replay.log")) ? ReadShared(Path.Combine(AppDir, "replay.log")) : "";

        public Type Type(string name) => _program.Type(name);

        public object Static(string type, string member)
        {
            var field = Type(type).GetField(member);
            return field != null ? field.GetValue(null) : Type(type).GetProperty(member).GetValue(null);
        }

        /// <summary>
        /// Waits until the web view has loaded the URL (the start page by default).
        /// </summary>
        public ProgramRun WaitForPage(string url = StartPage)
        {
            Assert.True(SpinWait.SpinUntil(() => (string)WebView?.Url?.AbsoluteString == url, Timeout), $"the web view did not open {url}");
            return this;
        }

        /// <summary>
        /// Posts a message body to a script message handler of the web view, as the page does.
        /// </summary>
        public void Post(string handler, string body) =>
            WebView.Configuration.UserContentController.PostMessage(handler, (dynamic)Activator.CreateInstance(Type("Foundation.NSString"), body));

        /// <summary>
        /// Calls the host API as the page's bridge does and waits for the evaluated reply script.
        /// </summary>
        public string Call(string api, string args = null)
        {
            var id = Guid.NewGuid().ToString("N");
            Post("replayapi", Newtonsoft.Json.JsonConvert.SerializeObject(new { id, api, args }));
            return WaitForScript(s => s.Contains($"window.replayApiResponse('{id}'"), $"no reply to {api}");
        }

        public string WaitForScript(Func<string, bool> match, string because = "no such script was evaluated")
        {
            string found = null;
            Assert.True(SpinWait.SpinUntil(() => (found = Scripts.LastOrDefault(match)) != null, Timeout), because);
            return found;
        }

        public void WaitForLog(string text) =>
            Assert.True(SpinWait.SpinUntil(() => Log.Contains(text), Timeout), $"the log never said: {text}");

        /// <summary>
        /// A key press as the OS gives it: NSApplication.SendEvent to the local event monitors.
        /// </summary>
        public void Key(ushort code, ulong modifiers)
        {
            var key = Type("AppKit.NSEvent").GetMethod("KeyEvent").Invoke(null, new object[]
            {
                Enum.ToObject(Type("AppKit.NSEventType"), 10), Activator.CreateInstance(Type("CoreGraphics.CGPoint")),
                Enum.ToObject(Type("AppKit.NSEventModifierMask"), modifiers), 0.0, (nint)0, null, "", "", false, code
            });
            App.SendEvent((dynamic)key);
        }

        /// <summary>
        /// The Eto dialog of this class that is showing. Given a timeout, null if none shows by then;
        /// without one, it must show within the run's timeout.
        /// </summary>
        public dynamic Form(string type, TimeSpan? timeout = null)
        {
            dynamic open = null;
            SpinWait.SpinUntil(() =>
            {
                foreach (var window in App.Windows)
                    if (window.GetType().Name == "EtoWindow" && window.Handler.Widget.GetType().Name == type && window.Handler.Widget.Visible)
                        open = window.Handler.Widget;
                return open != null;
            }, timeout ?? Timeout);
            Assert.True(timeout != null || open != null, type + " did not open");
            return open;
        }

        /// <summary>
        /// Plays the user on the UI thread.
        /// </summary>
        public void OnUi(Action user) => ((dynamic)Static("Eto.Forms.Application", "Instance")).Invoke(user);

        /// <summary>
        /// The next message box or file dialog that waits for an answer.
        /// </summary>
        public dynamic Prompt()
        {
            dynamic prompt = Type("Eto.Mac.Forms.PendingPrompt").GetMethod("WaitForNext").Invoke(null, new object[] { Timeout });
            Assert.True(prompt != null, "no message box or dialog opened");
            return prompt;
        }

        public void Answer(dynamic prompt, string button) => prompt.Answer((dynamic)Enum.Parse(Type("Eto.Forms.DialogResult"), button));

        /// <summary>
        /// Ends the program the way its admin exit does (ReplayApp.Exit) and waits for Main to return.
        /// </summary>
        public bool Exit()
        {
            if (_main.IsAlive)
                ((Action)Static("SelmeNex.Domain.Services.Application.Remote.ReplayApp", "Exit"))?.Invoke();
            var ended = _main.Join(Timeout);
            // A process of its own frees port 8886 when the app ends; in the test host the local
            // server is stopped here, so the next run can listen again.
            (Static("SelmeNex.Maui.App.WebViewBrowserFactory", "_webServer") as IDisposable)?.Dispose();
            return ended;
        }

        public void Dispose() => Exit();

        private static string ReadShared(string path)
        {
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(s))
                return r.ReadToEnd();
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
                    .Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
                ?? AppDomain.CurrentDomain.GetAssemblies().Where(a => GetLoadContext(a) == this)
                    .Select(a => a.GetType(name)).First(t => t != null);

            protected override Assembly Load(AssemblyName name)
            {
                var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
