using System;
using System.Reactive;
using SelmeNex.Domain.Interfaces.Remote;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Starts the modules and takes the app down again when the browser closes.
    /// </summary>
    public interface IAppModuleWorkflow
    {
        IObservable<IDisposable> Load(IAppModule[] modules, Action<string> progress, bool wasRestartedToCompleteOperation, bool shouldClean, string[] args);
        IObservable<Unit> UnloadOnBrowserClose();
        IObservable<Unit> Unload(IReplayApp app, IAppPostCleaner[] cleaners, bool restarted, bool saving, bool resetting, params Action[] beforeRestart);
    }
}
