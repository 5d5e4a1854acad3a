/*
 * Creates SocketIO clients for a URL and options, each wrapped in a SocketIOWrapper. When network
 * logging is switched on, the constructor only logs that it cannot be provided.
 */
using SelmeNex.Domain.Interfaces.Remote;
using SocketIOClient;

namespace SelmeNex.Domain.Services.Application.Remote
{
	public class SocketIOClientFactory : ISocketIOClientFactory
	{
		public SocketIOClientFactory()
		{
			if (!ReplayApp.DEBUG_EnableNETWORKLOGGING)
			{
				return;
			}
			// SocketIOClient 3.0.6 has no logger hooks to attach to.
			Logger.LogDebug("Network logging is not available with this SocketIO client", "SOCKETIO");
		}

		public ISocketIO Create(string url, SocketIOClient.SocketIOOptions options)
		{
			return new SocketIOWrapper(new SocketIOClient.SocketIO(url, options));
		}


	}
}
