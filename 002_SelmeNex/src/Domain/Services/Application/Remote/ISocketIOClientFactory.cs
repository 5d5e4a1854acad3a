/*
 * Creates an ISocketIO for a URL, using SocketIOOptions from the SocketIOClient library.
 */
using SocketIOClient;
using System.Reactive;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public interface ISocketIOClientFactory
    {
        ISocketIO Create(string url, SocketIOOptions options);
    }
}
