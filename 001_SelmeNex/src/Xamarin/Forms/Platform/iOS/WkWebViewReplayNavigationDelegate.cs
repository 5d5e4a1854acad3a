/*
 * Turns WKWebView navigation callbacks into the renderer's loading, address and error streams.
 * DecidePolicy sorts each navigation into a WebNavigationEvent and stores it in _lastEvent, which
 * the later fail and finish callbacks reuse when they build navigated args. DecidePolicy can also
 * send blob links to download, cancel a blocked back navigation, or cancel and redirect through
 * the zoom helper. A provisional start pushes true to the loading stream, and SendNavigated pushes
 * false and then either the new URL or an exception. Downloads get a delegate built from the
 * dialog factory and constants.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Maui.App;
using Foundation;
using Rxns;
using Xamarin.Forms;
using WebKit;
using Exception = System.Exception;

namespace Xamarin.Forms.Platform.iOS
{
  using System;
  using System.Linq;
  using Microsoft.Maui;
  using Microsoft.Maui.Controls;

  public class WkWebViewReplayNavigationDelegate : WKNavigationDelegate
  {
    readonly WkWebViewReplayBrowser _renderer;
    /// <summary>
    /// Set by the latest DecidePolicy call that gets past the blob check, and read both for
    /// navigated args and by the back-button check.
    /// </summary>
    WebNavigationEvent _lastEvent;
    readonly IReplayUIDialogFactory _dialogs;
    readonly IReplayAppConsts _consts;

    public WkWebViewReplayNavigationDelegate(WkWebViewReplayBrowser renderer, IReplayUIDialogFactory dialogs, IReplayAppConsts consts)
    {
      _consts = consts;
      _dialogs = dialogs;
      _renderer = renderer;
    }

    public void SendNavigated(WebNavigatedEventArgs e)
    {
      // Loading is reported as ended before the result is looked at, so failures also clear the
      // loading state.
      Logger.LogDebug("WK page load ended", this);
      _renderer._isLoading.OnNext(false);
      
      switch (e.Result)
      {
        case WebNavigationResult.Success:
          Logger.LogInfo("WKNavigated to: " + e.Url);

          // Address and error pushes are queued through Scheduler.CurrentThread rather than called
          // directly.
          Scheduler.CurrentThread.Run(() => _renderer._address.OnNext(e.Url));
          
          break;
        case WebNavigationResult.Failure:
          var error = "Failed while loading: " + e.Url;
          Logger.LogError(error, null);
          Scheduler.CurrentThread.Run(() => _renderer._errors.OnNext(new Exception(error)));
          break;
        default:
          // Any other result is only logged, and neither the address nor the error stream gets a
          // value.
          Logger.LogDebug($"Unknown navigation code returned {e.Result}");

          break;
      }
    }

    public override void DidFailNavigation(WKWebView webView, WKNavigation navigation, NSError error)
    {
      // The URL comes from the renderer's web view, not from the error or the navigation, so it
      // names the page the view currently shows.
      var url = GetCurrentUrl();
      
      SendNavigated(new WebNavigatedEventArgs(_lastEvent, new UrlWebViewSource {Url = url}, url, WebNavigationResult.Failure));
    }

    public override void DidFailProvisionalNavigation(
      WKWebView webView,
      WKNavigation navigation,
      NSError error)
    {
      var url = GetCurrentUrl();
      
      SendNavigated(new WebNavigatedEventArgs(_lastEvent, new UrlWebViewSource {Url = url}, url, WebNavigationResult.Failure));
    }

    public override void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
    {
      // Finish callbacks that arrive while the view still reports loading are ignored, so an
      // address is pushed only once loading has stopped.
      if (webView.IsLoading)
        return;

      var url = GetCurrentUrl();
      
      if (url == "file://" + NSBundle.MainBundle.BundlePath + "/")
        return;

      var args = new WebNavigatedEventArgs(_lastEvent, url, url, WebNavigationResult.Success);
      SendNavigated(args);
    }

    public override void DidStartProvisionalNavigation(WKWebView webView, WKNavigation navigation)
    {
      _renderer._isLoading.OnNext(true);
    }

    public override void NavigationResponseDidBecomeDownload(WKWebView webView, WKNavigationResponse navigationResponse, WKDownload download)
    {
      Logger.LogInfo("Saw download request B");
    }

    public override void NavigationActionDidBecomeDownload(WKWebView webView, WKNavigationAction navigationAction, WKDownload download)
    {
      Logger.LogInfo($"Saw download request {navigationAction.Request.Url}");

      download.Delegate = new ReplayWkDownloadDelegate(_dialogs, _consts);
    }

    public override void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler)
    {
      try
      {
        Logger.LogDebug("Decide policy called");

        // FormResubmitted and Other keep this NewPage default, Back and Reload get their own
        // events, and every other type is NewPage.
        var nav = WebNavigationEvent.NewPage;
        var type = navigationAction.NavigationType;

        switch (type)
        {
          case WKNavigationType.BackForward:
            nav = WebNavigationEvent.Back;
            break;
          case WKNavigationType.FormResubmitted:
            break;
          case WKNavigationType.FormSubmitted:
            nav = WebNavigationEvent.NewPage;
            break;
          case WKNavigationType.LinkActivated:
            nav = WebNavigationEvent.NewPage;
            Logger.LogDebug("Download handler triggered");

            // Links starting with "blob" are handed to WebKit as downloads and return at once, so
            // _lastEvent keeps its previous value for them.
            if (navigationAction.Request.Url.ToString().StartsWith("blob"))
            {
              decisionHandler(WKNavigationActionPolicy.Download);
              return;
            }
            
            // A link with no target frame is loaded in this same view, and the policy decision for
            // the original action still continues below.
            if (navigationAction.TargetFrame == null)
              webView?.LoadRequest(navigationAction.Request);
            
            break;
          case WKNavigationType.Reload:
            nav = WebNavigationEvent.Refresh;
            break;
          case WKNavigationType.Other:
            break;
          default:
            nav = WebNavigationEvent.NewPage;
            break;
        }

        // Stored before the back-button check because that check reads _lastEvent.
        _lastEvent = nav;

        var request = navigationAction.Request;
        var lastUrl = request.Url.ToString();
        
        // With this feature flag off, nothing is blocked at this point.
        if (ReplayApp.FEATURE_HardwareBackButtonProtection)
          if (ShouldBlockBackButtonUnlessInTests(webView, lastUrl, type))
          {
            Logger.LogInfo("Blocked back button from page: " + lastUrl);

            decisionHandler(WKNavigationActionPolicy.Cancel);
            return;
          }

        // Nothing in this method sets args.Cancel, so the handler below allows the navigation
        // unless a zoom redirect applies.
        var args = new WebNavigatingEventArgs(nav, new UrlWebViewSource {Url = lastUrl}, lastUrl);

        // The decision waits until the zoom setting for lastUrl is saved. If
        // ShouldRedirectForZoomFix then returns a URL, this navigation is cancelled and the
        // renderer navigates to that URL instead.
        _renderer._zoomHack.SaveZoomSettingOfPage(lastUrl)
          .Do(_ =>
            {
              var newUrl = _renderer._zoomHack.ShouldRedirectForZoomFix(lastUrl, webView.Url?.AbsoluteString);

              if (newUrl.IsNullOrWhitespace())
              {
                decisionHandler(args.Cancel ? WKNavigationActionPolicy.Cancel : WKNavigationActionPolicy.Allow);
              }
              else
              {
                decisionHandler(WKNavigationActionPolicy.Cancel);
                
                Logger.CatchAndLogErrors(
                  _renderer.NavigateTo(newUrl)
                );
              }
            })
          .Until(e =>
            {
              // Assume something weird going on, don't handle the request
              Logger.LogError("DECIDEPOLICY CRASHED1", e);
              decisionHandler(WKNavigationActionPolicy.Allow);
            }
          );
      }
      catch (Exception e)
      {
        Logger.LogError("DECIDEPOLICY CRASHED", e);
        // Allow has its own try, so if the handler itself throws here, that second failure is only
        // logged.
        Allow(decisionHandler);
      }
    }

    public void Allow(Action<WKNavigationActionPolicy> decisionHandler)
    {
      // This is pretty hard to crash, but we can't risk it.
      try
      {
        decisionHandler(WKNavigationActionPolicy.Allow);
      }
      catch (Exception e)
      {
        Logger.LogError("While decidepolicy", e);
      }
    }

    /// <summary>
    /// Returns true for a Back navigation from a page whose URL matches none of the terms, privacy
    /// or quit markers. It also returns true for an Other navigation while the view is on a
    /// onetimecode# page, unless the request is the listed logout URL. For example, going Back from
    /// .../home is blocked but going Back from .../privacy is not.
    /// </summary>
    bool ShouldBlockBackButtonUnlessInTests(WKWebView? webView, string lastUrl, WKNavigationType navigationType)
    {
      // With no current page URL, nothing is blocked.
      if (webView.Url == null)
        return false;
      
      var isNotTermsOfUse = !webView.Url.AbsoluteString.BasicallyContains("terms-of-use") &&
                            !webView.Url.AbsoluteString.BasicallyContains("pages=tou") &&
                            !webView.Url.AbsoluteString.BasicallyContains("pages=privacy") &&
                            !webView.Url.AbsoluteString.BasicallyContains("privacy") &&
                            !webView.Url.AbsoluteString.BasicallyContains("/pages/quit") &&
                            _lastEvent == WebNavigationEvent.Back;

      var isAfterZoomVariant =
        !lastUrl.BasicallyContains("logout?returnUrl=/testplayer2/auth/onetimecode") &&
        webView.Url.AbsoluteString.BasicallyContains("onetimecode#") &&
        navigationType == WKNavigationType.Other; // Because this is the same as going into the app, using the zoom workaround, but using the OTC

      return isNotTermsOfUse || isAfterZoomVariant;
    }

    /// <summary>
    /// Null when the renderer or any URL part along the chain is null.
    /// </summary>
    string? GetCurrentUrl() => _renderer?._webView.Url?.AbsoluteUrl?.ToString();
  }
}
