/*
 * Connects a replay browser to in-process API handlers: a page request named "api.method" goes to
 * the first matching registered handler, and each handler's events reach the page through the JS
 * bridge. Navigation, scripts, reload, cache and throttling calls pass straight to the wrapped
 * browser. Handler event subscriptions and resources given to OnDispose are held in one
 * CompositeDisposable that Dispose releases together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;

namespace SelmeNex.Domain.Services.Browser
{
    /// <summary>
    /// API host over a browser: a page request "api.method" goes to the handler named api, and the
    /// handlers' events are published to the page through the bridge.
    /// </summary>
    public class ReplayBrowserApiHost : IBrowserApiHost
    {
        private readonly List<IBrowserApiHandler> _handlers = new List<IBrowserApiHandler>();
        private readonly CompositeDisposable _resources = new CompositeDisposable();
        private readonly ISubject<Unit> _terminationRequest = new Subject<Unit>();
        /// <summary>
        /// Null until SetupJsApiBridge is called, and read again for each event, so handler events
        /// raised before then are dropped.
        /// </summary>
        private IReplayJsBrowserApi _bridge;

        public ReplayBrowserApiHost(IReplayBrowser browser)
        {
            Browser = browser;
        }

        public IReplayBrowser Browser { get; }
        public IObservable<string> Address => Browser.Address;
        public IObservable<bool> IsLoading => Browser.IsLoading;
        public IObservable<Unit> TerminationRequest => _terminationRequest;

        public IObservable<string> NavigateTo(string url) => Browser.NavigateTo(url);
        public IObservable<string> ExecuteScript(string script) => Browser.ExecuteScript(script);
        public IDisposable Reload() => Browser.Reload(false);
        public IObservable<Unit> ClearCache(string url) => Browser.ClearCache(url);
        public IDisposable ShowDevTools() => Browser.ShowDevTools();
        public IDisposable SetNetworkThrottling(bool offline = false, int latency = 0, int download = 0, int upload = 0) =>
            Browser.SetNetworkThrottling(offline, latency, download, upload);

        public void SetupJsApiBridge(IReplayJsBrowserApi bridge)
        {
            _bridge = bridge;
        }

        public void AddApiHandler(IBrowserApiHandler handler)
        {
            lock (_handlers) _handlers.Add(handler);

            // Disposing _resources ends this subscription; an error in one handler's event stream
            // is logged and ends forwarding for that handler only.
            _resources.Add(handler.EventsForBrowser
                .Subscribe(e => _bridge?.Publish(handler.Name, e.eventName, e.argsJson),
                           error => Logger.LogError($"Events of {handler.Name} failed", error)));
        }

        public Task<string> GetHandlingTask(string endpoint, string argsJson)
        {
            // dot is -1 for a null endpoint or one without a dot, and 0 for a leading dot; all of
            // these fault. For "hostApp.getDeviceRecord", dot is 7, api is "hostApp" and method is
            // "getDeviceRecord"; only the first dot splits, so "a.b.c" gives method "b.c".
            var dot = endpoint?.IndexOf('.') ?? -1;
            if (dot <= 0)
                return Task.FromException<string>(new Exception($"Invalid API request '{endpoint}', expected 'api.method'"));

            var api = endpoint.Substring(0, dot);
            var method = endpoint.Substring(dot + 1);

            IBrowserApiHandler handler;
            // The api name matches in any case, but the handler must also accept the method;
            // registration order decides between several matches.
            lock (_handlers)
                handler = _handlers.FirstOrDefault(h => string.Equals(h.Name, api, StringComparison.OrdinalIgnoreCase) && h.CanHandle(method));

            // Failures come back as faulted tasks rather than thrown exceptions, so
            // GetAppVersionInfo and GetDeviceRecord see them as OnError.
            if (handler == null)
                return Task.FromException<string>(new Exception($"No handler for '{endpoint}'"));

            return handler.HandleAsync(method, argsJson);
        }

        public void RaiseInitializedEvent()
        {
            Logger.LogDebug("Page reported it is initialized");
        }

        public void RaiseTerminationEvent()
        {
            Logger.LogDebug("Page requested termination");
            _terminationRequest.OnNext(Unit.Default);
        }

        public void NotifyInitialized() => RaiseInitializedEvent();
        public void RequestTermination() => RaiseTerminationEvent();
        public IObservable<string> GetAppVersionInfo() => GetHandlingTask("hostApp.getAppVersionInfo", null).ToObservable();
        public IObservable<string> GetDeviceRecord() => GetHandlingTask("hostApp.getDeviceRecord", null).ToObservable();

        public void OnDispose(IDisposable resource)
        {
            _resources.Add(resource);
        }

        public void Dispose()
        {
            // Handlers and the browser are not disposed here unless they were passed to OnDispose.
            _resources.Dispose();
        }
    }
}
