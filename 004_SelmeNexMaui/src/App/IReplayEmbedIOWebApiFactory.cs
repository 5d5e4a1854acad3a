using System;
using EmbedIO;

namespace SelmeNex.Maui.App;

/// <summary>
/// Starts the app's local web server; the first server started is shared by later calls.
/// </summary>
public interface IReplayEmbedIOWebApiFactory
{
    IObservable<WebServer> Create(string url, params IWebModule[] api);
}
