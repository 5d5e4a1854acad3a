/*
 * Wraps a MAUI WebView as the app's replay browser and UI factory. The constructor turns the
 * WebView's Navigating and Navigated events into loading flags, address updates and network
 * errors, and those streams drive the rest: NavigateTo waits on the address stream, and
 * ShowBrowserForm builds or reuses one API host, registers it in the container and runs the
 * browser workflow until it ends. Script calls, including the splash and shutdown status messages,
 * go through ExecuteScript, which runs on the UI thread unless the static override supplies a
 * result. The event subscriptions live in a list that Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using Autofac;
using SelmeNex.App.App.Browser;
using SelmeNex.App.Helpers;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Browser;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Rxns;
using System.Reactive.Disposables;
using System.Linq;

namespace SelmeNex.Maui.App
{
    public class WebViewReplayBrowser : IReplayBrowser, IDisposable, IReplayUIFactory
    {
        private readonly WebView _webView;
        private readonly ICleanCacheManager _cleanCache;
        private readonly IProfileManager _profileManager;
        private readonly IReplayUIThread _uiThread;
        private readonly IReplayAppConsts _replayAppConsts;
        private readonly JSFixZoomHack _jSFixZoomHack;
        /// <summary>
        /// Starts with an empty string, so a new subscriber first gets the current address;
        /// NavigateTo skips that replayed value and waits for the next one.
        /// </summary>
        private readonly ISubject<string> _address = new BehaviorSubject<string>("");
        private readonly ISubject<ExitType> _onClosed = new Subject<ExitType>();
        private readonly ISubject<Exception> _errors = new Subject<Exception>();
        private readonly ISubject<bool> _isLoading = new Subject< bool>();
        /// <summary>
        /// Holds the two WebView event subscriptions made in the constructor.
        /// </summary>
        private readonly List<IDisposable> _resources = new List<IDisposable>();
        private IBrowserApiHost _browserApiHost;

        /// <summary>
        /// When set and returning a non-null observable, every ExecuteScript call is served by this
        /// hook and the WebView is never touched.
        /// </summary>
        public static Func<string, IObservable<string>> ExecuteScriptOverride;
        
        public IObservable<ExitType> OnClosed => _onClosed;
        public IObservable<bool> IsLoading => _isLoading;
        public IObservable<string> Address => _address;
        public IObservable<string> OnNetworkError => _errors.Select(e => e.Message);

        public WebViewReplayBrowser(WebView webView, ICleanCacheManager cleanCache, IProfileManager profile,
            IReplayUIThread uiThread, IReplayAppConsts replayAppConsts, JSFixZoomHack jSFixZoomHack)
        {
            _profileManager = profile;
            _uiThread = uiThread;
            _webView = webView;
            _cleanCache = cleanCache;
            _replayAppConsts = replayAppConsts;
            _jSFixZoomHack = jSFixZoomHack;

            // unfortunately, the convention for many MAUI controls is to use 'EventArgs' in their event registration
            //  as opposed to typed args. This means that the Rx 'FromEventPattern' function does not work because
            //  it always expects a typed argument.
            // To get around this, I am having to explicitly provide the type of WebNavigatingEventArgs to the FromEventPattern call. 
            Logger.CatchAndLogErrors(
                Observable.FromEventPattern<WebNavigatingEventArgs>(h => _webView.Navigating += h,
                        h => _webView.Navigating -= h)
                    .Do(_ =>
                    {
                        Logger.LogDebug("page load started", this);
                        _isLoading.OnNext(true);
                    }))
                .DisposedBy(_resources);

            Logger.CatchAndLogErrors(
                Observable.FromEventPattern<WebNavigatedEventArgs>(h => _webView.Navigated += h,
                        h => _webView.Navigated -= h)
                    .Do(e =>
                    {
                        Logger.LogDebug("page load ended", this);
                        _isLoading.OnNext(false);
                        switch (e.EventArgs.Result)
                        {
                            case WebNavigationResult.Success:
                                _jSFixZoomHack.SaveZoomSettingOfPage(e.EventArgs.Url).WaitR();
                                Logger.LogInfo("Navigated to: " + e.EventArgs.Url);
                                CurrentThreadScheduler.Instance
                                    .Run(() => _address.OnNext(e.EventArgs.Url));
                                break;
                            case WebNavigationResult.Failure:
                                var error = "Failed while loading: " + e.EventArgs.Url;
                                Logger.LogError(error);

                                // The error is pushed before the address, so OnNetworkError
                                // subscribers see the failure before any NavigateTo waiting on
                                // that address completes.
                                CurrentThreadScheduler.Instance
                                    .Run(() => _errors.OnNext(new Exception(error)));
                                
                                CurrentThreadScheduler.Instance
                                    .Run(() => _address.OnNext(e.EventArgs.Url));
                                break;
                            default:
                                Logger.LogDebug($"Unknown navigation code returned {e.EventArgs.Result}");
                                break;
                        }
                    }))
                .DisposedBy(_resources);
        }

        public void Dispose()
        {
            // Clearing after disposal means a second Dispose call finds an empty list and does
            // nothing more.
            _resources.DisposeAll();
            _resources.Clear();
        }

        public IDisposable ShowDevTools()
        {
            Logger.LogDebug("Refer to Replay documentation on how to view devtools on each platform");
            return Disposable.Empty;
        }

        public IObservable<Unit> ClearCache(string startupUrl) => _cleanCache.CleanCache(startupUrl);

        public IDisposable Reload( bool shouldClearCache)
        {
            // For example, shouldClearCache true yields "window.location.reload(true);".
            var script = $"window.location.reload({(shouldClearCache ? "true" : "false")});";
            return ExecuteScript(script).CatchAndLogErrors();
        }
        
        public IObservable<Unit> SetZoomLevel(double percentage)
        {
            Logger.LogDebug("zooming not implemented yet for Xamarin");
            return default(Unit).ToObservable();
        }

        public IDisposable SetNetworkThrottling(bool offline = false, int latency = 0, int download = 0, int upload = 0)
        {
            Logger.LogDebug("network throttling not implemented yet for Xamarin");
            return Disposable.Empty;
        }

        public void Init(string[] args)
        {
        }

        public IObservable<Unit> ShowSplashScreen(Func<IStatusForm, IObservable<Unit>> onShow)
        {
            return Rxn.DfrCreate(() => onShow(AttachStatusToPage()));
        }
        
        public IObservable<IBrowserApiHost> Create(string url, IBrowserApiHostFactory host, IProfileManager profile)
        {
            // The address subject doubles as the lock object, keeping concurrent callers from each
            // seeing a null host in the check below.
            lock (_address)
            {
                // Once a host exists it is reused: the call only navigates it to the new URL and
                // hands back the same host.
                if (_browserApiHost != null)
                {
                    return _browserApiHost.NavigateTo(url).Select(_ => _browserApiHost);
                }

                return Rxn.Create(() =>
                    {
                        Logger.LogInfo("Starting browser at " + url);

                        return host.Create(url);
                    })
                    .SelectMany((IBrowserApiHost browserApiHost) =>
                    {
                        _browserApiHost = browserApiHost;
                        // Only the first navigation result is awaited before the new host is
                        // returned, so the outer observable ends after one value.
                        return browserApiHost.NavigateTo(url).FirstOrDefaultAsync().Select(_ => browserApiHost);
                    });
            }
        }

        public IObservable<ExitType> ShowBrowserForm(string url)
        {
            Logger.LogDebug("showing browser termination");

            return Create(url, ReplayAppBridge.ReplayContainer.Resolve<IBrowserApiHostFactory>(), _profileManager)
                .Select(apiHost =>
                {
                    ReplayAppBridge.UpdateContainer(cb =>
                    {
                        // Registered as a single, externally owned instance, so the container
                        // hands out this host but leaves its disposal to the resource list below.
                        cb.Register(_ => apiHost)
                            .AsImplementedInterfaces()
                            .SingleInstance()
                            .ExternallyOwned();
                    });

                    return apiHost;
                })
                .SelectMany((IBrowserApiHost apiHost) =>
                {
                    var resources = new List<IDisposable>();
                    var browserWorkflow = ReplayAppBridge.ReplayContainer.Resolve<BrowserFormWorkflow>();

                    Logger.LogDebug("binding to terminate");
                    // The host and the termination subscription are collected here and disposed
                    // together when the workflow's observable ends, for any reason.
                    apiHost.DisposedBy(resources);
                    
                    apiHost.TerminationRequest.Do(_ =>
                    {
                        Logger.LogDebug("saw termination request");

                        // A termination request from the page is routed to the workflow's exit
                        // action, not handled by closing the browser directly.
                        browserWorkflow.AdminAction_Exit();
                    }).CatchAndLogErrors().DisposedBy(resources);

                    return browserWorkflow.Start(apiHost).FinallyR(() =>
                    {
                        resources?.DisposeAll();
                        resources = null;
                    });
                });
        }

        public IObservable<Unit> ShowShutdownScreen(Func<IStatusForm, IObservable<Unit>> onShow)
        {
            return Rxn.Create<Unit>(o =>
            {
                // The shutdown modal script runs first; after its last result and a one-second
                // delay, onShow gets a status form that writes into that modal.
                return ExecuteScript(ReplayBrowserJsApiBridge.ShowShutdownModal(_replayAppConsts.LogoUrl)).LastOrDefaultAsync()
                    .Delay(TimeSpan.FromSeconds(1)).SelectMany(_ => onShow(AttachStatusToPage()))
                    .Subscribe(o);
            });
        }

        private IStatusForm AttachStatusToPage()
        {
            // Each status update becomes a call to window.__rstatus in the page; if the script
            // cannot be built or sent yet, the failure is caught and only logged.
            var form = new HeadlessSplashScreen(ReplayAppBridge.ReplayContainer.Resolve<IReplayUIDialogFactory>(),
                
                (type, status) =>
                {
                    try
                    {
                        ExecuteScript("window.__rstatus('" + EscapeJs(type) + "', 'status', '" + EscapeJs(status) + "');")
                            .CatchAndLogErrors();
                    }
                    catch (Exception _)
                    {
                        Logger.LogDebug(status, "SPLASH NOT READY YET");
                    }
                    finally
                    {
                    }
                },
                version =>
                {
                    try
                    {
                        Logger.LogDebug("set verison on splash screen", "todo");
                    }
                    catch (Exception)
                    {
                    }
                });

            return form;
        }

        /// <summary>
        /// Backslashes are escaped first; doing them later would double the backslashes just added
        /// for quotes, e.g. it's becomes it\'s and not it\\'s. A null value stays null.
        /// </summary>
        private static string EscapeJs(string value) =>
            value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        
        public IObservable<string> NavigateTo(string toUrl)
        {
            return _uiThread.InvokeOnUiThread("NavigteTo", () =>
            {
                // Navigating to the address already loaded, judged by BasicallyEquals, reloads the
                // page and returns the URL at once, not waiting for a Navigated event.
                if (toUrl.BasicallyEquals(((UrlWebViewSource)_webView.Source)?.Url))
                {
                    _webView.Reload();
                    return toUrl.ToObservable();
                }

                _webView.Source = new UrlWebViewSource
                {
                    Url = toUrl
                };

                // Skip(1) drops the value the behaviour subject replays on subscription, so this
                // completes with the address from the next Navigated event.
                return _address.Skip(1).FirstAsync();
            }).SelectMany(a => a);
        }
        
        /// <summary>
        /// Static, so every instance's Console property exposes the same shared stream.
        /// </summary>
        public static readonly ISubject<string> _console = new Subject<string>();
        public IObservable<string> Console => _console;

        public IObservable<string> ExecuteScript(string script)
        {
            // The script is adapted by FixJSForWKWebView and evaluated on the UI thread; deferred
            // creation means nothing runs until the result is subscribed to.
            return ExecuteScriptOverride?.Invoke(script) ??  _uiThread.InvokeOnUiThread("JS", Rxn.DfrCreate(() => _webView
                .EvaluateJavaScriptAsync(WKWebViewExtensions.FixJSForWKWebView(script)).ToObservable(RxnSchedulers.Immediate)));
        }

        /// <summary>
        /// Only signals subscribers of OnClosed; the WebView and resources are left as they are.
        /// </summary>
        public void Close(ExitType reason) => _onClosed.OnNext(reason);
    }
}
