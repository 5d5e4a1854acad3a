/*
 * Supplies retry decisions and timing for remote links. It asks asynchronously whether a WebSocket
 * error text or an HTTP status should be retried, and exposes the attempt count, timeout, delay
 * and HttpMessageHandler, on top of proxy credentials.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IAppReliabilityManager: IWebProxyProvider
    {
        Task<bool> ShouldRetryWebSocket(string error);
        Task<bool> ShouldRetryHttp(HttpStatusCode error);
        int ReconnectionAttempts { get; }
        TimeSpan ConnectionTimeout { get; }
        TimeSpan ReconnectionDelay { get; }
        HttpMessageHandler HttpHandler { get; }
    }
}
