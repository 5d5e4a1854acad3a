/*
 * Builds and starts one embedded EmbedIO web server that serves the app's pages and APIs. Create
 * points a LocalDirFileProvider at the bundled index zip, the profile's test package zip and a web
 * cache folder, then hands it to CreateWith. CreateWith adds the header, CORS, error-API and
 * injected modules, restarts the server one second after any stop, and emits it once it first
 * listens. The resulting observable is cached and replayed, so later callers share one server
 * whatever url or modules they pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Cors;
using EmbedIO.Files;
using EmbedIO.WebApi;
using Rxns;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.Maui.App;

public class EmbedIOWebServerFactory : IReplayEmbedIOWebApiFactory
{
    private readonly string _indexHtmlPath;
    private readonly IReplayAppConsts _consts;
    private readonly IProfileManager _profileManager;
    private readonly IWebModule[] _modules;
    /// <summary>
    /// Set after the first emission so later state changes, including the restarts after a stop,
    /// never call OnNext on the already completed observer.
    /// </summary>
    private bool _setup = false;
    /// <summary>
    /// Cached result of the first CreateWith call; once set, later calls return it and their url
    /// and modules are ignored.
    /// </summary>
    private IObservable<WebServer> _webServer;
    /// <summary>
    /// Static slot that WebViewBrowserFactory passes as the extra modules of its Create call.
    /// </summary>
    public static WebApiModule[] HotLoadModules;

    public EmbedIOWebServerFactory(string indexHtmlPath, IReplayAppConsts consts, IProfileManager profileManager, IWebModule[] modules)
    {
        _indexHtmlPath = indexHtmlPath;
        _consts = consts;
        _profileManager = profileManager;
        _modules = modules;
    }

    public IObservable<WebServer> CreateWith(string url, params IWebModule[] api)
    {
        if (_webServer != null)
        {
            return _webServer;
        }

        var creator = Rxn.Create<WebServer>(o =>
        {
            // Global EmbedIO default MIME type, so this changes it for every server in the
            // process, not just this one.
            MimeType.Default = "text/html";
            Logger.LogDebug("Starting webserver listening on: " + url);
            // The server signature is only set in debug mode; otherwise it is set to null.
            WebServer.Signature = ReplayApp.DEBUG_EnableDEBUGMODE ? "Replay Api Server" : null;
            var server = new WebServer(opt => opt.WithUrlPrefix(url).WithMode(HttpListenerMode.EmbedIO));
            // Error reports under /common/error go to this controller, and its results are written
            // with UseReplaySerilisationInstead below.
            var webapi = new WebApiModule("/common/error", UseReplaySerilisationInstead)
                .WithController<InsightsErrorsController>(() => new InsightsErrorsController());


            // EmbedIO runs modules in the order added; the two header modules are not final
            // handlers, so they only decorate the response before CORS, the error API and then the
            // injected modules see the request.
            server = server
                .WithModule(new ServiceWorkerModule("/"))
                .WithModule(new InsightsSpecificFixesXmlHttpContentTypeModule("/"))
                .WithModule(new CorsModule("/", "*", "*", "*"))
                .WithModule(webapi)
                .HandleUnhandledException((context, exception) =>
                {
                    // Failed source-map requests are kept out of the log.
                    if (!context.RequestedPath.EndsWith(".map"))
                    {
                        Logger.LogDebug($"[===API=={context.Request.Url}:{exception}=================]");
                    }

                    return Task.CompletedTask;
                });
            // Container-supplied modules such as /replayApi come before the per-call ones, so on
            // the Create path the file provider is added last.
            foreach (var module in _modules.Concat(api))
            {
                server = server.WithModule(module);
            }

            // Static hook shared by every file handler: each miss is logged with its url and
            // whether the second argument was null, then turned into a 404.
            FileRequestHandler.ThrowNotFound = (c, r) =>
            {
                Logger.LogDebug($"{c.Request.Url} : isnull({r == null})", "404");
                throw HttpException.NotFound();
            };
            // Runs the replaceable test-package hook once per server build.
            OnTestPackageUpdated();
            // Kept as a delegate so the state handler can call it again to retry; errors from
            // RunAsync are logged instead of thrown.
            Func<IDisposable> startWebServer = () => Logger.CatchAndLogErrors(server.RunAsync().ToObservable());

            server.StateChanged += (s, e) =>
            {
                Logger.LogDebug($"WebServer New State - {e.NewState}");
                // On Android a Stopped state also counts as the first start, so the caller still
                // gets the server while the retry below runs.
                var isAndroidFirstStart = ReplayApp.Platform == ReplayPlatform.Android && e.NewState == WebServerState.Stopped;
                if (e.NewState == WebServerState.Stopped)
                {
                    Logger.LogInfo("Detected failure starting webserver, retrying...", "WARNING");

                    Logger.CatchAndLogErrors(Rxn.Then(TimeSpan.FromSeconds(1), false)
                        .Do(_ => startWebServer()));
                }
                // The | binds tighter than &&, so this reads !_setup && (Listening or Android
                // stop), and the server is emitted at most once.
                if (!_setup && e.NewState == WebServerState.Listening | isAndroidFirstStart)
                {
                    o.OnNext(server);
                    o.OnCompleted();
                    _setup = true;
                }
            };
            
            return startWebServer();
        })
            .Replay(1)
            .AutoConnect();
        return _webServer = creator;
    }

    public IObservable<WebServer> Create(string url, params IWebModule[] api)
    {
        // Both paths pass through the debug log; the array lists the bundled index zip and the
        // profile's testpackage.zip.
        var zips = new string[]
        {
            Logger.LogDebug(_indexHtmlPath, "INDXEHTML"),
            Logger.LogDebug(System.IO.Path.Combine(_profileManager.GetOrCreateProfileDirectory(), "testpackage.zip"), "TESTPACKGEZIP"),
        };
        var webRoot = Path.Combine(_consts.UserWorkingDirectory, "web");
        // The static cache dir is set before the provider is built, both pointing at the web
        // folder under the user working directory.
        LocalDirFileProvider.SetCacheDir(webRoot);
        var fileProvider = new LocalDirFileProvider(zips, webRoot);
        return CreateWith(url, fileProvider);
    }

    /// <summary>
    /// Response serializer for the Web API modules: writes data as JSON via ToJson in UTF-8 without
    /// a byte-order mark, compressed when the client allows it; null data writes an empty body.
    /// </summary>
    public static async Task UseReplaySerilisationInstead(
        EmbedIO.IHttpContext context,
        object data)
    {
        using (var text = context.OpenResponseText(new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), preferCompression: true))
        {
            await text.WriteAsync(data?.ToJson()).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Static no-op hook called during each server build; other code can assign it to react to a
    /// new test package.
    /// </summary>
    public static Action OnTestPackageUpdated = () =>
    {
    };
}

internal class FilesModul
{
}
