/*
 * Connects page JavaScript in a WKWebView to the app's replay API. The constructor writes a bridge
 * script into a shared static; the script posts each call as JSON with a handle, API name and
 * arguments. Attach(cfg) registers this object as "replayapi" and injects that script at document
 * start. The other Attach stores the host and API objects, and DidReceiveScriptMessage passes them
 * to the run step along with each message body.
 */
using SelmeNex.Maui.App;
using Foundation;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Browser;
using SelmeNex.Domain.Services.Application.Remote;
using Xamarin.Forms.Platform.iOS;
using WebKit;

namespace SelmeNex.App
{
  public class WkWebViewReplayApiBridge : WKScriptMessageHandler
  {
    IBrowserApiHost _replayApi;
    IReplayJsBrowserApi _replayJsBrowserApi;
    bool _once;

    public void Attach(IBrowserApiHost replayApi, IReplayJsBrowserApi replayApiHandler)
    {
      _replayApi = replayApi;
      _replayJsBrowserApi = replayApiHandler;
    }

    public WkWebViewReplayApiBridge()
    {
      // Every new instance overwrites this static, so the last bridge constructed decides the
      // script that later Attach(cfg) calls inject.
      ReplayBrowserJsApiBridge.JsReplayApiBridge = ReplayBrowserJsAppBrige.Setup(@"window.webkit.messageHandlers.replayapi.postMessage(JSON.stringify({ id:handle, api: apiname, args: args }));");
    }

    public WKWebViewConfiguration Attach(WKWebViewConfiguration cfg)
    {
      // This name must match messageHandlers.replayapi in the posted script, or page calls never
      // reach DidReceiveScriptMessage.
      cfg.UserContentController.AddScriptMessageHandler(this, "replayapi");

      cfg.UserContentController.AddUserScript(
        new WKUserScript(
          new NSString(ReplayBrowserJsApiBridge.JsReplayApiBridge),
          WKUserScriptInjectionTime.AtDocumentStart, false)
      );

      return cfg;
    }

    public override void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message)
    {
      ReplayBrowserJsAppBrige.Run(message.Body.ToString(), _replayJsBrowserApi, _replayApi);
    }
  }
}
