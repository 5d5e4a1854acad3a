// Stand-in for macOS WebKit (no macOS here): navigation, UI and download delegates and the objects they receive.
using System;
using System.IO;
using Foundation;

namespace WebKit
{
    public enum WKNavigationType : long
    {
        LinkActivated = 0,
        FormSubmitted = 1,
        BackForward = 2,
        Reload = 3,
        FormResubmitted = 4,
        Other = -1
    }

    public enum WKNavigationActionPolicy : long
    {
        Cancel = 0,
        Allow = 1,
        Download = 2
    }

    public class WKNavigation : NSObject
    {
    }

    public class WKFrameInfo : NSObject
    {
        internal WKFrameInfo(bool mainFrame)
        {
            MainFrame = mainFrame;
        }

        public bool MainFrame { get; private set; }
    }

    public class WKNavigationAction : NSObject
    {
        internal WKNavigationAction(NSUrlRequest request, WKNavigationType navigationType, WKFrameInfo targetFrame, WKFrameInfo sourceFrame)
        {
            Request = request;
            NavigationType = navigationType;
            TargetFrame = targetFrame;
            SourceFrame = sourceFrame;
        }

        public NSUrlRequest Request { get; private set; }
        public WKNavigationType NavigationType { get; private set; }

        /// <summary>
        /// Null when the link asked for a new window.
        /// </summary>
        public WKFrameInfo TargetFrame { get; private set; }

        public WKFrameInfo SourceFrame { get; private set; }
    }

    public class WKNavigationResponse : NSObject
    {
    }

    public class WKWindowFeatures : NSObject
    {
    }

    /// <summary>
    /// Navigation callbacks; all arrive on the main-thread queue. Without an override DecidePolicy allows.
    /// </summary>
    public class WKNavigationDelegate : NSObject
    {
        public virtual void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler)
        {
            decisionHandler(WKNavigationActionPolicy.Allow);
        }

        public virtual void DidStartProvisionalNavigation(WKWebView webView, WKNavigation navigation)
        {
        }

        public virtual void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
        {
        }

        public virtual void DidFailNavigation(WKWebView webView, WKNavigation navigation, NSError error)
        {
        }

        public virtual void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error)
        {
        }

        public virtual void NavigationActionDidBecomeDownload(WKWebView webView, WKNavigationAction navigationAction, WKDownload download)
        {
        }

        public virtual void NavigationResponseDidBecomeDownload(WKWebView webView, WKNavigationResponse navigationResponse, WKDownload download)
        {
        }
    }

    public class WKUIDelegate : NSObject
    {
        /// <summary>
        /// Asked for a link that wants a new window; null (the default) opens none.
        /// </summary>
        public virtual WKWebView CreateWebView(WKWebView webView, WKWebViewConfiguration configuration, WKNavigationAction navigationAction, WKWindowFeatures windowFeatures)
        {
            return null;
        }
    }

    /// <summary>
    /// Download callbacks, on the main-thread queue: DecideDestination once the content is fetched,
    /// then DidFinish after it is written to the chosen file URL, or DidFail.
    /// </summary>
    public abstract class WKDownloadDelegate : NSObject
    {
        public abstract void DecideDestination(WKDownload download, NSUrlResponse response, string suggestedFilename, Action<NSUrl> completionHandler);

        public virtual void DidFinish(WKDownload download)
        {
        }

        public virtual void DidFail(WKDownload download, NSError error, NSData resumeData)
        {
        }
    }

    /// <summary>
    /// A download fetches its request like a page load (so blob: and data: URLs, whose content only a
    /// page engine has, fail unless the web view's Blobs hold it) and writes the bytes where the
    /// delegate decides.
    /// </summary>
    public class WKDownload : NSObject
    {
        internal WKDownload(NSUrlRequest originalRequest, WKWebView webView)
        {
            OriginalRequest = originalRequest;
            WebView = webView;
        }

        public NSUrlRequest OriginalRequest { get; private set; }
        public WKWebView WebView { get; private set; }
        public WKDownloadDelegate Delegate { get; set; }

        internal void Start()
        {
            byte[] blob;
            if (WebView.Blobs.TryGetValue(OriginalRequest.Url.AbsoluteString, out blob))
            {
                var result = new FetchResult { Url = OriginalRequest.Url, Body = blob, Response = new NSUrlResponse(OriginalRequest.Url, "application/octet-stream", blob.LongLength, null) };
                MainQueue.Post(() => OnFetched(result));
                return;
            }

            WebFetcher.FetchThenPost(OriginalRequest, OnFetched);
        }

        void OnFetched(FetchResult result)
        {
            var downloadDelegate = Delegate;
            if (downloadDelegate == null)
            {
                return;
            }

            if (result.Error != null)
            {
                downloadDelegate.DidFail(this, result.Error, null);
                return;
            }

            downloadDelegate.DecideDestination(this, result.Response, result.Response.SuggestedFilename, destination =>
            {
                if (destination == null)
                {
                    MainQueue.Post(() => downloadDelegate.DidFail(this, WebFetcher.UrlError(OriginalRequest.Url, -999, "cancelled"), null));
                    return;
                }

                try
                {
                    File.WriteAllBytes(destination.Path, result.Body);
                }
                catch (Exception e)
                {
                    var info = new NSMutableDictionary();
                    info["NSLocalizedDescription"] = new NSString(e.Message);
                    var error = new NSError(NSError.CocoaErrorDomain, 512, info);
                    MainQueue.Post(() => downloadDelegate.DidFail(this, error, null));
                    return;
                }

                MainQueue.Post(() => downloadDelegate.DidFinish(this));
            });
        }
    }
}
