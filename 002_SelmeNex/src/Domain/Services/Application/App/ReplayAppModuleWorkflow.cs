using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Autofac;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using Rxns;

namespace SelmeNex.Domain.Services.Application.App
{
    /// <summary>
    /// Takes the app down when the browser closes: components that live with the browser are
    /// disposed, then the post cleaners run and the app restarts if the exit asks for it.
    /// </summary>
    public class ReplayAppModuleWorkflow : AppModuleBootstrapper
    {
        public override IObservable<Unit> UnloadOnBrowserClose()
        {
            return Rxn.Create(() =>
            {
                // UsesBrowser components go first, the browser and the app UI after them.
                foreach (var component in _container.Resolve<IEnumerable<IDisposeOnCloseBrowser>>().OrderBy(c => c.ShutdownSequence))
                    try
                    {
                        Logger.LogDebug("Closing " + component.GetType().Name);
                        component.Dispose();
                        Rxnx.SpinWait(CloseBrowserBufferWait);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError($"While closing {component.GetType().Name}", e);
                    }
            });
        }

        public override IObservable<Unit> Unload(IReplayApp app, IAppPostCleaner[] cleaners, bool restart, bool safeExit, bool reset, params Action[] beforeRestart)
        {
            // Cleaners run one after another; a failing cleaner is logged and the rest still run.
            return cleaners
                .Select(cleaner => Rxn.DfrCreate(() => cleaner.PostClean(restart, reset, safeExit))
                    .Catch<Unit, Exception>(e =>
                    {
                        Logger.LogError($"While cleaning with {cleaner.GetType().Name}", e);
                        return Observable.Empty<Unit>();
                    }))
                .Concat()
                .LastOrDefaultAsync()
                .Select(_ =>
                {
                    foreach (var action in beforeRestart)
                        action();

                    if (restart || reset)
                        app.Restart(reset);

                    return Unit.Default;
                });
        }
    }
}
