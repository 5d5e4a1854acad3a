using System;
using System.IO;
using System.Linq;
using System.Threading;
using SelmeNex.Domain.Services.Application.App;
using Xunit;

namespace SelmeNex.Tests
{
    [Collection(MainThreadCollection.Name)]
    public class StartupNavigationTests
    {
        const string Link = "selmenex://assessment?test=localhost:8886/index.html&session=s42&otc=9911";

        [Fact]
        public void with_lockdowns_on_the_failing_index_html_check_stops_the_start_with_its_message()
        {
            using (var run = new ProgramRun("{ \"DEBUG_EnforceOsLockdowns\": true }", beforeStart: r =>
            {
                // The pages a previous start served; they are not the distribution's.
                Directory.CreateDirectory(Path.Combine(r.UserDir, "web", "indexhtml"));
                File.WriteAllText(Path.Combine(r.UserDir, "web", "indexhtml", "index.html"), "<html></html>");
                // The modules that set the app's exit never load, so its exit ends Main here, not the test host.
                r.Type("SelmeNex.Domain.Services.Application.Remote.ReplayApp").GetField("Exit").SetValue(null, (Action)(() =>
                {
                    r.Type("SelmeNex.macOS.AppDelegate").GetProperty("AllowExit").SetValue(null, true);
                    r.App.Terminate(null);
                }));
            }))
            {
                var alert = run.Prompt();
                Assert.StartsWith("Indexhtml Distribution integrity check failed (", (string)alert.Text);
                Assert.Equal("Error", (string)alert.Caption);
                run.Answer(alert, "Ok");

                Assert.True(SpinWait.SpinUntil(() => run.Ended, ProgramRun.Timeout), "the start did not end");
                Assert.Contains("Step 'Integrity check…' failed with: Indexhtml Distribution integrity check failed", run.Log);
                Assert.DoesNotContain("Loading modules", run.Log);
            }
        }

        [Fact]
        public void a_new_window_link_loads_in_place_back_is_refused_zoom_is_kept_and_a_blob_link_is_saved()
        {
            var config = "{ \"DEBUG_EnforceOsLockdowns\": false, \"FEATURE_ProcessReaper\": false, \"FEATURE_HardwareBackButtonProtection\": true }";
            // An argument that is no launch link leaves the start page.
            using (var run = new ProgramRun(config, new[] { "--not-a-link" }))
            {
                // The start page loads twice (the browser's creation, then its page API host): let both end.
                Assert.True(SpinWait.SpinUntil(() => run.Log.Split("WKNavigated to: " + ProgramRun.StartPage).Length > 2, ProgramRun.Timeout));
                var web = run.WebView;
                var page = "http://localhost:8886/splash.html";
                web.ClickLink(Url(run, page), true);
                run.WaitForPage(page);

                web.GoBack();
                run.WaitForLog("Blocked back button from page: " + ProgramRun.StartPage);
                Assert.Equal(page, (string)web.Url.AbsoluteString);

                // A zoom a page was opened with is carried on to the next page (the zoom redirect).
                web.ClickLink(Url(run, "http://localhost:8886/index.html?pages=a&zoom=1.5"), false);
                run.WaitForPage("http://localhost:8886/index.html?pages=a&zoom=1.5");
                web.ClickLink(Url(run, "http://localhost:8886/index.html?pages=b"), false);
                run.WaitForPage("http://localhost:8886/index.html?pages=b&zoom=1.5");

                // The page's blob is saved under its suggested name where the dialog factory puts it.
                var blob = "blob:http://localhost:8886/" + Guid.NewGuid().ToString("N");
                var saved = Path.GetFullPath(blob.Split('/').Last());
                web.Blobs[blob] = new byte[] { 1, 2, 3 };
                try
                {
                    web.ClickLink(Url(run, blob), false);
                    run.WaitForLog("Downloaded " + blob);
                    Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(saved));
                }
                finally
                {
                    File.Delete(saved);
                }
            }
        }

        [Fact]
        public void a_launch_link_argument_opens_its_start_url_and_one_handed_on_later_is_taken()
        {
            using (var run = new ProgramRun("{ \"DEBUG_EnforceOsLockdowns\": false, \"FEATURE_ProcessReaper\": false }", new[] { Link }))
            {
                run.WaitForLog("Starting browser at https://localhost:8886/index.html?otc=9911&session=s42&isReplay");

                // The OS hands the running app another link: the browser goes to its start URL.
                run.App.OpenUrls(Url(run, Link.Replace("s42", "s43")));
                Assert.True(SpinWait.SpinUntil(() => ((dynamic)run.Static("SelmeNex.Domain.Services.Application.Remote.ReplayApp", "LaunchedWith")).Session == "s43", ProgramRun.Timeout));
            }
        }

        [Fact]
        public void a_paired_client_starts_at_the_discovery_page()
        {
            using (var run = new ProgramRun(beforeStart: r =>
            {
                Directory.CreateDirectory(r.UserDir);
                File.WriteAllText(Path.Combine(r.UserDir, "remote.json"), new SelmeNex.Domain.Interfaces.Remote.RemoteClientConfig { IsParied = true }.ToSignedJson());
            }))
                run.WaitForPage("http://localhost:8886/index.html?pages=discovery&isReplay");
        }

        static dynamic Url(ProgramRun run, string url) => Activator.CreateInstance(run.Type("Foundation.NSUrl"), url);
    }
}
