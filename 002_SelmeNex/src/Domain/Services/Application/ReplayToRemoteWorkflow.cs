/*
 * Finds remote servers, pairs with them and keeps each paired connection's status in step with
 * commands from the server. SearchAndConnect merges the saved address, discovered instances and
 * user-specified addresses, normalises them and hands each to the connection manager to try
 * pairing. Each paired host it emits gets a fresh command listener that replaces the previous one.
 * ConnectOrSignal connects to one host, waits two seconds, then runs a handshake that races the
 * pairing workflow against the server's accept and reject notifications. AddressFromRemoteCode
 * turns a short hex code into candidate https URLs.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Threading;

namespace SelmeNex.Domain.Services.Application
{
    public class ReplayToRemoteWorkflow
    {
        /// <summary>
        /// Drives the two-second delay in ConnectOrSignal. Because it is a mutable static,
        /// replacing it changes the timing for every later call.
        /// </summary>
        public static IScheduler Scheduler = System.Reactive.Concurrency.Scheduler.Default;

        /// <summary>
        /// Runs status resets and pairing acknowledgements on the calling thread instead of on the
        /// Rx pipeline.
        /// </summary>
        public static IScheduler CurrentThreadScheduler = System.Reactive.Concurrency.Scheduler.CurrentThread;

        /// <summary>
        /// User defined server addresses that are fed into the search for remotes
        /// </summary>
        public static readonly Subject<RemoteDeviceInfo> UserSpecifiedAddresses = new Subject<RemoteDeviceInfo>();

        /// <summary>
        /// Searches for remotes that are available for pairing and emits each paired connection.
        /// The search stops when the returned sequence terminates or is disposed.
        /// </summary>
        public static IObservable<RemoteConnection> SearchAndConnect(
           RemoteConnectionManager mgr,
           IRemoteServiceClientFactory remote, 
           IRemoteClientConfigManager remoteCfgManager,
           IReplayApp replay)
        {
            // Read once. Its RemoteUrl seeds discovery, and it is applied to every emitted
            // connection through UpdateCfg.
            var savedCfg = remoteCfgManager.Get();

            mgr.OnPaired(c =>
            {
                Logger.LogInfo("Newly paired, updating configuration", c.Host);

                replay.Pair(c.Host);
            });

            // Subscribes right away, so discovery runs before the caller subscribes to the result.
            // The saved URL is tried first, and blank addresses are dropped before normalising.
            var discoveryDisposable = remote.SearchForInstances()
                .StartWith(new RemoteDeviceInfo() { Address = savedCfg.RemoteUrl })
                .Merge(UserSpecifiedAddresses)
                .Where(host => !host.Address.IsNullOrWhiteSpace())
                .Do(device=> Logger.LogInfo("Discovered: "+device.Address))
                .Select(host => { var newHost = NormaliseHostAddress(host.Address); Logger.LogInfo("Possibly found remote @ " + newHost); return newHost; })
                .Do(host =>
                {
                    // Addresses are not de-duplicated here, so a host seen several times is
                    // offered to the manager each time.
                    mgr.TryPairWith(host);
                })
                .Subscribe(_ => { }, error =>
                {
                    // An error ends this subscription for good, and discovery does not restart by
                    // itself.
                    Logger.LogError("Searching for new remotes has crashed, restart app", error);
                });

            // Captured by the lambdas below and shared across emissions. It holds the listener for
            // the most recent paired host.
            IDisposable cmdListener = Disposable.Empty;
            return mgr.PairedHost.Do(connection =>
            {
                // Stops the previous host's listener first, so commands are only handled for one
                // host at a time.
                cmdListener.Dispose();

                // A connection without an Api still pairs with the replay app but gets no command
                // listener.
                if (connection.Api != null)
                {
                    cmdListener = ListenForCommandsAndMaintainStatus(connection, replay);
                }

                replay.Pair(connection.Host);
            })
                .Select(connection => connection.UpdateCfg(savedCfg))
                .Finally(() =>
                {
                    // Discovery and the last command listener run only while the paired-host
                    // sequence is observed, and end when the caller disposes it or it terminates.
                    discoveryDisposable.Dispose();
                    cmdListener.Dispose();
                });
        }

        public static string NormaliseHostAddress(string hostAddress)
        {
            try
            {
                var uri = new Uri(hostAddress.ToLower().Replace("http://", "https://"));
                return $"https://{uri.Host}:{uri.Port}/";
            }
            catch(Exception)
            {
                return hostAddress;
            }
        }

        /// <summary>
        /// On success the client is wrapped in a Handshaking connection with cfg applied. After the
        /// delay, one connection is emitted per handshake status, with that status applied. Connect
        /// and handshake failures go to CatchAndSignal with onError and a logging action. A failed
        /// handshake also resets the status to Discovery.
        /// </summary>
        public static IObservable<RemoteConnection> ConnectOrSignal(IRemoteServiceClientFactory remote, IReplayApp replay,IRemoteConfig cfg, string host, Action<RemoteConnection> onPair, Action onError, IAppUrlHandler remoteUrlHandler)
        {
            return remote.Connect(host)
                .CatchAndSignal(onError, e => Logger.LogError("ConnectOrSignal: A connection to this remote failed",host,e))
                .Select(client =>
                {
                    return
                        new RemoteConnection() { Host = host, Api = client }.UpdateStatus(RemoteConnectionStatus.Handshaking).UpdateCfg(cfg);
                })
                .Delay(TimeSpan.FromSeconds(2), Scheduler)
                .SelectMany(connection => Handshake(connection,replay, onPair, remoteUrlHandler)
                .CatchAndSignal(onError, e =>
                {
                    Logger.LogError("Handshake failed with this to this remote failed", host, e);
                    CurrentThreadScheduler.Run(() => connection.UpdateStatus(RemoteConnectionStatus.Discovery));
                })
                .Do(status => connection.UpdateStatus(status))
                .Select(_ => connection));
        }
        /// <summary>
        /// Without an Api, the handshake emits just the current status. Otherwise the pairing
        /// workflow is merged with a stream that errors as soon as the status turns to Discovery.
        /// </summary>
        public static IObservable<RemoteConnectionStatus> Handshake(RemoteConnection remote,IReplayApp replay, Action<RemoteConnection> onPair, IAppUrlHandler remoteUrlHandler)
        {
            if (remote.Api == null)
            {
                return Observable.Return(remote.Status.Value());
            }

            //When the server has gone away we need to cancel the pairing workflow
            var cancelHandshakeOnUnpair = remote.Status.Where(w => w == RemoteConnectionStatus.Discovery).SelectMany(_ => Observable.Throw<RemoteConnectionStatus>(new Exception("Pairing was rejected before handshake complete")));

            // Passed as a factory, so the pairing workflow only starts when HandshakeWith invokes
            // it.
            return HandshakeWith(() => StartPairingWorkflow(remote, replay,remoteUrlHandler).Merge(cancelHandshakeOnUnpair), remote, replay, onPair);
        }
        /// <summary>
        /// Emits Handshaking first, then merges the pairing workflow with the first PairingAccepted
        /// and the first PairingRejected notification.
        /// </summary>
        public static IObservable<RemoteConnectionStatus> HandshakeWith(Func<IObservable<RemoteConnectionStatus>> pairingWorkflow, RemoteConnection remote, IReplayApp replay, Action<RemoteConnection> onPair)
        {
            // On acceptance this calls onPair, schedules an acknowledgement on the current thread
            // and emits Paired. If the accepted stream completes empty, FirstOrDefaultAsync emits
            // default(RemoteConnectionStatus) instead.
            var pairedWorkflow = new Func<IObservable<RemoteConnectionStatus>>(()=>
                pairingWorkflow()
                    .Merge(remote.Api.PairingAccepted()
                        .Do(p => onPair(remote)).Do(p => CurrentThreadScheduler.Schedule(() => p.Ack("Paired. Ready for Provisioning")))
                        .Select(p => RemoteConnectionStatus.Paired)
                        .FirstOrDefaultAsync()
                    )
            );

            // Discovery is emitted only after replay.UnPair yields, so the local unpair happens
            // before the status changes.
            var unpairedWorkflow = new Func<IObservable<RemoteConnectionStatus>>(() => remote.Api.PairingRejected()
                .SelectMany(_ => replay.UnPair())
                .Do(_=> Logger.LogInfo("Pairing was rejected", remote.Host))
                .Select(_ => RemoteConnectionStatus.Discovery)
                .FirstOrDefaultAsync()
            );

            return pairedWorkflow().Merge(unpairedWorkflow()).StartWith(RemoteConnectionStatus.Handshaking);
        }

        /// <summary>
        /// Awaiting an observable takes its last value. An UnPaired reply ends the workflow.
        /// Otherwise the server is asked whether preparation with PreparedWith is complete: true
        /// gives Prepared and false gives Paired.
        /// </summary>
        public static IObservable<RemoteConnectionStatus> StartPairingWorkflow(RemoteConnection remote,IReplayApp replay,IAppUrlHandler remoteUrlHandler)
        {
            return Rxnx.Create<RemoteConnectionStatus>(async () =>
            {
                Logger.LogInfo("Attempting to pair", remote.Host);

                if (await TryToPair(remote) == RemoteConnectionStatus.UnPaired)
                {
                    return RemoteConnectionStatus.UnPaired;
                }

                Logger.LogInfo("Checking if we are prepared using " + remote.Configuration.PreparedWith, remote.Host);

                return await remote.Api.CompletePreparation(remote.Configuration.PreparedWith) 
                    ? 
                    RemoteConnectionStatus.Prepared 
                    : 
                    RemoteConnectionStatus.Paired;
            });
        }

        /// <summary>
        /// Subscribes to the server's command streams and collects each subscription in one list.
        /// The returned disposable ends them all together.
        /// </summary>
        public static IDisposable ListenForCommandsAndMaintainStatus(RemoteConnection remote, IReplayApp replay)
        {
            Logger.LogInfo("Listening for commands", remote.Host);

            var server = remote.Api;

            var disposables = new List<IDisposable>();
            // Shared by the prepare and rejection handlers. It is nulled once a preparation
            // yields, which is why every use goes through ?.
            var cancelPrepare = new CancellationTokenSource();

            remote.UpdateStatus(remote.Status.Value());

            // A lost connection moves the status back to Discovery.
            server.IsConnected.Where(c=> !c).Do(_=> remote.UpdateStatus(RemoteConnectionStatus.Discovery)).Do(_=> Logger.LogInfo("Remote disconnected us for some reason",remote.Host))
                 .CatchAndLogErrors().DisposedBy(disposables);

            // Each package sets Preparing. Switch keeps only the newest preparation's result. The
            // Do below sets Prepared for any result, then the If step resets a false result to
            // Paired.
            server.PrepareForTestRequested()
                .Do(testPkg=>Logger.LogInfo("Test package recevied", remote.Host))
                .Do(_ => remote.UpdateStatus(RemoteConnectionStatus.Preparing))
                .Select(pkg =>
                {
                    if (pkg == null)
                    {
                        Logger.LogDebug("Prepartion cancelled!");
                        // A null package means cancellation. The running preparation is cancelled
                        // and the result is false, so the status goes back to Paired.
                        cancelPrepare?.Cancel();
                        return false.ToObservable();
                    }

                    // Cancels any preparation still running before its token is replaced.
                    cancelPrepare?.Cancel();

                    cancelPrepare = new CancellationTokenSource();

                    return replay.PrepareWith(pkg, cancelPrepare.Token, false).Do( prepared =>
                    {
                        // Clears the token so a later cancel cannot hit a finished preparation.
                        cancelPrepare = null;

                        remote.UpdateStatus(RemoteConnectionStatus.Prepared);
                    });
                }).Switch()
                .If(didPrepare=> !didPrepare, _=> remote.UpdateStatus(RemoteConnectionStatus.Paired))
            .CatchAndLogErrors().DisposedBy(disposables);

            // On rejection, any preparation is cancelled, the status returns to Discovery, the
            // name is cleared, and the replay app is unpaired.
            server.PairingRejected()
                .SelectMany( _=>
                {
                    cancelPrepare?.Cancel();

                    remote.UpdateStatus(RemoteConnectionStatus.Discovery);
                    remote.UpdateName(null);

                    return  replay.UnPair();
                })
                .Do(_ => Logger.LogInfo("Pairing has been terminated",remote.Host)).CatchAndLogErrors().DisposedBy(disposables);

            server.LockDownBrowser()
                .Do(msg => replay.LockDownBrowser(msg))
                .CatchAndLogErrors().DisposedBy(disposables);

            server.BackupDeviceReady()
                .Do(msg => replay.SetupAsBackupRemote(msg,remote.Host))
                .CatchAndLogErrors().DisposedBy(disposables);

            // Added last, so disposing the result logs that listening has ended.
            Disposable.Create(() => Logger.LogInfo("Disconnected listening for commands", remote.Host)).DisposedBy(disposables);

            return disposables.ToDisposable();
        }

        /// <summary>
        /// Maps the pairing reply to Paired or UnPaired and records the server's name as a side
        /// effect.
        /// </summary>
        private static IObservable<RemoteConnectionStatus> TryToPair(RemoteConnection remote)
        {
            return remote.Api.TryToPair().Select(resp => 
            {
                var pairResult = resp.IsPaired ? RemoteConnectionStatus.Paired : RemoteConnectionStatus.UnPaired;
                remote.UpdateName(resp.Name);
                return pairResult;
            });
        }

        public static IEnumerable<string> AddressFromRemoteCode(string remoteCode,IIPAddressProvider localIps)
        {
            var current = localIps.CurrentIpV4;

            var codeSegments = new List<string>();
            foreach (Match match in Regex.Matches(remoteCode, @".{1,2}"))
            {
                codeSegments.Add(Convert.ToInt32(match?.Value,16).ToString());
            }

            var matchingAddressesBasedOnSubnet = current
                .Where(a =>
                {
                    // Counts the 255 octets of the subnet mask. The mask must fix exactly the
                    // octets the code leaves out.
                    var matchedSubnets = a.Subnet.Split('.').Where(octet => octet == "255").ToArray().Length;
                    return codeSegments.Count == 4 || matchedSubnets == 4 - codeSegments.Count;
                });

            if (codeSegments.Count == 4)
            {
                return FormatRawIpAddress(string.Join(".", codeSegments));
            }


            var addressFromCode = string.Join(".", codeSegments);
            // Take keeps the local network prefix, and the code's octets fill the rest.
            return matchingAddressesBasedOnSubnet.SelectMany(a=> FormatRawIpAddress(string.Join(".",a.IPAddress.Split('.').Take(4 - codeSegments.Count)).Trim('.')+"."+addressFromCode));
        }

        /// <summary>
        /// Yields https URLs in a fixed port order: 443, 4433, 8443, 80, 8080, 8008.
        /// </summary>
        public static IEnumerable<string> FormatRawIpAddress(string ipAddress)
        {
            return new[] { "443", "4433", "8443", "80", "8080","8008" }.Select(p=> "https://" + ipAddress + ":" + p + "/");
        }
    }
}
