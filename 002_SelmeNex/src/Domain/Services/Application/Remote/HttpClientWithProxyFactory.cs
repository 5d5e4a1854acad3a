/*
 * Builds an HttpClient from the reliability manager's handler and connection timeout on the first
 * Create call, then keeps and returns that one instance.
 */
using SelmeNex.Domain.Interfaces.Remote;
using System.Net.Http;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class HttpClientWithProxyFactory : IHttpClientWithProxyFactory
    {
        private readonly IAppReliabilityManager _reliability;

        public HttpClientWithProxyFactory(IAppReliabilityManager reliability)
        {
            _reliability = reliability;
        }

        public HttpClient Create()
        {
            // Later calls reuse the first client, so changes to the reliability manager's handler
            // or timeout after that call do not reach it.
            return _client = _client ?? GetClient();
        }

        private HttpClient _client;

        HttpClient GetClient()
        {
            return new HttpClient(_reliability.HttpHandler)
            {
                Timeout = _reliability.ConnectionTimeout
            };
        }
    }
}
