using SelmeNex.Maui.App;
using Foundation;
using SelmeNex.Domain.Interfaces.Common;
using SelmeNex.Domain.Services.Browser;
using SelmeNex.Domain.Services.Application;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using WebKit;
using SelmeNex.Domain.Services;

namespace SelmeNex.iOS
{

  /// <summary>
  /// Sends page console output to the browser's shared console stream through the "logging" message
  /// handler.
  /// </summary>
  public class WkWebViewReplayLogger : WKScriptMessageHandler
  {
    public override void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message)
    {
      WkWebViewReplayBrowser._console.OnNext(message.Body.ToString());
    }

    public WKWebViewConfiguration Attach(WKWebViewConfiguration cfg)
    {
      // Injected at document start into all frames, not only the main frame, so console calls made
      // while the page loads are captured too.
      cfg.UserContentController.AddUserScript(new WKUserScript(new (_redirectToIwkScriptMessageHandler), WKUserScriptInjectionTime.AtDocumentStart, false));
      cfg.UserContentController.AddScriptMessageHandler(this, "logging");
      
      return cfg;
    }
    /// <summary>
    /// Each argument is turned into text and cut to 3000 characters before posting; an object
    /// JSON cannot take (a circular one) is posted as its String() text. The original
    /// console method still runs afterwards. The handler name "logging" must match the one
    /// registered in Attach.
    /// </summary>
    readonly string _redirectToIwkScriptMessageHandler = @"function logg(emoji, type, args) {
      window.webkit.messageHandlers.logging.postMessage(
        `${emoji} JS ${type}: ${Object.values(args)
          .map(v => typeof(v) === 'undefined' ? 'undefined' : typeof(v) === 'object' ? stringify(v) : v.toString())
          .map(v => v.substring(0, 3000))
          .join(', ')}`
      );
    };
    function stringify(v) { try { return JSON.stringify(v); } catch (e) { return String(v); } };
    let originalLog = console.log;
    let originalWarn = console.warn;
    let originalError = console.error;
    let originalDebug = console.debug;

    console.log = function() { logg('📗', 'log', arguments); originalLog.apply(null, arguments); };
    console.warn = function() { logg('📙', 'warning', arguments); originalWarn.apply(null, arguments) ;};
    console.error = function() { logg('📕', 'error', arguments); originalError.apply(null, arguments); };
    console.debug = function() { logg('📘', 'debug', arguments); originalDebug.apply(null, arguments); };

    window.addEventListener('error', function(e)
    {
        logg('💥', 'Uncaught', [`${JSON.stringify(e)}`]);
    });
".FixJSForWKWebView();
  }
}
