/*
 * Checks for app updates through the support service and drives installs through the injected
 * IAppUpdater. CheckForUpdates rewrites a tenant URL into its updates URL, falls back to a fixed
 * host when the rewrite yields nothing, and hands the result to CheckForUpdate. CheckForUpdate
 * queries the service only for home-page URLs and records each returned config in a one-item
 * replay subject. DownloadAndInstall maps updater progress onto the caller's hint and progress
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser;
using Rxns;
using Rxns.Playback;

namespace SelmeNex.App
{
    public class ReplayAppAutoUpdateManager : IAppUpdateManager
    {
        private readonly IAppUpdater _updater;
        private readonly IReplaySupportServiceClient _supportService;
        private readonly List<IDisposable> _resources = new List<IDisposable>();
        /// <summary>
        /// A ReplaySubject with a buffer of one keeps the latest config found, so a later
        /// subscriber receives it without running a new check.
        /// </summary>
        private System.Reactive.Subjects.ISubject<ReplayAppConfig> _onUpdate =
            new System.Reactive.Subjects.ReplaySubject<ReplayAppConfig>(1);

        public ReplayAppAutoUpdateManager(IAppUpdater updater, IAppInfoProvider currentInfo, IReplaySupportServiceClient supportService, IReplayBrowser browser)
        {
            _updater = updater;

            _supportService = supportService;
        }

        public IObservable<ReplayAppConfig> CheckForUpdates(string address) => Rxn.Create(() =>
        {
            // Check for updates by tenant
            Logger.LogDebug($"Detected Insights config url {address}, checking for updates");

            var urlForUpdates = GetUrlForUpdates(address);

            // The fallback host is used when the rewrite yields null, empty or whitespace text.
            if (urlForUpdates.IsNullOrWhitespace())
            {
                Logger.LogDebug("Update url not valid");
                urlForUpdates = "https://updates.replay.example";
            }

            return CheckForUpdate(urlForUpdates);
        });

        public IObservable<string> CheckForFailedUpdate()
        {
                Logger.LogInfo("Checking for failed updates");
            return _updater.CheckForFailedUpdate();
        }

        public IObservable<float> DownloadAndInstall(AppUpdateVersionInfo update, Action<string> hint, Action<float> progressFunc)
        {
            if (update == null)
            {
                Logger.LogDebug("Cannot download a null update");
                // A null update returns early without touching the updater or either callback.
                return 0f.ToObservable();
            }
            else
            {
                return _updater.Install(update)
               .Do(progress =>
                {
                    // Values below 1 are download progress and are forwarded unchanged. Any value
                    // at or above 1 switches the hint to installing and sets the bar to 0.1; for
                    // example, 0.3 shows 0.3 and 1.0 shows 0.1.
                    if (progress < 1)
                    {
                        hint.Invoke("Downloading update...");
                        progressFunc.Invoke(progress);
                    }
                    else
                    {
                        hint.Invoke("Installing...");
                        progressFunc.Invoke(0.1f);
                    }
                });
            }
        }

        #region Url Info

        public IObservable<ReplayAppConfig> CheckForUpdate(string urlForUpdates)
        {
            // Any URL that is not a home page gets an empty result before the service is called.
            // The index.html match is case-sensitive; the testplayer/home match ignores case.
            if (!IsTestPlayer2HomePage(urlForUpdates))
            {
                return Rxn.Empty<ReplayAppConfig>();
            }

            // A missing tenant is only logged, and the service is still queried.
            if (GetTenantForUrl(urlForUpdates).IsNullOrWhitespace())
            {
                Logger.LogDebug("No tenant found in url");
            }

            return _supportService.GetCfgForUrl(urlForUpdates)
                    .Do(updateFound =>
                    {
                        _onUpdate.OnNext(updateFound);
                    });
        }

        public string GetUrlForUpdates(string url)
        {
            var tenant = GetTenantForUrl(url);
            // Replace swaps every occurrence of the tenant text in the URL. A host made of www,
            // then acme, then the .replay.example suffix gives the tenant acme, and that label
            // becomes updates.
            return url.Replace(tenant,"updates");
        }

        private string GetTenantForUrl(string url)
        {
            // Takes the text before the first .replay.example and returns its last dot-separated
            // label. A URL without that suffix yields the last label of the whole URL, and an
            // empty URL gives null.
            var tenantBlock = url.Split(new[]{".replay.example"}, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

            if (tenantBlock == null)
                return null;

            return tenantBlock.Split('.').Last();
        }

        private bool IsTestPlayer2HomePage(string url)
        {
            return url.EndsWith("index.html") || 
                url.EndsWith("testplayer/home", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region IDisposable Support

        public void Dispose()
        {
            this._resources.DisposeAll();
            this._resources.Clear();
        }

        #endregion
    }
}
