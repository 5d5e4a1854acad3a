/*
 * Cleans the replay app's preparation directory before and after a session, and when needed also
 * clears the browser cache and the replay data. PreClean and PostClean do their work when
 * subscribed and report through Finish, which emits one Unit and then completes. ClearBrowserCache
 * records success by setting WasCleaned in the replay config. PreClean checks that flag: if the
 * config is not yet cleaned, it cleans, calls Restart(false) and fails with
 * ReplayNotCleanedException instead of completing.
 */
using Autofac.Features.AttributeFilters;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Helpers;
using SelmeNex.Domain.Services.Browser;
using Rxns;
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class RemoteClientCleaner : IAppPreCleaner, IAppPostCleaner
    {
        private readonly IReplayApp _replay;
        private readonly IRemoteClientConfigManager _cfgMgr;
        private readonly IReplayBrowser _browser;
        private readonly IReplayAppConfigManager _replayCfgMgr;

        public RemoteClientCleaner(
            IReplayApp replay, 
            IRemoteClientConfigManager cfgMgr, 
            IReplayBrowser browser,
            IReplayAppConfigManager replayCfgMgr)
        {
            _replay = replay;
            _cfgMgr = cfgMgr;
            _browser = browser;
            _replayCfgMgr = replayCfgMgr;
        }

        public IObservable<Unit> PreClean(bool wasRestarted, bool wasReset, bool shouldCleanCurrent)
        {
            return Rxn.Create<Unit>(o =>
            {
                Cleaner.CleanDirectory(_replay.AppPrepationDirectory);
                // Skips the rest when the caller did not ask for cleaning or the app was
                // restarted. The preparation directory was already cleaned above.
                if (!shouldCleanCurrent || wasRestarted)
                {
                    Logger.LogDebug("by passing", nameof(RemoteClientCleaner));
                    return Finish(o);
                }

                if (!_replayCfgMgr.Get().WasCleaned)
                {
                    Logger.LogDebug("cleaning", nameof(RemoteClientCleaner));
                    // Once cleaning succeeds, the app is restarted and the stream errors, so this
                    // path never completes normally.
                    return ClearBrowserCache()
                            .Do(_ =>
                            {
                                _replay.Restart(false);
                            })
                            .SelectMany(_ => Observable.Throw<Unit>(new ReplayNotCleanedException()))
                            .Subscribe(o);
                }
                Logger.LogDebug("by passing", nameof(RemoteClientCleaner));
                return Finish(o);
            });
        }

        private IDisposable Finish(IObserver<Unit> o)
        {
            return Logger.CatchAndLogErrors(CurrentThreadScheduler.Instance.Run(() =>
            {
                o.OnNext(Unit.Default);
                o.OnCompleted();
            }));
        }

        public IObservable<Unit> PostClean(bool wasRestarted, bool wasReset, bool wasSaved)
        {
            return Rxn.Create<Unit>(o =>
            {
                Cleaner.CleanDirectory(_replay.AppPrepationDirectory);
                // A restarted or saved session keeps its browser cache and replay data.
                if (wasRestarted || wasSaved)
                {
                    Logger.LogDebug("by passing", nameof(RemoteClientCleaner));
                    return Finish(o);
                }
                Logger.LogDebug("cleaning full", nameof(RemoteClientCleaner));
                return ClearBrowserCache()
                        .FinallyR(() =>
                        {
                            Finish(o);
                        })
                        .CatchAndLogErrors();
            });
        }

        private IObservable<Unit> ClearBrowserCache()
        {
            // Clears the cache for the configured StartUrl, or for the browser's current address
            // when StartUrl is null. For each emission it then runs replay.Clean(true), and each
            // emission of Clean sets WasCleaned.
            return Observable.SelectMany(_browser.ClearCache(_cfgMgr.Get().StartUrl ?? _browser.Address.Value()),
                    _ => _replay.Clean(true).Do(__ =>
                       {
                           _replayCfgMgr.Modify(c => c.WasCleaned = true);
                       }));
        }

    }


    public class ReplayNotCleanedException : Exception
    {
    }
}
