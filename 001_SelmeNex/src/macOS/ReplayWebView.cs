using CoreGraphics;
using SelmeNex.App;
using SelmeNex.iOS;
using WebKit;

namespace SelmeNex.macOS
{
  /// <summary>
  /// The app's web view. Its configuration carries the page API bridge ("replayapi") and the
  /// console logger ("logging"), so page calls and console lines reach the host.
  /// </summary>
  public class ReplayWebView : WKWebView
  {
    public WkWebViewReplayApiBridge ApiBridge { get; }

    public ReplayWebView(CGRect frame) : this(frame, new WkWebViewReplayApiBridge())
    {
    }

    ReplayWebView(CGRect frame, WkWebViewReplayApiBridge apiBridge)
      : base(frame, new WkWebViewReplayLogger().Attach(apiBridge.Attach(new WKWebViewConfiguration())))
    {
      ApiBridge = apiBridge;
    }
  }
}
