using SelmeNex.Domain.Interfaces.Remote;
using SocketIOClient;

namespace SelmeNex.Domain.Services.Application.Remote
{
	public class SocketIOClientFactory : ISocketIOClientFactory
	{
		public SocketIOClientFactory()
		{
			// The SocketIO logger hooks are static, so once set they apply to every client.
			if (!ReplayApp.DEBUG_EnableNETWORKLOGGING)
			{
				return;
			}
			SocketIOClient.Logger.EnableWebsocketLogging = true;
			SocketIOClient.Logger.OnError = (e, ex) => Logger.LogError(e, "SOCKETIO", ex);
			SocketIOClient.Logger.OnInformation = i => Logger.LogInfo(i, "SOCKETIO");
			SocketIOClient.Logger.OnDebug = i => Logger.LogDebug(i, "SOCKTETIO");
		}

		public ISocketIO Create(string url, SocketIOClient.SocketIOOptions options)
		{
			// Each client is created with the given options and wrapped per call.
			return new SocketIOo(new SocketIOClient.SocketIO(url, options));
		}


	}
}
