/*
 * Tracks the connection to a remote service and republishes its status. Connect builds a
 * RemoteConnectionManager, reports its statuses below Internet, and lets
 * ReplayToRemoteWorkflow.SearchAndConnect find connections. Once a connection reaches Internet,
 * the replay app gets that connection's message channel and the status feed switches to it. Every
 * status goes through NextStatus into a BehaviorSubject that Status reads. The manager and all
 * subscriptions live in _resources; while that list is non-empty, another Connect call does
 * nothing, and Dispose empties it.
 */
using Autofac;
using Autofac.Features.AttributeFilters;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;
using Rxns.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class RemoteClient : IRemoteClient
    {
        private readonly IRemoteServiceClientFactory _remote;
        private readonly IReplayApp _replay;
        private readonly IReplayAppConfigManager _cfgProvider;
        private readonly IRemoteClientConfigManager _clientCfgProvider;
        private readonly IIPAddressProvider _ipProvider;
        private readonly IAppReliabilityManager _reliability;
        private MethodBase _methodBase;

        public RemoteConnection Connection { get; private set; }

        /// <summary>
        /// Each read builds a new pipeline, so the replayed last status is shared only among
        /// subscribers of the same returned instance. A new subscriber gets the latest status,
        /// which starts at Discovery.
        /// </summary>
        public IObservable<RemoteConnectionStatus> Status => _status.DistinctUntilChanged().Replay(1).RefCount();

        private readonly List<IDisposable> _resources = new List<IDisposable>();
        private readonly BehaviorSubject<RemoteConnectionStatus> _status = new BehaviorSubject<RemoteConnectionStatus>(RemoteConnectionStatus.Discovery);
        /// <summary>
        /// Tail of the status push chain. NextStatus appends to it while holding the lock on
        /// _status.
        /// </summary>
        private Task _statusPushed = Task.CompletedTask;

        public RemoteClient(IRemoteServiceClientFactory remote, IRemoteClientConfigManager clientCfgProvider, IReplayApp replay, IReplayAppConfigManager cfgProvider, IIPAddressProvider ipProvider, IAppReliabilityManager reliability)
        {
            _remote = remote;
            _replay = replay;
            _cfgProvider = cfgProvider;
            _clientCfgProvider = clientCfgProvider;
            _ipProvider = ipProvider;
            _reliability = reliability;
        }

        public void NextStatus(RemoteConnectionStatus status)
        {
            // Status is pushed on the task pool, not on the caller's thread, one at a time and in
            // the order reported.
            lock (_status)
                _statusPushed = _statusPushed.ContinueWith(_ => SelmeNex.App.Errors.CatchAndLog(() =>
                {
                    _status.OnNext(status);
                }), TaskScheduler.Default);
        }

        public void Connect()
        {
            // A non-empty _resources means Connect already ran. Dispose clears it so Connect can
            // run again.
            if (_resources.Count > 0)
            {
                return;
            }

            var connectionManager = new RemoteConnectionManager(_remote, _replay, _clientCfgProvider.Get(), _reliability, _clientCfgProvider, _cfgProvider)
                .DisposedBy(_resources);

            var statusSub = Disposable.Empty;
            // Switches the status source back to the manager and passes on only statuses below
            // Internet. It reassigns the captured local statusSub, so the connection handler and
            // the disposer below always see the current subscription.
            Action useConnectionManagerStatus = () =>
            {
                statusSub.Dispose();
                statusSub = Logger.CatchAndLogErrors(
                                    connectionManager.Status
                                        .Where(s => s < RemoteConnectionStatus.Internet)
                                        .Do(NextStatus)
                                   );
            };
            // Subscribed before the search starts, so statuses during discovery are reported.
            useConnectionManagerStatus();

            ReplayToRemoteWorkflow.SearchAndConnect(connectionManager, _remote, _clientCfgProvider, _replay)
                .Do(c =>
                {
                    // get new connection
                    Connection = c;
                    // A connection below Internet is still stored in Connection but gets no remote
                    // channel, and reporting falls back to the manager.
                    if (Connection.Status.Value() < RemoteConnectionStatus.Internet)
                    {
                        useConnectionManagerStatus();
                        return;
                    }
                    Logger.LogInfo($"Status of new connection: {Connection.Status.Value()}", c.Host);

                    _replay.SetupRemoteChannel(c.Api?.Messages);

                    // From here the connection's own statuses are reported with no filter,
                    // including values at or above Internet.
                    statusSub.Dispose();
                    // ..and fetch its status
                    statusSub = Logger.CatchAndLogErrors(
                                        c.Status.Do(NextStatus));
                }).CatchAndLogErrors()
                .DisposedBy(_resources);

            // statusSub is reassigned over time and is never added to _resources itself. This
            // disposer reads the variable at dispose time and ends whichever subscription is
            // current.
            Disposable.Create(() =>
            {
                statusSub.Dispose();
            }).DisposedBy(_resources);

			var cfg = _clientCfgProvider.Get();
			if (!cfg.SecondaryRemoteUrl.IsNullOrWhiteSpace())
			{
				_replay.AddSecondaryRemoteInfo(cfg.SecondaryRemoteUrl);
                _methodBase = new StackFrame().GetMethod();
                Logger.LogDebug(_methodBase.Name ?? "" , "Function Name");
                Logger.LogDebug("\"" + cfg.SecondaryRemoteUrl + "\"", "Secondary Remote Url");
			}

		}

		/// <summary>
		/// Resolves the code to addresses and pushes each one onto the workflow's subject as a
		/// RemoteDeviceInfo. It does not call Connect, and an empty result pushes nothing.
		/// </summary>
		public void Connect(string remoteCode)
        {
            foreach (var address in ReplayToRemoteWorkflow.AddressFromRemoteCode(remoteCode, _ipProvider))
            {
                ReplayToRemoteWorkflow.UserSpecifiedAddresses.OnNext(new RemoteDeviceInfo { Address = address });
            }
        }

        public void Dispose()
        {
            _resources.ToDisposable().Dispose();
            _resources.Clear();
        }

    }
}
