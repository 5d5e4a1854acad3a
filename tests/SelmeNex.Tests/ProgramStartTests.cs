using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Xunit;

namespace SelmeNex.Tests
{
    [Collection(MainThreadCollection.Name)]
    public class ProgramStartTests
    {
        [Fact]
        public async Task main_opens_the_start_page_from_the_local_server_answers_page_calls_and_exit_ends_it()
        {
            using (var run = new ProgramRun())
            {
                run.WaitForPage();
                using (var http = new HttpClient())
                    Assert.True((await http.GetAsync("http://localhost:8886/index.html")).IsSuccessStatusCode);
                // It listens on this machine's loopback only, not on its network addresses.
                var listening = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Where(e => e.Port == 8886).ToArray();
                Assert.NotEmpty(listening);
                Assert.All(listening, e => Assert.True(IPAddress.IsLoopback(e.Address), e + " is not a loopback address"));
                Assert.Contains(run.Scripts, s => s.Contains("window.__rstatus('startup', 'status', 'Loading modules')"));
                // A page call through the web view's "replayapi" handler is answered by replayApiResponse.
                Assert.Contains("false", run.Call("hostApp.getAppVersionInfo"));
                // A console line posted to the "logging" handler reaches the host's log.
                run.Post("logging", "JS log: exam page ready");
                run.WaitForLog("JS log: exam page ready");
                Assert.Contains("Loading module: MacReplayApp", run.Log);
                Assert.Contains("WKNavigated to: " + ProgramRun.StartPage, run.Log);

                Assert.True(run.Exit(), "Main did not return after ReplayApp.Exit");
            }
        }
    }
}
