using System;
using System.Reactive;
using System.Threading.Tasks;
using Rxns;
using SelmeNex.Domain.Services.Browser;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The browser as the page's API sees it: it routes page requests to the API handlers, sends
    /// their events to the page and owns resources disposed with it.
    /// </summary>
    public interface IBrowserApiHost : IReplayJsLegacyBroswerApi, IManageResources, IDisposable
    {
        IReplayBrowser Browser { get; }
        IObservable<string> Address { get; }
        IObservable<bool> IsLoading { get; }
        IObservable<string> NavigateTo(string url);
        IObservable<string> ExecuteScript(string script);
        IDisposable Reload();
        IObservable<Unit> ClearCache(string url);
        IDisposable ShowDevTools();
        IDisposable SetNetworkThrottling(bool offline = false, int latency = 0, int download = 0, int upload = 0);

        /// <summary>
        /// The bridge that publishes handler events to the page.
        /// </summary>
        void SetupJsApiBridge(IReplayJsBrowserApi bridge);
        void AddApiHandler(IBrowserApiHandler handler);
        /// <summary>
        /// Runs the request "api.method" on the handler named api; the result is JSON text.
        /// </summary>
        Task<string> GetHandlingTask(string endpoint, string argsJson);

        void RaiseInitializedEvent();
        void RaiseTerminationEvent();
        IObservable<Unit> TerminationRequest { get; }
    }
}
