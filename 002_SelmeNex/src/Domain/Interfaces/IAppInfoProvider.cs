/*
 * Version name and number. AppInfoProvider takes both in its constructor and returns them
 * unchanged.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IAppInfoProvider
    {
        string VersionNumber { get; }
        string VersionName { get; }
    }
}
