/*
 * Applies the given proxy credentials to both the system web proxy and WebRequest.DefaultWebProxy
 * in one chained assignment.
 */
using System.Net;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class SocketIOAndHttpProxyAuthHandler : IRequireProxyCredentials
    {
        public void SetCredentials(ICredentials credentials)
        {
            WebRequest.GetSystemWebProxy().Credentials = WebRequest.DefaultWebProxy.Credentials = credentials;
        }
    }
}
