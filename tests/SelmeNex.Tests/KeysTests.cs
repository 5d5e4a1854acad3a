/*
 * Drives the running program the way a user or the page would, through keystrokes, page API calls
 * and dialog answers, and checks the forms, prompts, log lines and statics that result. Each test
 * owns one ProgramRun, waits for its first page before acting, and disposes it through using. The
 * restart test instead builds the program's container directly with a recording IOsServices, so
 * Restart is observed without a process being started. The shared xUnit collection keeps these
 * tests from running in parallel with the other tests in that collection.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using SelmeNex.Domain.Interface;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser;
using Xunit;

namespace SelmeNex.Tests
{
    /// <summary>
    /// Keys reach the program as the OS gives them (NSApplication.SendEvent to the local event
    /// monitors); dialogs are answered through Eto's API and the stand-in's PendingPrompt.
    /// </summary>
    [Collection(MainThreadCollection.Name)]
    public class KeysTests
    {
        /// <summary>
        /// Virtual key codes handed to run.Key as the pressed key; the names give which key each
        /// one is.
        /// </summary>
        const ushort Q = 12, I = 34, F9 = 101;
        /// <summary>
        /// Modifier masks are single bits so they can be OR-ed together; a modifier of 0, as in the
        /// F9 test, means no modifier held.
        /// </summary>
        const ulong Control = 1 << 18, Alt = 1 << 19;

        [Fact]
        public void ctrl_q_opens_the_unlock_form_and_a_typed_password_is_refused()
        {
            using (var run = new ProgramRun())
            {
                run.WaitForPage();
                run.Key(Q, Control);
                var unlock = run.Form("EtoUnlockForm");
                run.OnUi(() =>
                {
                    // Both steps run in one OnUi call, so the password is set before the click
                    // reads it; Single throws unless exactly one Button carries the program's
                    // UnlockOnBtn text.
                    Child(unlock, "PasswordBox").Text = "admin";
                    ((IEnumerable)unlock.Children).Cast<dynamic>().Single(c => c.GetType().Name == "Button" && c.Text == (string)run.Consts.UnlockOnBtn).PerformClick();
                });
                // The refusal is seen only in the log, since the form gives no other sign.
                run.WaitForLog("No password matched");
                // TimeSpan.Zero looks once without waiting, so the form must already be gone when
                // the log line appears.
                Assert.Null(run.Form("EtoUnlockForm", TimeSpan.Zero));
            }
        }

        [Fact]
        public async Task requestTermination_asks_first_cancel_keeps_the_program_and_ok_ends_it()
        {
            using (var run = new ProgramRun())
            {
                run.WaitForPage();
                // The question is modal: the page's call is answered once the question is.
                var asked = Task.Run(() => run.Call("hostApp.requestTermination"));
                var prompt = run.Prompt();
                Assert.Equal("Are you sure you want to exit?", (string)prompt.Text);
                run.Answer(prompt, "Cancel");
                // Awaited only after Cancel, with a timeout, so a call that never returns fails
                // the test instead of hanging it.
                await asked.WaitAsync(ProgramRun.Timeout);
                Assert.False(run.Ended);
                // The second request uses Post with its own id, and the test goes on to the prompt
                // without waiting for a reply.
                run.Post("replayapi", "{\"id\":\"2\",\"api\":\"hostApp.requestTermination\"}");
                prompt = run.Prompt();
                Assert.Equal("Are you sure you want to exit?", (string)prompt.Text);
                run.Answer(prompt, "Ok");
                // Ended is polled up to the timeout because the exit happens after the answer
                // returns.
                Assert.True(SpinWait.SpinUntil(() => run.Ended, ProgramRun.Timeout), "OK did not end the program");
                Assert.Contains("Normal Exit", run.Log);
            }
        }

        [Fact]
        public void f9_in_debug_mode_toggles_dark_mode_with_its_toast()
        {
            // Debug mode is switched on here because F9 acts only in debug mode; OS lockdowns stay
            // off.
            using (var run = new ProgramRun("{ \"DEBUG_EnforceOsLockdowns\": false, \"DEBUG_EnableDEBUGMODE\": true }"))
            {
                run.WaitForPage();
                run.Key(F9, 0);
                run.WaitForScript(s => s.Contains("showNotification('Dark mode activated')"));
                // The toast alone is not enough: the static flag in the running program must also
                // have flipped.
                Assert.True((bool)run.Static("SelmeNex.Domain.Services.Application.Remote.ReplayApp", "FEATURE_DarkMode"));
            }
        }

        [Fact]
        public void alt_i_is_refused_while_not_unlocked()
        {
            // Import is enabled, so the refusal can only come from the not-unlocked state and not
            // from a disabled feature.
            using (var run = new ProgramRun("{ \"DEBUG_EnforceOsLockdowns\": false, \"FEATURE_EnableImportProfile\": true }"))
            {
                run.WaitForPage();
                run.Key(I, Alt);
                run.WaitForLog("Not unlocked yet");
                // Waits a full second for a form that must not appear.
                Assert.Null(run.Form("EtoImportForm", TimeSpan.FromSeconds(1)));
            }
        }

        [Fact]
        public void restart_starts_the_program_again_with_its_arguments_and_is_restart_or_is_reset()
        {
            // Same check for both values of reset, each with its own temporary directory and
            // container.
            foreach (var reset in new[] { false, true })
            {
                var dir = Path.Combine(Path.GetTempPath(), "selmenex-restart-" + Guid.NewGuid().ToString("N"));
                var os = new RecordingOsServices { Args = new[] { "SelmeNex.Mac.dll", "--link", "selmenex://assessment?test=t1", "--is-reset" } };
                // Only the services Restart needs are registered, with the recording IOsServices
                // in place of the real one.
                using (var container = ReplayApp.Create(cb =>
                {
                    cb.RegisterInstance(new ReplayConsts { AppWorkingDirectory = Path.Combine(dir, "app"), UserWorkingDirectory = Path.Combine(dir, "user") }).AsImplementedInterfaces();
                    cb.RegisterType<RemoteClientConfigManager>().AsImplementedInterfaces().SingleInstance();
                    cb.Register(_ => new StandInProfileManager()).As<IProfileManager>();
                    cb.RegisterType<PageBrowser>().As<IReplayBrowser>();
                    cb.Register(_ => new System.Net.Http.HttpClient());
                    cb.RegisterInstance(os).As<IOsServices>();
                }))
                    container.Resolve<IReplayApp>().Restart(reset);
                Directory.Delete(dir, true);

                Assert.Equal(ReplayApp.OsPath, os.Started.FileName);
                Assert.Equal("--link selmenex://assessment?test=t1 " + (reset ? "--is-reset" : "--is-restart"), os.Started.Arguments);
            }
        }

        /// <summary>
        /// Records the start of the new process instead of starting it.
        /// </summary>
        class RecordingOsServices : IOsServices
        {
            /// <summary>
            /// Returned as the current command line, so Restart works from these arguments.
            /// </summary>
            public string[] Args;
            /// <summary>
            /// Holds the start info of the last Run call, read by the assertions.
            /// </summary>
            public ProcessStartInfo Started;

            public Process GetCurerntProcess() => Process.GetCurrentProcess();
            public Process Run(ProcessStartInfo startInfo)
            {
                Started = startInfo;
                // No process is started; null is returned instead.
                return null;
            }

            public string[] GetCurrentProcessCommandLineArgs() => Args;
        }

        /// <summary>
        /// Finds the one direct child whose runtime type name matches; Single throws on none or
        /// several.
        /// </summary>
        static dynamic Child(dynamic parent, string typeName) =>
            ((IEnumerable)parent.Children).Cast<dynamic>().Single(c => c.GetType().Name == typeName);
    }
}
