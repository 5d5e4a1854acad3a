using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using SelmeNex.App;
using SelmeNex.App.Interfaces;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using Xunit;

namespace SelmeNex.Tests
{
    /// <summary>
    /// Lockdown on the running program, turned on the code's own way: a config deployed for the exam
    /// URL in the support-server store, applied when the web view navigates there.
    /// </summary>
    [Collection(MainThreadCollection.Name)]
    public class LockdownTests
    {
        /// <summary>
        /// Used both as the config's Url key and as the URL clicked; its path matches the zip entry
        /// "testplayer/home".
        /// </summary>
        private const string ExamUrl = "http://localhost:8886/testplayer/home";
        /// <summary>
        /// Type name for run.Static reads of ReplayApp's static flags.
        /// </summary>
        private const string ReplayApp = "SelmeNex.Domain.Services.Application.Remote.ReplayApp";
        /// <summary>
        /// Upper bound for state to settle after each action.
        /// </summary>
        private static readonly TimeSpan Soon = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Runs before the program starts: it writes replay.json mapping ExamUrl to a config that
        /// turns lockdowns on, and a package zip holding the exam page, then navigates and waits
        /// until the config has been applied.
        /// </summary>
        private static ProgramRun StartAtExamWithLockdownsOn()
        {
            var run = new ProgramRun(beforeStart: r =>
            {
                var web = Path.Combine(r.UserDir, "web");
                Directory.CreateDirectory(web);
                File.WriteAllText(Path.Combine(r.UserDir, "replay.json"), "[{\"Url\":\"" + ExamUrl + "\",\"Cfg\":{\"DEBUG_EnforceOsLockdowns\":true}}]");
                using (var zip = ZipFile.Open(Path.Combine(web, "testpackage.zip"), ZipArchiveMode.Create))
                using (var w = new StreamWriter(zip.CreateEntry("testplayer/home").Open()))
                    w.Write("<html><body>exam</body></html>");
            });
            run.WaitForPage();
            // A reload of the start page may cancel the click; then the user clicks again.
            dynamic exam = Activator.CreateInstance(run.Type("Foundation.NSUrl"), ExamUrl);
            // Each round clicks only when the view is not loading and waits up to 2 s for the URL;
            // rounds repeat until ProgramRun.Timeout.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                if (!(bool)run.WebView.IsLoading) run.WebView.ClickLink(exam, false);
                return SpinWait.SpinUntil(() => (string)run.WebView.Url.AbsoluteString == ExamUrl, 2000);
            }, ProgramRun.Timeout), "the web view did not open " + ExamUrl);
            // Navigation alone is not enough; the static flag shows the deployed config was
            // actually applied.
            Assert.True(SpinWait.SpinUntil(() => (bool)run.Static(ReplayApp, "DEBUG_EnforceOsLockdowns"), Soon), "the deployed config was not applied");
            return run;
        }

        private static dynamic MainWindow(ProgramRun run) => run.Static("SelmeNex.macOS.App.MacBrowserHost", "MainWindow");

        /// <summary>
        /// Full screen and top level are read again on every poll: style mask bit 14 set and window
        /// level 1000.
        /// </summary>
        private static bool IsFullScreenOnTop(ProgramRun run) =>
            ((ulong)MainWindow(run).StyleMask & 1UL << 14) != 0 && (long)MainWindow(run).Level == 1000;

        /// <summary>
        /// Single throws if the menu does not have exactly one item with that title.
        /// </summary>
        private static bool QuitEnabled(ProgramRun run) =>
            ((object[])run.App.Menu.ItemWithTitle("Secure Exam Client").Submenu.Items).Cast<dynamic>()
                .Single(m => m.Title == "Quit Secure Exam Client").Enabled;

        // Black windows at ScreenSaver level on the second screen.
        private static int Blackouts(ProgramRun run) =>
            ((object[])run.App.Windows).Cast<dynamic>().Count(w => (long)w.Level == 1000 && w.Frame.X == 1440 && w.IsVisible);

        /// <summary>
        /// Every part must hold at once: full screen on top, Quit disabled, exactly one blackout
        /// window, and both presentation bits 1 and 3 set.
        /// </summary>
        private static bool Locked(ProgramRun run) =>
            IsFullScreenOnTop(run) && !QuitEnabled(run) && Blackouts(run) == 1
            && ((ulong)run.App.PresentationOptions & (1UL << 1 | 1UL << 3)) == (1UL << 1 | 1UL << 3);

        /// <summary>
        /// Not merely the negation of Locked: every part must be back at its rest value, with level
        /// 0 and presentation options exactly 0.
        /// </summary>
        private static bool Unlocked(ProgramRun run) =>
            ((ulong)MainWindow(run).StyleMask & 1UL << 14) == 0 && (long)MainWindow(run).Level == 0 && QuitEnabled(run)
            && Blackouts(run) == 0 && (ulong)run.App.PresentationOptions == 0;

        [Fact]
        public void locking_fills_the_screen_blacks_out_the_other_and_unlocking_restores_it_and_a_deactivation_is_recaptured()
        {
            using (var run = StartAtExamWithLockdownsOn())
            {
                // With the config applied the program is still unlocked; lockdown begins only on
                // the page's call.
                Assert.True(Unlocked(run));
                run.Call("hostApp.lockDownBrowser", "true");
                Assert.True(SpinWait.SpinUntil(() => Locked(run), Soon), "not locked down");

                // The remote's unlock command.
                dynamic unlock = Activator.CreateInstance(run.Type("SelmeNex.Domain.Interfaces.Remote.LockDownBrowserMsg"));
                unlock.Unlock = true;
                // The message carries an acknowledgement callback; a no-op is enough here.
                unlock.Ack = (Action<object>)(_ => { });
                // Times the remote unlock, which must finish within 2 s even though the poll
                // allows 10.
                var watch = Stopwatch.StartNew();
                var container = run.Static("SelmeNex.Domain.Services.Application.ReplayAppBridge", "ReplayContainer");
                // The program's own Autofac and interface types are looked up by name and
                // Resolve(IComponentContext, Type) is called by reflection on the container held
                // in ReplayAppBridge's static.
                dynamic replay = run.Type("Autofac.ResolutionExtensions").GetMethod("Resolve", new[] { run.Type("Autofac.IComponentContext"), typeof(Type) })
                    .Invoke(null, new[] { container, run.Type("SelmeNex.Domain.Interfaces.Remote.IReplayApp") });
                replay.LockDownBrowser(unlock);
                Assert.True(SpinWait.SpinUntil(() => Unlocked(run), Soon), "not unlocked");
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2), $"unlocking took {watch.Elapsed}");

                run.Call("hostApp.lockDownBrowser", "true");
                Assert.True(SpinWait.SpinUntil(() => Locked(run), Soon), "not locked down again");
                // The window leaves full screen and another app takes the focus.
                MainWindow(run).ToggleFullScreen(null);
                run.App.Deactivate();
                // Recaptured means full screen on top again and the app active again.
                Assert.True(SpinWait.SpinUntil(() => IsFullScreenOnTop(run) && (bool)run.App.Active, Soon), "the deactivation was not recaptured");

                // The page's unlock.
                run.Call("hostApp.lockDownBrowser", "false");
                Assert.True(SpinWait.SpinUntil(() => Unlocked(run), Soon), "not unlocked by the page");
            }
        }

        [Fact]
        public void a_prohibited_process_started_here_is_killed_while_locked()
        {
            // A copy of sleep named screencapture in its own temporary directory, so the running
            // process carries that name.
            var exe = Path.Combine(Path.GetTempPath(), "selmenex-" + Guid.NewGuid().ToString("N"), "screencapture");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy("/bin/sleep", exe);
            using (var run = StartAtExamWithLockdownsOn())
            using (var prohibited = Process.Start(exe, "60"))
            {
                try
                {
                    // Gives the reaper time to act, proving the process survives while unlocked.
                    Thread.Sleep(2500);
                    Assert.False(prohibited.HasExited, "killed while not locked");
                    run.Call("hostApp.lockDownBrowser", "true");
                    Assert.True(prohibited.WaitForExit(10000), "the prohibited process was not killed");
                }
                finally
                {
                    // Kills the process if it is still running, so a failed assertion does not
                    // leave it running for 60 s.
                    if (!prohibited.HasExited) prohibited.Kill();
                }
            }
            // Runs after the program and process are disposed, so the copied file is no longer in
            // use.
            Directory.Delete(Path.GetDirectoryName(exe), true);
        }

        [Fact]
        public void a_reaper_stopped_while_its_watch_is_set_up_ends_that_watch()
        {
            var os = new SlowWatch();
            // Empty prohibited list; the watch set-up on SlowWatch is what is under test.
            var reaper = new ProcessReaper(new IProhibitedProcesses[0], os, null, null);
            reaper.Start();
            // Stop is called while GetNewProcesses is still blocked, then Go releases it; Ended
            // turns true only if the late watch's subscription is disposed.
            Assert.True(os.Asked.Wait(Soon), "the watch was not set up");
            reaper.Stop();
            os.Go.Set();
            Assert.True(SpinWait.SpinUntil(() => os.Ended, Soon), "the watch kept running after Stop");
        }

        /// <summary>
        /// New processes are watched only once the test lets the watch's set-up go on.
        /// </summary>
        private class SlowWatch : IOsProcessProvider
        {
            /// <summary>
            /// Asked signals that the set-up has begun; Go lets it finish.
            /// </summary>
            public readonly ManualResetEventSlim Asked = new ManualResetEventSlim(), Go = new ManualResetEventSlim();
            /// <summary>
            /// Volatile because it is set on the reaper's thread and polled by the test.
            /// </summary>
            public volatile bool Ended;
            public IObservable<RunningProcess> GetMyProcesses(IObservable<RunningProcess> processes) => processes;
            public RunningProcess[] GetAllProcesses(CancellationToken ct) => new RunningProcess[0];

            public IObservable<RunningProcess> GetNewProcesses()
            {
                Asked.Set();
                Go.Wait();
                // Never never completes, so Finally runs only when the subscription is disposed.
                return Observable.Never<RunningProcess>().Finally(() => Ended = true);
            }
        }

        [Fact]
        public void a_terminate_is_refused_while_exit_is_not_allowed()
        {
            using (var run = new ProgramRun())
            {
                run.WaitForPage();
                // A terminate from the OS side with exit not allowed must be cancelled.
                run.App.Terminate(null);
                run.WaitForLog("Cancelled terminate app request");
                // The version info reply is expected to contain false, and the program must still
                // be running.
                Assert.Contains("false", run.Call("hostApp.getAppVersionInfo"));
                Assert.False(run.Ended);
            }
        }

        [Fact]
        public void the_device_is_kept_awake_while_locked_only()
        {
            var host = new AwakeHost();
            var lockdowns = new LockedDownBrowserService();
            var integrity = new ReplayLockdownIntegrityManager(host, lockdowns, null, null);
            // Subscribing to OnStart starts the manager watching the lockdown status.
            integrity.OnStart.Subscribe();

            lockdowns.SetStatus(new LockDownStatus(true));
            // Exactly one hold; a second StopFromSleeping without release would fail this.
            Assert.True(SpinWait.SpinUntil(() => host.Held == 1, Soon), "not kept awake");
            lockdowns.SetStatus(new LockDownStatus(false));
            // Unlocking must dispose the hold, bringing the count back to 0.
            Assert.True(SpinWait.SpinUntil(() => host.Held == 0, Soon), "still kept awake after the unlock");
            integrity.Dispose();
        }

        [Fact]
        public void a_clipboard_clean_failing_at_dispose_is_logged_and_not_thrown()
        {
            var failures = new PostedFailures();
            var before = SynchronizationContext.Current;
            // The failures context collects what is posted to it, so an error sent to the current
            // context during Dispose shows up in Caught.
            SynchronizationContext.SetSynchronizationContext(failures);
            try
            {
                // Clean fails at subscription, and the UI stub hands it straight through, so the
                // failure reaches Dispose; an exception thrown here would fail the test.
                new CleanTheClipboardManager(new PassThroughUi(), null, new LockedClipboard()).Dispose();
            }
            finally
            {
                // The previous context is restored even if Dispose throws, so later tests on this
                // thread are not affected.
                SynchronizationContext.SetSynchronizationContext(before);
            }
            Assert.Empty(failures.Caught);
        }

        private sealed class AwakeHost : IBrowserHost
        {
            public int Held;
            public IDisposable StopFromSleeping()
            {
                // Each hold increments and its disposable decrements, so Held counts the holds not
                // yet released.
                Interlocked.Increment(ref Held);
                return Disposable.Create(() => Interlocked.Decrement(ref Held));
            }
            public IObservable<bool> IsInForeground() => Observable.Never<bool>();
            /// <summary>
            /// The remaining members return null and are not used by these tests.
            /// </summary>
            public IObservable<Unit> Init() => null;
            public IObservable<Unit> MakeFullScreen() => null;
            public IObservable<Unit> MakeNormalScreen() => null;
            public IObservable<Unit> BlackoutScreen() => null;
            public IDisposable BlackoutOtherScreens() => null;
            public IDisposable RestoreFromBlackout() => null;
            public IDisposable SetTopMost(bool isTop) => null;
        }

        private sealed class LockedClipboard : IClipboardProvider
        {
            /// <summary>
            /// Fails on subscription, as a clipboard held by another process would.
            /// </summary>
            public IObservable<Unit> Clean() => Observable.Throw<Unit>(new Exception("another process holds the clipboard"));
            public Tuple<string, string> LookupLockingProcess() => null;
        }

        private sealed class PassThroughUi : IReplayUIThread
        {
            /// <summary>
            /// Returns the observable unchanged, so its error is not caught by a UI-thread wrapper;
            /// the other overloads return null.
            /// </summary>
            public IObservable<T> InvokeOnUiThread<T>(string name, IObservable<T> toInvoke) => toInvoke;
            public IObservable<Unit> InvokeOnUiThread(string name, Action toInvoke, bool throwOnFailure = false) => null;
            public IObservable<T> InvokeOnUiThread<T>(string name, Func<T> toInvoke, bool throwOnFailure = false) => null;
            public IObservable<Unit> InvokeOnUiThread(string name, Action toInfo, TimeSpan after) => null;
        }
    }
}
