// Stand-in for macOS WebKit (no macOS here): a WKWebView that loads over HTTP and reports to its delegates, with no page rendering or JS engine.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WebKit
{
    public delegate void WKJavascriptEvaluationResult(NSObject result, NSError error);

    /// <summary>
    /// A web view without a page engine. A navigation (LoadRequest, Reload, ClickLink) asks the
    /// navigation delegate's DecidePolicy on the main-thread queue. When allowed it reports
    /// DidStartProvisionalNavigation, fetches the URL on a background thread and then, on the
    /// main-thread queue, sets Url and reports DidFinishNavigation, or reports
    /// DidFailProvisionalNavigation. EvaluateJavaScript records the script and answers null, or what
    /// a caller playing the page gives through ScriptAnswer.
    /// </summary>
    public class WKWebView : NSView
    {
        readonly object _gate = new object();
        readonly List<string> _evaluatedScripts = new List<string>();
        readonly WKFrameInfo _mainFrame = new WKFrameInfo(true);
        readonly Stack<NSUrl> _backList = new Stack<NSUrl>();
        WKNavigation _loading;

        public WKWebView(CGRect frame, WKWebViewConfiguration configuration) : base(frame)
        {
            Configuration = configuration ?? new WKWebViewConfiguration();
            Configuration.UserContentController.WebView = this;
        }

        /// <summary>
        /// Stand-in only: raised with each script passed to EvaluateJavaScript.
        /// </summary>
        public event EventHandler<string> ScriptEvaluated;

        /// <summary>
        /// Stand-in only: the page's answer to a script (null for none), played by a caller.
        /// </summary>
        public Func<string, string> ScriptAnswer { get; set; }

        public WKWebViewConfiguration Configuration { get; private set; }
        public WKNavigationDelegate NavigationDelegate { get; set; }
        public WKUIDelegate UIDelegate { get; set; }
        public NSUrl Url { get; private set; }
        public bool IsLoading { get; private set; }

        /// <summary>
        /// Stand-in only: the content of the blob: URLs the page made (a page engine keeps these),
        /// by URL; a download of one of them gets its content from here.
        /// </summary>
        public Dictionary<string, byte[]> Blobs { get; } = new Dictionary<string, byte[]>();

        /// <summary>
        /// Stand-in only: every script passed to EvaluateJavaScript so far, oldest first.
        /// </summary>
        public string[] EvaluatedScripts
        {
            get
            {
                lock (_gate)
                {
                    return _evaluatedScripts.ToArray();
                }
            }
        }

        public virtual WKNavigation LoadRequest(NSUrlRequest request)
        {
            return Navigate(request, WKNavigationType.Other, false);
        }

        public virtual WKNavigation Reload()
        {
            var url = Url;
            return url == null ? null : Navigate(new NSUrlRequest(url), WKNavigationType.Reload, false);
        }

        /// <summary>
        /// Goes to the previous page of the back list, as a back-forward navigation; null when there
        /// is none.
        /// </summary>
        public virtual WKNavigation GoBack()
        {
            lock (_gate)
            {
                return _backList.Count == 0 ? null : Navigate(new NSUrlRequest(_backList.Peek()), WKNavigationType.BackForward, false);
            }
        }

        /// <summary>
        /// Stand-in only: plays a user's click on a link to the URL, in this frame or (for a link that
        /// asks for a new window) with no target frame.
        /// </summary>
        public WKNavigation ClickLink(NSUrl url, bool opensNewWindow)
        {
            return Navigate(new NSUrlRequest(url), WKNavigationType.LinkActivated, opensNewWindow);
        }

        public virtual void EvaluateJavaScript(string javascript, WKJavascriptEvaluationResult completionHandler)
        {
            Record(javascript);
            if (completionHandler != null)
            {
                var answer = ScriptAnswer?.Invoke(javascript);
                MainQueue.Post(() => completionHandler(answer == null ? null : new NSString(answer), null));
            }
        }

        void Record(string javascript)
        {
            lock (_gate)
            {
                _evaluatedScripts.Add(javascript);
            }

            var handler = ScriptEvaluated;
            if (handler != null)
            {
                handler(this, javascript);
            }
        }

        WKNavigation Navigate(NSUrlRequest request, WKNavigationType type, bool opensNewWindow)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var navigation = new WKNavigation();
            var action = new WKNavigationAction(request, type, opensNewWindow ? null : _mainFrame, _mainFrame);
            MainQueue.Post(() => DecidePolicyFor(action, navigation));
            return navigation;
        }

        void DecidePolicyFor(WKNavigationAction action, WKNavigation navigation)
        {
            var decided = 0;
            Action<WKNavigationActionPolicy> decisionHandler = policy =>
            {
                // Only the first answer counts.
                if (Interlocked.Exchange(ref decided, 1) == 1)
                {
                    return;
                }

                MainQueue.Post(() => OnPolicyDecided(action, navigation, policy));
            };

            var navigationDelegate = NavigationDelegate;
            if (navigationDelegate == null)
            {
                decisionHandler(WKNavigationActionPolicy.Allow);
            }
            else
            {
                navigationDelegate.DecidePolicy(this, action, decisionHandler);
            }
        }

        void OnPolicyDecided(WKNavigationAction action, WKNavigation navigation, WKNavigationActionPolicy policy)
        {
            if (policy == WKNavigationActionPolicy.Download)
            {
                var download = new WKDownload(action.Request, this);
                var navigationDelegate = NavigationDelegate;
                if (navigationDelegate != null)
                {
                    navigationDelegate.NavigationActionDidBecomeDownload(this, action, download);
                }

                download.Start();
                return;
            }

            if (policy != WKNavigationActionPolicy.Allow)
            {
                return;
            }

            if (action.TargetFrame == null)
            {
                // A link asking for a new window: only the UI delegate may open one.
                var uiDelegate = UIDelegate;
                if (uiDelegate != null)
                {
                    uiDelegate.CreateWebView(this, Configuration, action, new WKWindowFeatures());
                }

                return;
            }

            StartLoad(action, navigation);
        }

        void StartLoad(WKNavigationAction action, WKNavigation navigation)
        {
            var previous = _loading;
            _loading = navigation;
            IsLoading = true;

            var navigationDelegate = NavigationDelegate;
            if (previous != null && navigationDelegate != null)
            {
                // A load still in progress is cancelled by the new one.
                navigationDelegate.DidFailProvisionalNavigation(this, previous, WebFetcher.UrlError(action.Request.Url, -999, "cancelled"));
            }

            if (navigationDelegate != null)
            {
                navigationDelegate.DidStartProvisionalNavigation(this, navigation);
            }

            WebFetcher.FetchThenPost(action.Request, result => EndLoad(action, navigation, result));
        }

        void EndLoad(WKNavigationAction action, WKNavigation navigation, FetchResult result)
        {
            if (_loading != navigation)
            {
                return;
            }

            _loading = null;
            IsLoading = false;
            var navigationDelegate = NavigationDelegate;

            if (result.Error != null)
            {
                if (navigationDelegate != null)
                {
                    navigationDelegate.DidFailProvisionalNavigation(this, navigation, result.Error);
                }

                return;
            }

            lock (_gate)
            {
                // A page loaded after another goes on the back list; going back takes it off.
                if (action.NavigationType == WKNavigationType.BackForward)
                {
                    _backList.Pop();
                }
                else if (Url != null && !Url.Equals(result.Url))
                {
                    _backList.Push(Url);
                }
            }

            Url = result.Url;
            Configuration.WebsiteDataStore.AddRecordFor(result.Url);

            if (navigationDelegate != null)
            {
                navigationDelegate.DidFinishNavigation(this, navigation);
            }
        }
    }
}
