/*
 * Config manager of the device config: Modify edits an AppConfig, and Get returns the read-only
 * view.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IReplayAppConfigManager : IAppConfigManager<AppConfig, IReadOnlyAppConfig>
    {
    }
}
