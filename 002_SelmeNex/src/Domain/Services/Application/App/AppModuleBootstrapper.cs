/*
 * Starts application modules in array order and hands back one disposable that stops them all.
 * Each module's Start result is collected into a shared list. If any Start throws, everything
 * started so far is disposed and the error is rethrown with the module name. The returned
 * disposable disposes the list entry by entry, waiting ResourceDisposeBufferWait after each and
 * 500 ms at the end.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using Autofac;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using Rxns;
using Rxns.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    public abstract class AppModuleBootstrapper : IAppModuleWorkflow
    {
        protected IAppModule[] _modules;

        /// <summary>
        /// Read from ReplayAppBridge on each access, so every module receives whatever container is
        /// current when it starts.
        /// </summary>
        protected IContainer _container => ReplayAppBridge.ReplayContainer;

        public IObservable<IDisposable> Load(IAppModule[] modules, Action<string> progress, bool wasRestartedToCompleteOperation, bool shouldClean, string[] args)
        {
            return Rxn.DfrCreate<IDisposable>(() => Rxn.Create<IDisposable>(() =>
            {
                var resources = new List<IDisposable>();

                // Stored before any module starts, so it holds the full array even if a Start
                // fails.
                _modules = modules;

                foreach (var module in modules)
                    try
                    {
                        progress(Logger.LogInfo("Loading module: " + module.Name));
                        module.Start(_container,wasRestartedToCompleteOperation, shouldClean,args).UnloadWith(module.Name).DisposedBy(resources);
                    }
                    catch (Exception e)
                    {
                        resources.DisposeAll();
                        throw new Exception($"Failed to load module {module.Name} Reason: {e}", e);
                    }

                return Disposable.Create(() =>
                {
                    
                    foreach (var r in resources)
                        try
                        {
                            Logger.LogDebug("Stopping " + r.GetType().Name);
                            r.Dispose();
                            Rxnx.SpinWait(ResourceDisposeBufferWait);
                        }
                        catch (Exception e)
                        {
                            Logger.LogError($"While disposing{r.GetType()}", e);
                        }
                    Rxnx.SpinWait(TimeSpan.FromMilliseconds(500));
                });
            }));
        }

        public TimeSpan CloseBrowserBufferWait { get; set; } = TimeSpan.FromMilliseconds(5);

        public TimeSpan ResourceDisposeBufferWait { get; set; } = TimeSpan.FromMilliseconds(2);


        public abstract IObservable<Unit> UnloadOnBrowserClose();
        public abstract IObservable<Unit> Unload(IReplayApp app, IAppPostCleaner[] cleaners, bool restart, bool safeExit, bool reset, params Action[] beforeRestart);
    }
}
