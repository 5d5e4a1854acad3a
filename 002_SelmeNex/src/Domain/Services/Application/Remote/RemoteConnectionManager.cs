/*
 * Pairs the app with one remote host out of several candidates, keeping one ConnectionAttempt per
 * host in _pairAttempts. Each attempt is a switchable connection driven by a bool subject: true
 * starts the connection workflow and false cancels it. When one host reaches a status above
 * Connected, every other attempt is put to sleep and a lost-connection watcher is armed. On
 * disconnect or rejection, all attempts are woken again. The _pairAttempts lock guards the paired
 * host, the failure counter and the shutdown flag.
 */
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using Rxns;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class RemoteConnectionManager : IDisposeOnCloseBrowser
    {
        /// <summary>
        /// Host of the current pairing, or null while searching. It is only changed under the
        /// _pairAttempts lock.
        /// </summary>
        private string _pairedWithHost;

        static readonly Action<RemoteConnection> _defaultOnPaired = (c) => Logger.LogInfo("Successfully paired with", c.Host);

        private Action<RemoteConnection> _onPaired = _defaultOnPaired;

        private readonly IRemoteServiceClientFactory _remote;
        private readonly IReplayApp _replay;
        private readonly IRemoteConfig _cfg;
        private readonly IAppReliabilityManager _reliability;
        private readonly IAppUrlHandler _remoteUrlHandler;
        /// <summary>
        /// Counts retries seen while at most one attempt is active. Once it exceeds
        /// AttemptsBeforeTryAll, every such retry wakes all attempts again. A pairing resets it to
        /// zero, as does a retry seen with two or more active attempts.
        /// </summary>
        private int CurrentFailedAttemptCount = 0;
        private readonly int AttemptsBeforeTryAll = 4;
        /// <summary>
        /// A ReplaySubject of size one, so a late subscriber to Status gets the latest status at
        /// once.
        /// </summary>
        private readonly ISubject<RemoteConnectionStatus> _status = new ReplaySubject<RemoteConnectionStatus>(1);
        private IDisposable _connectionLostWatcher = Disposable.Empty;
        private bool _shutDown;

        public ReplayComponentType ShutdownSequence => ReplayComponentType.UsesBrowser;

        public IObservable<RemoteConnectionStatus> Status => _status;
        public readonly ISubject<RemoteConnection> PairedHost = new ReplaySubject<RemoteConnection>(1);

        public class ConnectionAttempt
        {
            public ISubject<bool> TryConnection { get; set; }
            public IDisposable Connection { get; set; }
            public IObservable<RemoteConnectionStatus> Status { get; set; }
        }

        readonly ConcurrentDictionary<string, ConnectionAttempt> _pairAttempts = new ConcurrentDictionary<string, ConnectionAttempt>();

        public RemoteConnectionManager(
            IRemoteServiceClientFactory remote,
            IReplayApp replay,
            IRemoteConfig cfg,
            IAppReliabilityManager reliability,
            IRemoteClientConfigManager remoteCfgMngr,
            IReplayAppConfigManager replayCfgMngr)
        {
            _remote = remote;
            _replay = replay;
            _cfg = cfg;
            _reliability = reliability;
            _remoteUrlHandler = new RemoteUrlHandler(remoteCfgMngr, replayCfgMngr);
        }

        

        /// <summary>
        /// Returns the attempt for host, creating it on the first call. For a known host, it only
        /// logs if some host is already paired; otherwise it pushes true to restart that attempt. A
        /// new attempt starts awake only if nothing is paired yet, and its subscription begins
        /// immediately.
        /// </summary>
        public ConnectionAttempt TryPairWith(string host)
		{
            lock (_pairAttempts)
            {
                if (_pairAttempts.ContainsKey(host))
                {
                
                    if (_pairedWithHost != null)
                    {
                        Logger.LogInfo($"Already connected to host " + host);
                    } else {
                        _pairAttempts[host].TryConnection.OnNext(true);
                    }

                    return _pairAttempts[host];
                }

                var tryConnection = new BehaviorSubject<bool>(_pairedWithHost == null);

                var newConnection = ConnectWhen(host, tryConnection);

                // The Connection pipeline copies every emitted status into Status. Only statuses
                // ranked above Connected pass on, and those pause all other hosts.
                var result = new ConnectionAttempt
                {
                    TryConnection = tryConnection,
                    Connection = newConnection
                                    .Do(c => _status.OnNext(c.Status.Value()))
                                    .Where(c => c.Status.Value() > RemoteConnectionStatus.Connected)
                                    .Do(StopOtherAttemptsUntilConnectionLostTo)
                                    .CatchAndLogErrors()
                };

                _pairAttempts.AddOrUpdate(host, result, (key, existing) => existing);

                return result;
            }
        }

        /// <summary>
        /// Maps each distinct value of connectOrSleep to a connection: true runs the remote
        /// workflow and false gives an empty sequence. Switch disposes the previous inner sequence,
        /// so a false cancels a connection in progress. When the result ends or is disposed, the
        /// pending retry timer is disposed and the subject is completed.
        /// </summary>
        public IObservable<RemoteConnection> ConnectWhen(string host, ISubject<bool> connectOrSleep)
        {
            var resource = Disposable.Empty;

            // Called by the workflow when the connection fails. It frees this host's pairing,
            // updates the failure counter and schedules one reconnection after ReconnectionDelay.
            Action retry = () =>
            {
                lock (_pairAttempts)
                {
                    if (_shutDown)
                        return;

                    Logger.LogDebug("Queueing connection retry", host);

                    if(_pairedWithHost == host)
                    {
                        _pairedWithHost = null;
                    }

                    // With fewer than two known hosts, losing this one means searching again, so
                    // Discovery is reported.
                    if (_pairAttempts.Count() < 2)
                    {
                        _status.OnNext(RemoteConnectionStatus.Discovery);
                    }

                    //ok if theres no current connecton attempts
                    // after x attempts, reactivate all to try and reconnect
                    if (_pairAttempts.Count(attempt => attempt.Value.TryConnection.Value()) <= 1)
                    {
                        // Example with the limit of 4, while at most one attempt is active:
                        // retries one to five raise the counter from 0 to 5. The sixth retry finds
                        // 5 > 4 and wakes every attempt. The counter stays at 5, so later lone
                        // retries keep waking all attempts until something resets it.
                        if(CurrentFailedAttemptCount > AttemptsBeforeTryAll)
                        {
                            ReActivateAllAttemptsToSearch();
                        } else {
                            CurrentFailedAttemptCount++;    
                        }
                        
                    } else {
                        CurrentFailedAttemptCount = 0;
                    }

                    var retryDelay = Observable
                                        .Timer(_reliability.ReconnectionDelay, ReplayToRemoteWorkflow.Scheduler)
                                        .Select(_ => _pairedWithHost != null);


                    retryDelay
                        .If(
                            isPaired => !isPaired,
                            _ => Errors.CatchAndLog(() =>
                            {
                                lock (_pairAttempts)
                                {
                                    if (_shutDown)
                                        return;

                                    // Sending false and then true is needed because
                                    // DistinctUntilChanged would drop a repeated true. The false
                                    // makes Switch drop the failed connection, and the true starts
                                    // a fresh one. This only happens if no host got paired during
                                    // the delay.
                                    connectOrSleep.OnNext(false);
                                    connectOrSleep.OnNext(true);
                                }
                            })
                        )
                        .CatchAndLogErrors()
                        .DisposedBy1(ref resource);
                }
            };


            return connectOrSleep
                    .DistinctUntilChanged()
                    .Select(
                        shouldConnect =>
                        {
                            if (!shouldConnect)
                            {
                                return Observable.Empty<RemoteConnection>();
                            }

                            // _onPaired is read each time a connection starts, so a handler set
                            // through OnPaired applies only to connections started after it was
                            // set.
                            return ReplayToRemoteWorkflow.ConnectOrSignal(
                                _remote,
                                _replay,
                                _cfg,
                                host,
                                _onPaired,
                                () => Errors.CatchAndLog("Retry", () => retry()),
                                _remoteUrlHandler
                            );
                        }
                    )
                    .Switch()
                    .Finally(() =>
                    {
                        Logger.LogInfo($"Cancelling connection to {host}");
                        resource.Dispose();
                        connectOrSleep.OnCompleted();
                    })
                    ;


        }

        /// <summary>
        /// Replaces the paired callback. Disposing the result restores the default logging
        /// callback, even if another handler was set in between.
        /// </summary>
        public IDisposable OnPaired(Action<RemoteConnection> onPaired)
        {
            _onPaired = onPaired;
            return Disposable.Create(() => _onPaired = _defaultOnPaired);
        }

        /// <summary>
        /// Runs when an attempt reports a paired status. It resets the failure counter, sends false
        /// to every other host and records the paired host. It then watches for loss of that
        /// connection and publishes it on PairedHost.
        /// </summary>
        void StopOtherAttemptsUntilConnectionLostTo(RemoteConnection remote)
        {
            Logger.LogDebug("Stopping other attempts");

            lock (_pairAttempts)
            {
                CurrentFailedAttemptCount = 0;

                var otherAttempts
                    = _pairAttempts
                        .Where(h => h.Key != remote.Host)
                        .ToArray();
                Logger.LogInfo($"Successfully paired, cancelling {otherAttempts.Length} other connections", remote.Host);

                foreach (var attempt in otherAttempts)
                {
                    attempt.Value.TryConnection.OnNext(false);     
                }

                _pairedWithHost = remote.Host;

                // On the first disconnect or rejection, all attempts are woken again. The watcher
                // is kept in _connectionLostWatcher so that Dispose can stop it.
                WhenConnectionLostTo(remote)
                    .Do(_ =>
                    {
                        ReActivateAllAttemptsToSearch();
                    })
                    .CatchAndLogErrors()
                    .DisposedBy1(ref _connectionLostWatcher);


                ReplayToRemoteWorkflow.CurrentThreadScheduler.Run(() => PairedHost.OnNext(remote));
            }
        }

        /// <summary>
        /// PairedHost first receives a placeholder connection in Discovery status, so subscribers
        /// see the unpaired state. Then every attempt gets true; a host whose last value was
        /// already true ignores it through DistinctUntilChanged.
        /// </summary>
        public void ReActivateAllAttemptsToSearch()
        {
            lock (_pairAttempts)
            {
                if (_shutDown)
                    return;

                ReplayToRemoteWorkflow.CurrentThreadScheduler.Run(() => PairedHost.OnNext(new RemoteConnection().UpdateStatus(RemoteConnectionStatus.Discovery)));

                foreach (var kv in _pairAttempts)
                {
                    kv.Value.TryConnection.OnNext(true);
                }
            }
        }

        /// <summary>
        /// Waits for the first of two events. One is the API reporting not connected, which sets
        /// Status to UnPaired. The other is a pairing rejection, which clears the paired host and
        /// sends false to that host's attempt. FirstOrDefaultAsync ends the watch after either one.
        /// </summary>
        private IObservable<Unit> WhenConnectionLostTo(RemoteConnection remote)
        {
            var disconnected =
                remote.Api.IsConnected
                    .Where(isconnected => !isconnected)
                    .Select(_ =>
                    {
                        Logger.LogDebug("Disconnected", remote.Host);
                        _status.OnNext(RemoteConnectionStatus.UnPaired);
                        return new Unit();
                    });

            var rejected =
                remote.Api
                    .PairingRejected()
                    .Do(_ =>
                    {
                        Logger.LogInfo("Forgetting about host. Pairing has been rejected.", remote.Host);

                        lock (_pairAttempts)
                        {
                            _pairedWithHost = null;
                            if (_pairAttempts.ContainsKey(remote.Host))
                            {
                                _pairAttempts[remote.Host].TryConnection.OnNext(false); //stop and then search again
                            }
                        }
                    });

            return disconnected
                    .Merge(rejected)
                    .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Sets _shutDown under the lock so queued retries and reactivations return early. It then
        /// completes each trigger subject, disposes each connection subscription, clears the map
        /// and completes Status.
        /// </summary>
        public void Dispose()
        {
            lock (_pairAttempts)
            {
                _connectionLostWatcher.Dispose();
                _shutDown = true;

                Logger.LogDebug($"Cancelling {_pairAttempts.Count} reconnection attempts");

                foreach (var attempt in _pairAttempts.Values.ToArray())
                {
                    attempt.TryConnection.OnCompleted();
                    attempt.Connection.Dispose();
                }

                _pairAttempts.Clear();
                _status.OnCompleted();
            }
        }
    }
}
