/*
 * Hands out one browser with its API host, built on first request together with the local web
 * server. The first subscription resolves the browser from the shared container, starts the server
 * on localhost port 8886 with the static hot-load modules, stores the server and navigates only if
 * the browser is elsewhere. Later subscriptions get the cached pair at once, without navigating to
 * their url.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using EmbedIO;
using EmbedIO.WebApi;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Browser;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;
using Rxns.Interfaces;
using Autofac;

namespace SelmeNex.Maui.App;

public class WebViewBrowserFactory : IReplayBrowserFactory
{
    private readonly IReplayEmbedIOWebApiFactory _webApiFactory;
    /// <summary>
    /// Static so other code can reach the running server once the first Create has finished.
    /// </summary>
    public static EmbedIO.WebServer _webServer;
    private BrowserAndApi _api;
    private IReplayBrowser _browser;
    private ILifetimeScope _container => ReplayAppBridge.ReplayContainer;
    private readonly object locker = new object();

    public WebViewBrowserFactory(IReplayEmbedIOWebApiFactory webApiFactory)
    {
        _webApiFactory = webApiFactory;
    }

    public IObservable<BrowserAndApi> Create(string url, IUrlRequestHandler requestHandler)
    {
        return Rxn.Create<BrowserAndApi>(o =>
        {
            // The lock keeps two first subscriptions from both resolving a browser; it covers only
            // building the chain, not the server start.
            lock (locker)
            {
                if (_browser != null)
                {
                    Logger.LogDebug("Using cached browser host");
                    o.OnNext(_api);
                    o.OnCompleted();
                    return Disposable.Empty;
                }

                _browser = _container.Resolve<IReplayBrowser>();
                _api = new BrowserAndApi { Browser = _browser, Api = new ReplayBrowserApiHost(_browser) };
                return _webApiFactory.Create("http://localhost:8886/", EmbedIOWebServerFactory.HotLoadModules).SelectMany(webServer =>
                    {
                        _webServer = webServer;
                        // Navigation is skipped when the current address already matches the url
                        // according to BasicallyEquals.
                        return !_browser.Address.Value().BasicallyEquals(url) ? _browser.NavigateTo(url).FirstAsync() : Observable.Return(url);
                    })
                    .Select(_ => _api).Subscribe(o);
            }
        });
    }
}
