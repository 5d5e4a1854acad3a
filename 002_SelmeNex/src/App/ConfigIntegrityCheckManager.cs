using System;
using System.Reactive;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.App;
using Rxns;

namespace SelmeNex.App
{
    /// <summary>
    /// Verifies that the distribution is valid, if not the start fails with
    /// an error that the distribution is corrupt and can't work
    /// because integrity check has failed
    /// </summary>
    public class ConfigIntegrityCheckManager : IStartupAction
    {
        private readonly IReplayAppConfigManager _replayAppConfigManager;
        private readonly IRemoteClientConfigManager _remoteClientConfigManager;

        
        public ConfigIntegrityCheckManager(
            IReplayAppConfigManager replayAppConfigManager,
            IRemoteClientConfigManager remoteClientConfigManager
        )
        {
            _replayAppConfigManager = replayAppConfigManager;
            _remoteClientConfigManager = remoteClientConfigManager;
        }

        public string FaileMessage => "Distribution integrity check failed";

        public string Title => "Integrity check…";

        public ReplayComponentType ShutdownSequence => ReplayComponentType.UsesBrowser;
        public int Priority => 3;

        /// <summary>
        /// Deferred, so both configurations are read when the startup action is subscribed, not
        /// when the class is built.
        /// </summary>
        public IObservable<Unit> OnStart =>
            Rxn.DfrCreate(() =>
            {
                // returning a failed observable will prevent the container from building
                // if an error case is detected
                if (_replayAppConfigManager.Get() == null
                    || _remoteClientConfigManager.Get() == null)
                {
                    throw new Exception(
                        "Distribution integrity check failed." + System.Environment.NewLine
                      + "Unable to start application because of failed integrity check." + System.Environment.NewLine
                      + "Try reinstalling SelmeNex application to eliminate the error.");
                }
                return Unit.Default;
            });
    }
}
