// Stand-in for macOS WebKit (no macOS here): configuration, user scripts, script message handlers and website data.
using System;
using System.Collections.Generic;
using Foundation;

namespace WebKit
{
    /// <summary>
    /// Only AtDocumentStart is defined in this stub; WebKit also has AtDocumentEnd.
    /// </summary>
    public enum WKUserScriptInjectionTime : long
    {
        AtDocumentStart = 0
    }

    public class WKWebViewConfiguration : NSObject
    {
        public WKWebViewConfiguration()
        {
            UserContentController = new WKUserContentController();
            WebsiteDataStore = WKWebsiteDataStore.DefaultDataStore;
        }

        public WKUserContentController UserContentController { get; set; }
        public WKWebsiteDataStore WebsiteDataStore { get; set; }
    }

    public class WKUserScript : NSObject
    {
        public WKUserScript(NSString source, WKUserScriptInjectionTime injectionTime, bool isForMainFrameOnly)
        {
            Source = source;
            InjectionTime = injectionTime;
            IsForMainFrameOnly = isForMainFrameOnly;
        }

        public NSString Source { get; private set; }
        public WKUserScriptInjectionTime InjectionTime { get; private set; }
        public bool IsForMainFrameOnly { get; private set; }
    }

    public class WKScriptMessage : NSObject
    {
        internal WKScriptMessage(string name, NSObject body, WKWebView webView)
        {
            Name = name;
            Body = body;
            WebView = webView;
        }

        public string Name { get; private set; }

        /// <summary>
        /// What the page posted: an NSString for a string, an NSNumber, NSDictionary or NSArray otherwise.
        /// </summary>
        public NSObject Body { get; private set; }

        public WKWebView WebView { get; private set; }
    }

    public abstract class WKScriptMessageHandler : NSObject
    {
        public abstract void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message);
    }

    /// <summary>
    /// Holds the user scripts and the script message handlers by name. PostMessage plays the page's
    /// window.webkit.messageHandlers.NAME.postMessage(body).
    /// </summary>
    public class WKUserContentController : NSObject
    {
        readonly List<WKUserScript> _userScripts = new List<WKUserScript>();
        readonly Dictionary<string, WKScriptMessageHandler> _handlers = new Dictionary<string, WKScriptMessageHandler>();

        internal WKWebView WebView { get; set; }

        /// <summary>
        /// The script is only stored in this stub and nothing reads it, unlike WebKit, which
        /// injects user scripts into each page at their injection time.
        /// </summary>
        public void AddUserScript(WKUserScript userScript)
        {
            lock (_userScripts)
            {
                _userScripts.Add(userScript);
            }
        }

        public void AddScriptMessageHandler(WKScriptMessageHandler scriptMessageHandler, string name)
        {
            lock (_handlers)
            {
                if (_handlers.ContainsKey(name))
                {
                    throw new InvalidOperationException("Attempt to add script message handler with name '" + name + "' when one already exists.");
                }

                _handlers[name] = scriptMessageHandler;
            }
        }

        /// <summary>
        /// Stand-in only: posts a message as the page would, running the named handler's
        /// DidReceiveScriptMessage on the main thread and waiting for it. False when no handler has
        /// that name.
        /// </summary>
        public bool PostMessage(string name, NSObject body)
        {
            WKScriptMessageHandler handler;
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(name, out handler))
                {
                    return false;
                }
            }

            var message = new WKScriptMessage(name, body, WebView);
            MainQueue.Invoke(() => handler.DidReceiveScriptMessage(this, message));
            return true;
        }
    }

    public class WKWebsiteDataRecord : NSObject
    {
        internal WKWebsiteDataRecord(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; private set; }
    }

    /// <summary>
    /// Keeps one record per host a web view has loaded from. Removing a record also expires that
    /// host's cookies. Completion handlers run on the main-thread queue.
    /// </summary>
    public class WKWebsiteDataStore : NSObject
    {
        static readonly WKWebsiteDataStore _defaultDataStore = new WKWebsiteDataStore();
        /// <summary>
        /// This stub's set has six types; WebKit's set of all types has more.
        /// </summary>
        static readonly NSSet<NSString> _allWebsiteDataTypes = new NSSet<NSString>(
            new NSString("WKWebsiteDataTypeCookies"),
            new NSString("WKWebsiteDataTypeDiskCache"),
            new NSString("WKWebsiteDataTypeMemoryCache"),
            new NSString("WKWebsiteDataTypeLocalStorage"),
            new NSString("WKWebsiteDataTypeSessionStorage"),
            new NSString("WKWebsiteDataTypeIndexedDBDatabases"));

        readonly List<WKWebsiteDataRecord> _records = new List<WKWebsiteDataRecord>();

        WKWebsiteDataStore()
        {
        }

        public static WKWebsiteDataStore DefaultDataStore
        {
            get { return _defaultDataStore; }
        }

        public static NSSet<NSString> AllWebsiteDataTypes
        {
            get { return _allWebsiteDataTypes; }
        }

        /// <summary>
        /// This stub ignores dataTypes and hands back every per-host record, unlike WebKit, which
        /// returns only records holding data of the asked types.
        /// </summary>
        public void FetchDataRecordsOfTypes(NSSet<NSString> dataTypes, Action<NSArray> completionHandler)
        {
            NSArray records;
            lock (_records)
            {
                records = NSArray.FromNSObjects(_records.ToArray());
            }

            MainQueue.Post(() => completionHandler(records));
        }

        /// <summary>
        /// This stub drops each record whatever the types, and only cookies are actually cleared.
        /// </summary>
        public void RemoveDataOfTypes(NSSet<NSString> dataTypes, WKWebsiteDataRecord[] records, Action reply)
        {
            foreach (var record in records)
            {
                lock (_records)
                {
                    _records.Remove(record);
                }

                if (dataTypes.Contains(new NSString("WKWebsiteDataTypeCookies")))
                {
                    var host = record.DisplayName;
                    NSHttpCookieStorage.SharedStorage.ExpireCookies(cookie => cookie.Domain.TrimStart('.') == host);
                }
            }

            if (reply != null)
            {
                MainQueue.Post(reply);
            }
        }

        internal void AddRecordFor(NSUrl url)
        {
            var host = url.Host;
            if (string.IsNullOrEmpty(host))
            {
                return;
            }

            lock (_records)
            {
                foreach (var record in _records)
                {
                    if (record.DisplayName == host)
                    {
                        return;
                    }
                }

                _records.Add(new WKWebsiteDataRecord(host));
            }
        }
    }
}
