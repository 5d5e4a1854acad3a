using SelmeNex.Domain.Interfaces.Remote;
using System.Net.Http;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class HttpClientWithProxyFactory : IHttpClientWithProxyFactory
    {
        private readonly IAppReliabilityManager _relaibility;

        public HttpClientWithProxyFactory(IAppReliabilityManager relaibility)
        {
            _relaibility = relaibility;
        }

        public HttpClient Create()
        {
            // The first call builds the client and every later call returns that same instance, so
            // the handler and timeout are read only once.
            return _client = _client ?? GetClient();
        }

        private HttpClient _client;

        HttpClient GetClient()
        {
            return new HttpClient(_relaibility.HttpHandler)
            {
                Timeout = _relaibility.ConnectionTimeout
            };
        }
    }
}
