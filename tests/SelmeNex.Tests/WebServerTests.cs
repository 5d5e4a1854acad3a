/*
 * Starts one local web server the way the program does and checks what it serves. The fixture
 * writes a test package zip into a temp user directory, builds an Autofac container with the web
 * server module, resolves the factory and waits up to ten seconds for the started server. xUnit
 * builds that one fixture for the whole WebServerTests class, so the server, the container and the
 * captured log are shared by every test, and anything the server stores carries over from one test
 * to the next. The fixture also wraps the global log output so tests can search logged lines, and
 * Dispose restores the previous output after stopping the server.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using EmbedIO;
using Rxns;
using SelmeNex.Domain.Interface;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Browser;
using SelmeNex.Maui.App;
using Xunit;

namespace SelmeNex.Tests
{
    /// <summary>
    /// One local web server, resolved and started as the program does (EmbedIoWebServerModule, the
    /// factory's Create), on its own port, with the app's pages and a test package in a temp dir.
    /// </summary>
    public class WebServerFixture : IDisposable
    {
        public const string Url = "http://127.0.0.1:28886";
        // A dot in the folder's path, as app data paths have (~/.local/share).
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "selmenex.web-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The log hook fills this while requests are served, and a concurrent queue lets the tests
        /// read it while lines may still be added.
        /// </summary>
        public readonly ConcurrentQueue<string> Logged = new ConcurrentQueue<string>();
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(Url) };
        private readonly Action<string, string> _output;
        public readonly IContainer Container;
        public readonly WebServer Server;

        public WebServerFixture()
        {
            // The previous output is kept so every line still reaches it and so Dispose can put it
            // back; otherwise later tests would keep writing into this fixture's queue.
            _output = LogExtensions.Output;
            LogExtensions.Output = (level, line) =>
            {
                _output?.Invoke(level, line);
                Logged.Enqueue(line);
            };

            // Only the working directory is set, and the server's files go under Dir: the pages
            // under web/indexhtml, which a test checks, and the package zip written next.
            var consts = new ReplayConsts { UserWorkingDirectory = Dir };
            Directory.CreateDirectory(Path.Combine(Dir, "web"));
            using (var zip = ZipFile.Open(Path.Combine(Dir, "web", "testpackage.zip"), ZipArchiveMode.Create))
            {
                // Each packaged file may have a ".meta" JSON beside it: connect.meta gives
                // response headers, and data.meta maps the query "v=2" to the suffix v2, so
                // /testplayer2/data?v=2 is answered with data.v2 ("second").
                zip.CreateEntry("testplayer2/"); // a folder entry, as zip tools write them
                Add(zip, "testplayer2/App.js", "console.log('testplayer');");
                Add(zip, "testplayer2/connect", "{\"ok\":true}");
                Add(zip, "testplayer2/connect.meta", "{\"headers\":{\"Content-Type\":\"application/json\",\"X-Package\":\"1\"}}");
                Add(zip, "testplayer2/data", "first");
                Add(zip, "testplayer2/data.meta", "{\"queries\":{\"v=2\":\"v2\"}}");
                Add(zip, "testplayer2/data.v2", "second");
            }

            var cb = new ContainerBuilder();
            cb.RegisterInstance(consts).As<IReplayAppConsts>();
            // This browser factory throws when called, which meets the module's dependency while
            // making any request path that tries to open a browser fail the test.
            cb.RegisterInstance<Func<IReplayBrowser>>(() => throw new NotSupportedException());
            cb.RegisterType<EmbedIOProfileManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterModule<EmbedIoWebServerModule>();
            Container = cb.Build();

            // Create returns an observable; Timeout turns a start that never finishes into an
            // error after ten seconds, and Wait blocks the constructor until the started server
            // arrives.
            Server = Container.Resolve<IReplayEmbedIOWebApiFactory>()
                .Create("http://*:28886/")
                .Timeout(TimeSpan.FromSeconds(10))
                .Wait();
        }

        private static void Add(ZipArchive zip, string name, string content)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(content);
            }
        }

        public void Dispose()
        {
            // The server is stopped before the container that built it is disposed.
            Server.Dispose();
            Container.Dispose();
            Http.Dispose();
            LogExtensions.Output = _output;
            try
            {
                // Deleting can throw IOException while a file is still held open; it is ignored so
                // cleanup does not fail the run.
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    public class WebServerTests : IClassFixture<WebServerFixture>
    {
        private readonly WebServerFixture _web;

        public WebServerTests(WebServerFixture web)
        {
            _web = web;
        }

        [Fact]
        public async Task serves_the_app_pages_and_test_package_files_under_their_path()
        {
            var index = await _web.Http.GetAsync("/index.html");
            // The zip entry is App.js, so asking for app.js checks that package paths are matched
            // regardless of case.
            var app = await _web.Http.GetStringAsync("/testplayer2/app.js");

            Assert.Equal("text/html", index.Content.Headers.ContentType.MediaType);
            Assert.Contains("remote.connect", await index.Content.ReadAsStringAsync());
            Assert.Contains("window.__rstatus", await _web.Http.GetStringAsync("/splash.html"));
            Assert.True(File.Exists(Path.Combine(_web.Dir, "web", "indexhtml", "index.html")));
            Assert.Equal("console.log('testplayer');", app);
        }

        [Fact]
        public async Task a_package_file_gets_the_headers_of_its_meta_file_and_its_query_variant()
        {
            var connect = await _web.Http.GetAsync("/testplayer2/connect");

            Assert.Equal("application/json", connect.Content.Headers.ContentType.MediaType);
            Assert.Equal("1", connect.Headers.GetValues("X-Package").Single());
            Assert.Equal("{\"ok\":true}", await connect.Content.ReadAsStringAsync());
            Assert.Equal("second", await _web.Http.GetStringAsync("/testplayer2/data?v=2"));
            // A query string that is not listed (a cache-buster) gets the file itself.
            Assert.Equal("first", await _web.Http.GetStringAsync("/testplayer2/data?cb=1"));
        }

        [Fact]
        public void a_later_create_gets_the_server_already_started()
        {
            // A second Create with the same prefix must give back the running instance instead of
            // starting another server on the same port.
            var again = _web.Container.Resolve<IReplayEmbedIOWebApiFactory>().Create("http://*:28886/").Timeout(TimeSpan.FromSeconds(10)).Wait();

            Assert.Same(_web.Server, again);
        }


        [Fact]
        public async Task an_unknown_path_is_answered_without_a_body()
        {
            var missing = await _web.Http.GetAsync("/testplayer2/missing.html");

            // An unknown path gets 200 with an empty body, not 404.
            Assert.Equal(HttpStatusCode.OK, missing.StatusCode);
            Assert.Equal("", await missing.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task the_javascript_error_endpoint_logs_the_body()
        {
            // The endpoint takes a GET carrying a body and logs that body with " [JSERROR]"
            // appended, which is what the assertion looks for in Logged.
            var request = new HttpRequestMessage(HttpMethod.Get, "/common/error/logjavascripterror")
            {
                Content = new StringContent("TypeError: x is undefined at app.js:3", Encoding.UTF8)
            };

            var response = await _web.Http.SendAsync(request);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("TypeError: x is undefined at app.js:3 [JSERROR]", _web.Logged);
        }

        [Fact]
        public async Task the_support_store_saves_and_returns_a_config_per_url()
        {
            // The url is escaped so its own slashes and colon fit inside the query string.
            var url = Uri.EscapeDataString("https://exam.local/testplayer/home");
            var save = await _web.Http.PostAsync("/replayApi/save?url=" + url,
                new StringContent("{\"startupUrl\":\"https://exam.local/start\"}", Encoding.UTF8));

            var saved = await _web.Http.GetStringAsync("/replayApi/?url=" + url);

            Assert.Equal(HttpStatusCode.OK, save.StatusCode);
            Assert.Contains("https://exam.local/start", saved);
            // A url that was never saved returns nothing of the first url's config.
            Assert.DoesNotContain("https://exam.local/start", await _web.Http.GetStringAsync("/replayApi/?url=other"));

            // A url that is part of the first keeps a config of its own, and the first keeps its.
            var part = Uri.EscapeDataString("https://exam.local/testplayer");
            await _web.Http.PostAsync("/replayApi/save?url=" + part, new StringContent("{\"startupUrl\":\"https://exam.local/part\"}", Encoding.UTF8));
            Assert.Contains("https://exam.local/start", await _web.Http.GetStringAsync("/replayApi/?url=" + url));
            Assert.Contains("https://exam.local/part", await _web.Http.GetStringAsync("/replayApi/?url=" + part));
        }
    }
}
