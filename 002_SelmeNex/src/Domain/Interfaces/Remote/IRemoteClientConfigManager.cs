/*
 * Config manager of the remote client: Modify edits a RemoteClientConfig, and Get returns it as
 * IRemoteConfig.
 */
namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IRemoteClientConfigManager : IAppConfigManager<RemoteClientConfig, IRemoteConfig>
    {
    }
}
