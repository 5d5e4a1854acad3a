/*
 * Clears WebKit and Foundation web data for the macOS browser.
 * ShouldCleanCurrentProfileOnBeforeStartup decides whether a clean runs before startup, and the
 * startup and shutdown hooks do nothing. CleanCache returns an observable that removes all
 * cookies, every website data record of every type in the default store, and all cached URL
 * responses; its url argument is not used.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;
using WebKit;

namespace SelmeNex.macOS.App
{
    public class macOSCleanCacheManager : ICleanCacheManager
    {
        /// <summary>
        /// The pre-clean clears the web view's data unless clean cache is disabled, and always when
        /// the config asks for it.
        /// </summary>
        public bool ShouldCleanCurrentProfileOnBeforeStartup()
        {
            return !ReplayApp.FEATURE_DisableCleanCache || ReplayApp.FEATURE_AlwaysClearCache;
        }

        public void OnShutdownComplete()
        {
        }

        public void OnStartupComplete()
        {
        }

        public IObservable<System.Reactive.Unit> CleanCache(string url = null)
        {
            return Rxn.Create(() =>
            {
                Logger.LogDebug("Cleaning WKWebView cache");
                // DistantPast as the start date selects every stored cookie.
                Foundation.NSHttpCookieStorage.SharedStorage.RemoveCookiesSinceDate(Foundation.NSDate.DistantPast);
                // Fetching and removing records complete through callbacks, so
                // RemoveAllCachedResponses below may run before the records are deleted.
                WKWebsiteDataStore.DefaultDataStore.FetchDataRecordsOfTypes(WKWebsiteDataStore.AllWebsiteDataTypes, (records) =>
                {
                    for (nuint i = 0; i < records.Count; i++)
                    {
                        var record = records.GetItem<WKWebsiteDataRecord>(i);
                        // Each record is removed by its own call, so one debug line is logged per
                        // deleted record.
                        WKWebsiteDataStore.DefaultDataStore.RemoveDataOfTypes(
                            WKWebsiteDataStore.AllWebsiteDataTypes,
                            [record],
                            reply: () =>
                            {
                                Logger.LogDebug("Cache " + record.DisplayName, "Deleted");
                            });
                    }
                });

                // Clean url cache
                Foundation.NSUrlCache.SharedCache.RemoveAllCachedResponses();
            });
        }
    }
}
