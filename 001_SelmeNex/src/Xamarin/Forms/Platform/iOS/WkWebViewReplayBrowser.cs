/*
 * Drives a WKWebView as the app's browser. The navigation delegate made in the constructor gets
 * this instance and pushes into _address, _isLoading and _errors, which the public streams expose,
 * and NavigateTo waits on _address for the next page. Work on the web view is posted to its main
 * thread. ShowBrowserForm creates one page API host on first use, registers it in the container
 * and runs the browser workflow until that ends. Splash and shutdown statuses are written into the
 * page by script.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Autofac;
using Foundation;
using Rxns;
using SelmeNex.App.App.Browser;
using SelmeNex.App.Helpers;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Browser;
using SelmeNex.macOS;
using SelmeNex.Maui.App;

namespace Xamarin.Forms.Platform.iOS
{
  /// <summary>
  /// The browser on a WKWebView. Its navigation delegate feeds the loading, address and error
  /// streams; pages, the splash and shutdown statuses and scripts all go to the one web view.
  /// </summary>
  public class WkWebViewReplayBrowser : IReplayBrowser, IReplayUIFactory
  {
    internal readonly ReplayWebView _webView;
    readonly IReplayAppConsts _consts;
    readonly IReplayUIDialogFactory _dialogs;

    /// <summary>
    /// Starts at an empty string, so a new subscriber always gets the latest address first.
    /// </summary>
    internal readonly ISubject<string> _address = new BehaviorSubject<string>("");
    /// <summary>
    /// Unlike _address, these are plain subjects, so a late subscriber misses earlier values.
    /// </summary>
    internal readonly ISubject<bool> _isLoading = new Subject<bool>();
    internal readonly ISubject<Exception> _errors = new Subject<Exception>();
    readonly ISubject<ExitType> _onClosed = new Subject<ExitType>();
    /// <summary>
    /// Null until Create's first host arrives; from then on Create reuses it.
    /// </summary>
    IBrowserApiHost _browserApiHost;

    /// <summary>
    /// Page console lines, posted by WkWebViewReplayLogger.
    /// </summary>
    public static readonly ISubject<string> _console = new Subject<string>();

    /// <summary>
    /// Resolved from the container on each read, not kept.
    /// </summary>
    internal JSFixZoomHack _zoomHack => ReplayAppBridge.ReplayContainer.Resolve<JSFixZoomHack>();

    public WkWebViewReplayBrowser(ReplayWebView webView, IReplayAppConsts consts, IReplayUIDialogFactory dialogs)
    {
      _webView = webView;
      _consts = consts;
      _dialogs = dialogs;
      // The delegate needs this instance to push into the internal subjects.
      _webView.NavigationDelegate = new WkWebViewReplayNavigationDelegate(this, dialogs, consts);
    }

    public IObservable<bool> IsLoading => _isLoading;
    public IObservable<string> Address => _address;
    public IObservable<string> Console => _console;
    public IObservable<ExitType> OnClosed => _onClosed;
    /// <summary>
    /// Subscribers get only each exception's Message.
    /// </summary>
    public IObservable<string> OnNetworkError => _errors.Select(e => e.Message);

    /// <summary>
    /// The host is ready once the main thread runs what is posted to it.
    /// </summary>
    public virtual IObservable<Unit> Init()
    {
      // The block is posted when subscribed; the returned empty disposable cannot withdraw it.
      return Rxn.Create<Unit>(o =>
      {
        _webView.BeginInvokeOnMainThread(() =>
        {
          o.OnNext(Unit.Default);
          o.OnCompleted();
        });
        return Disposable.Empty;
      });
    }

    public void Init(string[] args)
    {
    }

    public virtual IDisposable BlackoutOtherScreens() => Disposable.Empty;

    public virtual IDisposable RestoreFromBlackout() => Disposable.Empty;

    public virtual IDisposable SetTopMost(bool isTop) => Disposable.Empty;

    public IDisposable ShowDevTools()
    {
      Logger.LogDebug("Refer to Replay documentation on how to view devtools on each platform");
      return Disposable.Empty;
    }

    public IObservable<Unit> ClearCache(string startupUrl) => ReplayAppBridge.ReplayContainer.Resolve<ICleanCacheManager>().CleanCache(startupUrl);

    public IDisposable Reload(bool shouldClearCache)
    {
      // With clearing, the reload waits for ClearCache on the address _address currently holds (""
      // before any page); without it, a single Unit triggers the reload. Either way the reload is
      // posted to the main thread.
      return (shouldClearCache ? ClearCache(_address.Value()) : Unit.Default.ToObservable())
        .Do(_ => _webView.InvokeOnMainThread(() => _webView.Reload()))
        .CatchAndLogErrors();
    }

    public IObservable<Unit> SetZoomLevel(double percentage)
    {
      Logger.LogDebug("zooming not implemented yet for WKWebView");
      return Unit.Default.ToObservable();
    }

    public IDisposable SetNetworkThrottling(bool offline = false, int latency = 0, int download = 0, int upload = 0)
    {
      Logger.LogDebug("network throttling not implemented yet for WKWebView");
      return Disposable.Empty;
    }

    /// <summary>
    /// Emits the address of the next page that finishes loading. The current page is reloaded
    /// instead, and its url returned at once.
    /// </summary>
    public IObservable<string> NavigateTo(string toUrl)
    {
      return Rxn.Create<string>(o =>
      {
        // When toUrl matches the current url by BasicallyEquals, nothing new is loaded: the page
        // reloads and toUrl is emitted at once, without waiting for the load. A null Url never
        // matches through the null-conditional.
        if (toUrl.BasicallyEquals(_webView.Url?.AbsoluteString))
        {
          _webView.InvokeOnMainThread(() => _webView.Reload());
          o.OnNext(toUrl);
          o.OnCompleted();
          return Disposable.Empty;
        }

        // Skip(1) drops the address the BehaviorSubject replays on subscribe, and subscribing
        // before LoadRequest means the next address cannot be missed. Example: on page a,
        // NavigateTo(b) skips a and emits the next address set.
        var next = _address.Skip(1).FirstAsync().Subscribe(o);
        _webView.InvokeOnMainThread(() => _webView.LoadRequest(new NSUrlRequest(new NSUrl(toUrl))));
        // Disposing the result only ends the wait; the load goes on.
        return next;
      });
    }

    public IObservable<string> ExecuteScript(string script)
    {
      return Rxn.Create<string>(o =>
      {
        // The script is passed through FixJSForWKWebView first, and the completion callback ends
        // the stream.
        _webView.InvokeOnMainThread(() => _webView.EvaluateJavaScript(WKWebViewExtensions.FixJSForWKWebView(script), (result, error) =>
        {
          if (error != null)
          {
            // A script error ends the stream with an exception carrying WebKit's description.
            o.OnError(new Exception(error.LocalizedDescription));
            return;
          }

          // A null result is emitted as null.
          o.OnNext(result?.ToString());
          o.OnCompleted();
        }));
        return Disposable.Empty;
      });
    }

    /// <summary>
    /// Only OnClosed is signalled; the web view is left as it is.
    /// </summary>
    public void Close(ExitType reason) => _onClosed.OnNext(reason);

    public IObservable<Unit> ShowSplashScreen(Func<IStatusForm, IObservable<Unit>> onShow)
    {
      // onShow gets a status form that writes into the current page rather than a window of its
      // own.
      return Rxn.DfrCreate(() => onShow(AttachStatusToPage()));
    }

    public IObservable<ExitType> ShowBrowserForm(string url)
    {
      return Create(url, ReplayAppBridge.ReplayContainer.Resolve<IBrowserApiHostFactory>())
        .Select(apiHost =>
        {
          // Registered as one externally owned instance, so the container hands out this host for
          // its interfaces and does not dispose it; the resources list below does.
          ReplayAppBridge.UpdateContainer(cb => cb.Register(_ => apiHost).AsImplementedInterfaces().SingleInstance().ExternallyOwned());
          return apiHost;
        })
        .SelectMany(apiHost =>
        {
          // Holds the host and the termination subscription, disposed through FinallyR once the
          // workflow's stream ends.
          var resources = new List<IDisposable>();
          var browserWorkflow = ReplayAppBridge.ReplayContainer.Resolve<BrowserFormWorkflow>();

          apiHost.DisposedBy(resources);
          // A termination request from the host runs the workflow's exit action.
          apiHost.TerminationRequest.Do(_ => browserWorkflow.AdminAction_Exit()).CatchAndLogErrors().DisposedBy(resources);

          return browserWorkflow.Start(apiHost).FinallyR(() => resources.DisposeAll());
        });
    }

    public IObservable<Unit> ShowShutdownScreen(Func<IStatusForm, IObservable<Unit>> onShow)
    {
      // LastOrDefaultAsync waits for the shutdown modal's script to finish before onShow runs.
      return ExecuteScript(ReplayBrowserJsApiBridge.ShowShutdownModal(_consts.LogoUrl)).LastOrDefaultAsync()
        .SelectMany(_ => onShow(AttachStatusToPage()));
    }

    /// <summary>
    /// Creates the page API host once; the page's script messages then reach it through the web
    /// view's api bridge. Later calls only navigate.
    /// </summary>
    IObservable<IBrowserApiHost> Create(string url, IBrowserApiHostFactory hostFactory)
    {
      // Reuse path: the factory is not used; the existing host navigates and is emitted for each
      // result of its NavigateTo.
      if (_browserApiHost != null)
        return _browserApiHost.NavigateTo(url).Select(_ => _browserApiHost);

      Logger.LogInfo("Starting browser at " + url);
      return hostFactory.Create(url)
        .SelectMany(apiHost =>
        {
          // Stored before the bridge is attached, so any later call takes the reuse path.
          _browserApiHost = apiHost;
          _webView.ApiBridge.Attach(apiHost, ReplayAppBridge.ReplayContainer.Resolve<IReplayJsBrowserApi>());
          // Only the first navigation result is awaited before the host is emitted.
          return apiHost.NavigateTo(url).FirstOrDefaultAsync().Select(_ => apiHost);
        });
    }

    IStatusForm AttachStatusToPage()
    {
      // Each status update becomes a call to window.__rstatus in the page, with both strings
      // escaped.
      return new HeadlessSplashScreen(_dialogs,
        (type, status) => ExecuteScript("window.__rstatus('" + EscapeJs(type) + "', 'status', '" + EscapeJs(status) + "');").CatchAndLogErrors(),
        version => { });
    }

    /// <summary>
    /// Backslashes are escaped first, so the ones added for quotes and line breaks are not doubled:
    /// it's becomes it\'s. A null value stays null and adds nothing to the script it is
    /// concatenated into.
    /// </summary>
    static string EscapeJs(string value) =>
      value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");

    /// <summary>
    /// The web view stops reporting navigations to this browser.
    /// </summary>
    public virtual void Dispose()
    {
      _webView.NavigationDelegate = null;
    }
  }
}
