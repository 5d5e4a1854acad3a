/*
 * Checks the page-to-host API: requests go through run.Call to the program's handlers and replies
 * come back as the script the page receives, where "', false," marks success and "', true," marks
 * an error. One test covers several handler families plus refused and unknown calls; the other
 * runs the reliability script under node with stubbed window and document objects to check what it
 * sets up on its own.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using SelmeNex.Domain.Interface;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser;
using Xunit;

namespace SelmeNex.Tests
{
    /// <summary>
    /// The page's calls to the host, posted to the web view's "replayapi" handler as the page's
    /// bridge does, answered through the program's own handlers by window.replayApiResponse.
    /// </summary>
    [Collection(MainThreadCollection.Name)]
    public class PageApiTests
    {
        [Fact]
        public void every_handler_family_answers_the_page_and_refused_calls_get_the_error_reply()
        {
            using (var run = new ProgramRun())
            {
                run.WaitForPage();
                // Handlers are called only after the injected notifications script is seen, so the
                // page side is ready.
                run.WaitForScript(s => s.Contains("function showNotification(message)"), "the notifications script was not injected");

                // The handlers' events reach the page through the bridge's publish.
                run.WaitForScript(s => s.Contains("window.__windowsAppHostObject.publish('remote', 'statusChanged'"), "no remote status was published");
                // The record set here is read back by the next call.
                Assert.Contains("', false,", run.Call("hostApp.setDeviceRecord", "{\"id\":\"desk-7\",\"name\":\"Room 2\"}"));
                Assert.Contains("desk-7", run.Call("hostApp.getDeviceRecord"));
                Assert.Contains("', false,", run.Call("battery.getStatus"));
                Assert.Contains("', false,", run.Call("keyboardLayout.getLayouts"));
                Assert.Contains("', false,", run.Call("remote.getStatus"));

                // A 25-character id is refused with the error flag and an "invalid format"
                // message.
                var tooLong = run.Call("hostApp.setDeviceRecord", "{\"id\":\"" + new string('x', 25) + "\"}");
                Assert.Contains("', true,", tooLong);
                Assert.Contains("invalid format", tooLong);
                // An unknown API name gets a "No handler for" reply rather than no reply.
                Assert.Contains("No handler for", run.Call("nothing.here"));
                Assert.Contains("', true,", run.Call("ExtractData.sendToExtractor", "\"{}\""));
            }
        }

        [Fact]
        public void the_refresh_script_on_its_own_sets_up_show_refresh_and_a_page_of_hidden_elements_is_blank()
        {
            // The reliability script (retry part off) run by node on a page whose one element is hidden.
            ReplayApp.FEATURE_NetworkMonitorShowRetry = false;
            var file = Path.GetTempFileName();
            try
            {
                // Stubs: window is globalThis, every element's computed display is none, and the
                // document holds one element with empty text.
                File.WriteAllText(file, "window = globalThis; window.getComputedStyle = () => ({ display: 'none' });\n" +
                    "document = { querySelectorAll: () => [{ textContent: '' }], createElement: () => ({ style: {} }), documentElement: { appendChild() { } } };\n" +
                    new ReliableTransfersPageApi(new ReplayConsts(), null).Script + "\nconsole.log('page:', typeof window.showRefresh, isDOMVisible());");
                var node = Process.Start(new ProcessStartInfo("node", file) { RedirectStandardOutput = true, RedirectStandardError = true });
                var output = node.StandardOutput.ReadToEnd() + node.StandardError.ReadToEnd();
                node.WaitForExit();
                // showRefresh must be defined as a function even with retry off, and a page whose
                // only element is hidden counts as not visible.
                Assert.Contains("page: function false", output);
            }
            finally
            {
                ReplayApp.FEATURE_NetworkMonitorShowRetry = true;
                File.Delete(file);
            }
        }
    }
}
