using System;
using System.Reactive;

namespace SelmeNex.App
{
    /// <summary>
    /// Store of app configs per URL, used for per-URL settings and updates.
    /// </summary>
    public interface IReplaySupportServiceClient
    {
        IObservable<Unit> Save(string url, ReplayAppConfig cfg);
        IObservable<ReplayAppConfig> GetCfgForUrl(string url);
        IObservable<ReplayAppConfig> OnCfgUpdated();
    }

    /// <summary>
    /// The files behind the support service store.
    /// </summary>
    public interface IReplaySupportServiceApi
    {
        IObservable<string> GetFile(string file);
        IObservable<Unit> SaveFile(string path, string json);
    }
}
