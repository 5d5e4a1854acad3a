/*
 * Picks the download and update information for the platform the app is running on from a replay
 * config.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.App
{
    public static class UpdateExte
    {
        /// <summary>       
        /// Returns the update version info for the current platform   
        /// </summary>
        public static AppUpdateVersionInfo GetForCurrentPlatform(this ReplayAppConfig cfgDownloadUrls)
        {
            // A null config gives an empty version info instead of null.
            if (cfgDownloadUrls == null)
                return new AppUpdateVersionInfo();
            
            switch (ReplayApp.Platform)
            {
                case ReplayPlatform.Windows:
                    return cfgDownloadUrls.DownloadWindows;
                case ReplayPlatform.MacOS:
                    return cfgDownloadUrls.DownloadmacOS;
                case ReplayPlatform.Android:
                // ChromeOS uses the Android download.
                case ReplayPlatform.ChromeOS:
                    return cfgDownloadUrls.DownloadAndroid;
                // Any platform not listed falls back to the Windows download.
                default:
                    return cfgDownloadUrls.DownloadWindows;
            }
        }
    }
}
