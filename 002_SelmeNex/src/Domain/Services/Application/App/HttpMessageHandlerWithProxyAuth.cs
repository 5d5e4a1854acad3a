using System.Net.Http;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    public class HttpMessageHandlerWithProxyAuth : HttpClientHandler, IRequireProxyCredentials
    {
        public void SetCredentials(System.Net.ICredentials credentials)
        {
            // Replaces the handler's credentials; later requests through this handler use them.
            Credentials = credentials;
        }

        public HttpMessageHandlerWithProxyAuth()
        {
        }
    }
}
