using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
    /// <summary>
    /// The app version as the platform reports it.
    /// </summary>
    public class AppInfoProvider : IAppInfoProvider
    {
        public AppInfoProvider(string versionName, string versionNumber)
        {
            VersionName = versionName;
            VersionNumber = versionNumber;
        }

        public string VersionNumber { get; }
        public string VersionName { get; }
    }
}
