/*
 * Adds a text-based bridge to the legacy calls and close-time disposal. Requests arrive as an
 * endpoint name plus JSON argument text and return text asynchronously.
 */
using Newtonsoft.Json;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Browser and JS communication interface for service
    /// </summary>
    public interface IReplayJsBrowserApi: IReplayJsLegacyBroswerApi, IDisposeOnCloseBrowser
    {
        Task<string> HandleBrowserRequest(string endpoint, string argsJson);
        /// <summary>
        /// Returns an IDisposable, so the caller owns the handle and decides when to dispose it.
        /// </summary>
        IDisposable Publish(string apiName, string eventName, string argsJson);
        IObservable<bool> IsAttached { get; }
    }
}
