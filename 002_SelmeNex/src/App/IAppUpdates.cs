using System;
using System.Reactive;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.App
{
    /// <summary>
    /// Finds updated configs and app versions, and installs them.
    /// </summary>
    public interface IAppUpdateManager
    {
        IObservable<ReplayAppConfig> CheckForUpdate(string address);
        IObservable<string> CheckForFailedUpdate();
        IObservable<float> DownloadAndInstall(AppUpdateVersionInfo update, Action<string> hint, Action<float> progressFunc);
    }

    /// <summary>
    /// Server side of the updates for a tenant.
    /// </summary>
    public interface IAppUpdateServer
    {
        IObservable<ReplayAppConfig> GetUpdatesForTenant(string tenant);
        IObservable<Unit> SetUpdatesForTenant(string tenant);
        void Connect(string baseUrl);
    }
}
