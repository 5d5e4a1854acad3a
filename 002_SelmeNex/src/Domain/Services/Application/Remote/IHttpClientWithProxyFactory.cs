/*
 * Builds HttpClient instances through a Create call that takes no parameters.
 */
using SelmeNex.Domain.Interfaces.Remote;
using System.Net.Http;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public interface IHttpClientWithProxyFactory
    {
        HttpClient Create();
    }
}
