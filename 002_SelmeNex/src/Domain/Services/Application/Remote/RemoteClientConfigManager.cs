/*
 * Loads and saves the remote client configuration through AppConfigManager. The base constructor
 * receives config.json, and afterwards Fullname is set to remote.json under the user working
 * directory.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.App;
using System.IO;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class RemoteClientConfigManager : AppConfigManager<RemoteClientConfig, IRemoteConfig>, IRemoteClientConfigManager
    {
        public RemoteClientConfigManager(IReplayAppConsts appConsts) : base(appConsts, "config.json")
        {
            Fullname = Path.Combine(appConsts.UserWorkingDirectory, "remote.json");

        }
    }
}
