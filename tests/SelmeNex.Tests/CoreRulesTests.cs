/*
 * Checks program rules that run without the macOS main thread or any dialog. These are parsing of
 * the --link launch argument, seeding and reading of the replay config file, when a new config
 * must be applied, which address an update check asks, how the Rxnx helpers end in errors, and the
 * timeout monitor in Errors. Process-wide state is touched only through ReplayApp.Config, which
 * one test resets to a default config before comparing. CfgStore records the URL the update
 * manager asks for, and PostedFailures runs posted work inline and keeps whatever it throws.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using Xunit;

namespace SelmeNex.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void launch_link_from_args_gives_the_start_url_with_otc_and_session()
        {
            var link = ReplayLaunchLink.FromArgs(new[] { "--link", "SelmeNex://assessment?test=https://exam.local/t1&session=s42&otc=9911" });

            Assert.Equal("https://exam.local/t1", link.TestUrl);
            Assert.Equal("https://exam.local/t1?otc=9911&session=s42", link.StartUrl);
            // A plain web address after --link is not a launch link, and no arguments at all also
            // give null.
            Assert.Null(ReplayLaunchLink.FromArgs(new[] { "--link", "https://exam.local/t1" }));
            Assert.Null(ReplayLaunchLink.FromArgs(new string[0]));
        }

        [Fact]
        public void launch_link_without_otc_starts_with_the_session_only()
        {
            // The lower-case scheme parses here just as the mixed-case one does in the previous
            // test; with no otc, only session is appended.
            var link = ReplayLaunchLink.FromString("selmenex://assessment?test=https://exam.local/t1&session=s42");

            Assert.Null(link.OTC);
            Assert.Equal("https://exam.local/t1?session=s42", link.StartUrl);
        }

        [Fact]
        public void config_detect_seeds_a_missing_file_and_reads_an_existing_one()
        {
            // The file sits in a "sub" folder that does not exist yet, so the File.Exists check
            // below also shows that Detect creates the missing folders when it seeds the file.
            var dir = Path.Combine(Path.GetTempPath(), "selmenex-cfg-" + Guid.NewGuid().ToString("N"));
            var file = Path.Combine(dir, "sub", "replay.cfg");
            try
            {
                var seeded = ReplayAppConfig.Detect(file);

                Assert.True(File.Exists(file));
                Assert.True(seeded.FEATURE_EnableExportStudentResponse);
                Assert.False(seeded.FEATURE_EnablePwaKiosk);

                // Only two keys are written; FEATURE_AdditionalMacOSPermissions, which is absent
                // from the file, is still asserted true, so keys missing from an existing file
                // keep their default values.
                File.WriteAllText(file, "{ \"StartupUrl\": \"https://exam.local/start\", \"FEATURE_EnableCtrlO\": true }");
                var read = ReplayAppConfig.Detect(file);

                Assert.Equal("https://exam.local/start", read.StartupUrl);
                Assert.True(read.FEATURE_EnableCtrlO);
                Assert.True(read.FEATURE_AdditionalMacOSPermissions);
                Assert.NotEqual(seeded, read);
            }
            finally
            {
                // The whole temp tree is removed even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void a_config_changing_only_the_startup_url_is_applied()
        {
            // The comparison is against this process-wide config, so it is reset first: a default
            // config then needs no update, while one that differs only in StartupUrl does.
            ReplayApp.Config = new ReplayAppConfig();

            Assert.True(ReplayAppWorkflow.IsRequiredToUpdateReplayCfg(new ReplayAppConfig { StartupUrl = "https://exam.local/start" }));
            Assert.False(ReplayAppWorkflow.IsRequiredToUpdateReplayCfg(new ReplayAppConfig()));
        }

        [Fact]
        public void updates_are_checked_at_the_updates_host_of_the_given_address()
        {
            var store = new CfgStore();
            // Asked is checked right after Subscribe, so the store must be asked during the
            // subscription; here the host's "school" label becomes "updates", and the scheme and
            // path are kept.
            new ReplayAppAutoUpdateManager(null, null, store, null).CheckForUpdates("https://exam.school.replay.example/testplayer/home").Subscribe();

            Assert.Equal("https://exam.updates.replay.example/testplayer/home", store.Asked);
        }

        [Fact]
        public async Task a_cancelled_task_and_a_posted_action_that_throws_end_in_an_error()
        {
            // The Timeout keeps the await from hanging if the sequence never ends; a pre-cancelled
            // token makes the task cancelled at once.
            var cancelled = await Record.ExceptionAsync(async () =>
                await Rxnx.Create(() => Task.FromCanceled<int>(new CancellationToken(true))).Timeout(TimeSpan.FromSeconds(5)));
            Assert.IsType<TaskCanceledException>(cancelled);

            var context = new PostedFailures();
            Exception error = null;
            // PostedFailures runs the post inline, so error is already set when Subscribe returns;
            // an empty Caught shows the throw reached OnError instead of escaping the posted
            // callback.
            Rxnx.Run(context, () => throw new InvalidOperationException("posted")).Subscribe(_ => { }, e => error = e);
            Assert.IsType<InvalidOperationException>(error);
            Assert.Empty(context.Caught);
        }

        [Fact]
        public void a_monitor_fires_at_its_timeout_and_an_unsubscribe_reaches_the_work()
        {
            var fired = new ManualResetEventSlim();
            // With a 100 ms timeout, the callback is expected well inside the 10 s wait; the using
            // disposes the monitor afterwards.
            using (Errors.MonitorTimeout("work", () => { }, TimeSpan.FromMilliseconds(100), fired.Set))
                Assert.True(fired.Wait(TimeSpan.FromSeconds(10)), "the timeout did not fire");

            var work = new Subject<int>();
            // Disposing the subscription at once must pass through the monitor to the subject,
            // leaving it with no observers.
            Errors.MonitorTimeout("work", work, TimeSpan.FromMinutes(1)).Subscribe().Dispose();
            Assert.False(work.HasObservers);
        }

        private sealed class CfgStore : IReplaySupportServiceClient
        {
            public string Asked;
            /// <summary>
            /// Records the URL it is asked for and answers with an empty sequence, so the update
            /// check finds no config.
            /// </summary>
            public IObservable<ReplayAppConfig> GetCfgForUrl(string url) { Asked = url; return Observable.Empty<ReplayAppConfig>(); }
            public IObservable<Unit> Save(string url, ReplayAppConfig cfg) => null;
            public IObservable<ReplayAppConfig> OnCfgUpdated() => null;
        }
    }

    /// <summary>
    /// Runs what is posted to it at once, keeping what the posted work throws.
    /// </summary>
    internal sealed class PostedFailures : SynchronizationContext
    {
        public readonly ConcurrentQueue<Exception> Caught = new ConcurrentQueue<Exception>();

        public override void Post(SendOrPostCallback d, object state)
        {
            // Runs on the caller's thread instead of queuing, so a test sees the outcome before
            // Post returns.
            try { d(state); }
            catch (Exception e) { Caught.Enqueue(e); }
        }
    }
}
