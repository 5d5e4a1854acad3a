using System;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Installs an app version on this platform, emitting progress from 0 to 1.
    /// </summary>
    public interface IAppUpdater
    {
        IObservable<float> Install(AppUpdateVersionInfo updateVersion);
        IObservable<string> CheckForFailedUpdate();
    }
}
