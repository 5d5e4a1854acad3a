using System;
using System.Reactive;

namespace SelmeNex.Domain.Services.Browser
{
    /// <summary>
    /// Factory to create a browser
    /// </summary>
    public interface IReplayBrowserFactory
    {
        /// <summary>
        /// Requests from the page are routed through the given handler.
        /// </summary>
        IObservable<BrowserAndApi> Create(string url, IUrlRequestHandler requestHandler);
    }
}
