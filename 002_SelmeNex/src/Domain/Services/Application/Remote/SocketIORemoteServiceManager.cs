/*
 * Opens a Socket.IO connection to a host, keeps it alive, and emits a fresh remote client each
 * time the socket connects. Each subscription builds its own socket with the library's
 * reconnection turned off and drives reconnection itself. Disconnect and error events call back
 * into connection attempts that run on a new thread, while a watchdog timer fails the stream if a
 * reconnect does not succeed in time. Those handlers share the local flags isReconnecting and
 * cancelReconnect and the isConnected subject. Disposing the subscription stops further attempts,
 * disconnects the socket and releases the event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using Rxns;
using Rxns.Playback;
using SocketIOClient;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class SocketIORemoteServiceManager : IRemoteServiceManager
    {
        private readonly IReplayAppConfigManager _cfg;
        private readonly ISocketIOClientFactory _socketClient;
        private readonly IAppReliabilityManager _reliabilityManager;
        private readonly IHttpClientWithProxyFactory _httpClientFactory;
        private readonly ITapeRepository _tapeRepo;
        private readonly IReplayAppConsts _consts;
        /// <summary>
        /// Sent as the connection query. It holds deviceId, or "no id" when the config or its
        /// DeviceId is null.
        /// </summary>
        private Dictionary<string, string> _deviceInfo;

        public SocketIORemoteServiceManager(
            IReplayAppConfigManager cfg,
            ISocketIOClientFactory socketClient,
            IAppReliabilityManager reliabilityManager,
            IHttpClientWithProxyFactory httpClientFactory,                    
            ITapeRepository tapeRepo,                    
            IReplayAppConsts consts
        )
        {
            _cfg = cfg;
            _socketClient = socketClient;
            _reliabilityManager = reliabilityManager;
            _httpClientFactory = httpClientFactory;
            _tapeRepo = tapeRepo;
            _consts = consts;
            _deviceInfo = new Dictionary<string, string> {{"deviceId", _cfg.Get()?.DeviceId ?? "no id"}};
        }

        public IObservable<IRemoteServiceClient> Connect(string host) => ConnectToRemoteAt(host);

        private IObservable<IRemoteServiceClient> ConnectToRemoteAt(string url) =>
            Rxn.DfrCreate<IRemoteServiceClient>(
                () => Rxn.Create<IRemoteServiceClient>(o =>
                {
                    var isReconnecting = false;
                    var reconnectWatcher = Disposable.Empty;
                    
                    // Fixed base for the watchdog timer, separate from the reliability manager's
                    // ReconnectionDelay that is passed to the socket options.
                    var reconnectionDelayMax = TimeSpan.FromSeconds(5);
                    var isConnected = new BehaviorSubject<bool>(false);
                    var resources = new List<IDisposable>();
                    var cancelReconnect = false;
                    // Reconnection is false, so the library never retries on its own and every
                    // retry goes through startConnecting.
                    var socket = _socketClient.Create(url, new SocketIOOptions
                    {
                        ConnectionTimeout = _reliabilityManager.ConnectionTimeout,
                        Query = _deviceInfo,
                        Reconnection = false,
                        ReconnectionDelayMax = (int) _reliabilityManager.ReconnectionDelay.TotalMilliseconds
                    });
                    
                    IDisposable stopConnecting = Disposable.Empty;
                    // Placeholder so onError can refer to it; it is replaced below before any
                    // connection starts.
                    Func<IDisposable> startConnecting = () => Disposable.Empty;
                    // Returns the disposable of any new connection attempt it starts, so the
                    // caller can stop that attempt.
                    Func<string, IDisposable> onError = e =>
                    {
                        try
                        {
                            Logger.LogError("During socketIO session", url, new Exception(e.ToString()));

                            // While a reconnect is already under way, further errors are only
                            // logged, so one outage starts one chain of attempts.
                            if (isReconnecting) return Disposable.Empty;

                            // Blocks on the reliability manager's decision. A false answer ends
                            // the stream with the error instead of retrying.
                            if (_reliabilityManager.ShouldRetryWebSocket(e.ToString()).Result == false)
                            {
                                o.OnError(new Exception(e.ToString()));
                                return Disposable.Empty;
                            }

                            // Set by disposal, so errors that arrive after the subscription is
                            // disposed do not reopen the socket.
                            if (!cancelReconnect)
                            {
                                return startConnecting();
                            }

                        }
                        catch(Exception ex)
                        {
                            o.OnError(ex);
                        }
                        
                        return Disposable.Empty;
                    };

                    // An open failure, whether thrown or reported, is routed to onError. The
                    // attempt still completes normally with a single Unit, so the retry decision
                    // stays in onError rather than failing the stream.
                    IObservable<Unit> connectionAttempter = Rxn.DfrCreate(
                        () => Rxn.Create<Unit>(attemptObserver =>
                        {
                            try
                            {
                                Logger.LogInfo("Connecting", url);

                                return socket
                                        .Open()
                                        .Catch<Unit, Exception>(
                                            e =>
                                            {
                                                onError(e.Message);
                                                return Unit.Default.ToObservable();
                                            })
                                        .Subscribe(attemptObserver);
                            }
                            catch(Exception e)
                            {
                                stopConnecting = onError(e.Message);
                                return Unit.Default.ToObservable().Subscribe(attemptObserver);
                            }
                        }));

                    // Each attempt runs on its own new thread, named WSConnct.
                    startConnecting = () => Logger.CatchAndLogErrors(Rxn.On(NewThreadScheduler.Default, () =>
                    {
                        Thread.CurrentThread.Name = "WSConnct";
                        return Logger.CatchAndLogErrors(connectionAttempter);
                    }));

                    resources.Add(socket.OnReconnecting.Do(
                        e =>
                        {
                            // A library reconnect event disarms the watchdog.
                            reconnectWatcher.Dispose();
                            Logger.LogDebug($"Reconnecting socketIO session: Attempt #{e.EventArgs}", url);
                        }).CatchAndLogErrors());
                    
                    Action<string> doReconnect = error => Errors.CatchAndLog(() =>
                    {
                        isConnected.OnNext(false);

                        // The disconnect reason decides the outcome. A server-initiated disconnect
                        // ends the stream with an error, a client-initiated one completes it, and
                        // any other reason triggers a reconnect.
                        if(error.Contains("io server disconnect"))
                        {
                            o.OnError(new Exception(
                                "Disconnected because the server forcefully terminated the connection, probably due to an error in a the server's message handler"));
                        }
                        else if(error.Contains("io client disconnect"))
                        {
                            Logger.LogInfo("Disconnecting", url);
                            o.OnCompleted();
                        }
                        else
                        {
                            Logger.LogError("Disconnected, reconnecting", url, new Exception(error));
                            isReconnecting = true;
                            
                            // Watchdog: if no connect arrives within 5 + 1 = 6 seconds, the stream
                            // errors. OnConnected disposes the timer when a connection succeeds.
                            reconnectWatcher =
                                Observable.Timer(reconnectionDelayMax + TimeSpan.FromSeconds(1),
                                        ReplayToRemoteWorkflow.Scheduler)
                                    .Do(
                                        _ => o.OnError(new Exception(
                                                           "Automatic reconnection aborted due to error condition")))
                                    .CatchAndLogErrors();

                            // Disposes the previous attempt before starting the next, so only the
                            // latest attempt is tracked.
                            stopConnecting?.Dispose();
                            stopConnecting = startConnecting();
                        }
                    });

                    resources.Add(socket.OnConnected.Do(it => Errors.CatchAndLog(() =>
                           {
                               isReconnecting = false;
                               reconnectWatcher.Dispose();

                               // The library can raise connect more than once, and only the first
                               // one while disconnected emits a client.
                               if(isConnected.Value())
                               {
                                   Logger.LogDebug("Detected a duplicate connect event. Discarding because already connected", "[WARN]");  
                                   return;
                               }

                               isConnected.OnNext(true);
                               Logger.LogInfo("Connected", url);

                               // Each successful connection, reconnects included, emits a new
                               // client that wraps the same socket and the shared isConnected
                               // subject, which goes false on the next disconnect.
                               o.OnNext(new RemoteEventServiceClient(
                                            new SocketIOEventClient(url, socket, _httpClientFactory, _cfg, _tapeRepo, _consts),
                                            _cfg, 
                                            isConnected));
                           })).CatchAndLogErrors());

                    resources.Add(socket.OnError.Do(async reason => onError(reason.EventArgs))
                                        .CatchAndLogErrors());

                    resources.Add(socket.OnDisconnected
                                        .Do(reason => doReconnect(reason.EventArgs))
                                        .CatchAndLogErrors());

                    // First attempt. The handlers above are wired before it, so no early event is
                    // missed.
                    stopConnecting?.Dispose();
                    stopConnecting = startConnecting();

                    // Teardown order: block reconnects first, then stop the pending attempt, the
                    // watchdog, the socket and finally the event subscriptions. Each step is
                    // guarded, so one failure does not skip the rest.
                    return Disposable.Create(() =>
                    {
                        Errors.CatchAndLog(() =>
                        {
                            cancelReconnect = true;
                            Logger.LogInfo("Disconnecting socket gracefully", url);
                            stopConnecting.Dispose();
                        }, "while disposing of socket");

                        Errors.CatchAndLog(() => reconnectWatcher?.Dispose());

                        Errors.CatchAndLog(() => socket.Disconnect().CatchAndLogErrors());

                        Errors.CatchAndLog(resources.DisposeAll);

                        Logger.LogDebug("Disposed socket manager");
                    });
                })
            );
    }
    
}
