using System.Net.Http;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    public class HttpMessageHandlerWithProxyAuth : HttpClientHandler, IRequireProxyCredentials, System.Net.ICredentials
    {
        private System.Net.ICredentials _credentials;

        public void SetCredentials(System.Net.ICredentials credentials)
        {
            // The handler itself is its proxy credentials (set before its first request, after
            // which they can no longer be replaced); later requests use the ones set here.
            _credentials = credentials;
        }

        public System.Net.NetworkCredential GetCredential(System.Uri uri, string authType) => _credentials?.GetCredential(uri, authType);

        public HttpMessageHandlerWithProxyAuth()
        {
            DefaultProxyCredentials = this;
        }
    }
}
