/*
 * Bridges a Socket.IO connection to the app's event service. Incoming events become shared
 * observables, one per event name, and outgoing requests become observables that complete with the
 * server's acknowledgement. Where registers one socket handler per event name and caches a
 * published stream. Ask emits data with a SocketIOResponses object as the ack and waits on its
 * task, except for test-player prepare messages, which are sent as an HTTP POST instead. When the
 * debug flag is set, received events and asks are recorded to dated tape files, which Dispose
 * closes along with disconnecting the socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using Newtonsoft.Json;
using Rxns;
using Rxns.Playback;
using static System.Reactive.Disposables.Disposable;
using static System.Reactive.Linq.Observable;
using static System.Reactive.Unit;
using static System.String;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class SocketIOEventClient : IEventService
    {
        private readonly IReadOnlyAppConfig _config;
        private readonly ISocketIOEventServiceClient _socket;
        private readonly IHttpClientWithProxyFactory _httpClientFactory;
        private readonly string _url;
        private readonly IRecording _actionsRepo;
        /// <summary>
        /// Keyed by event name and guarded by locking on the dictionary itself in Where.
        /// </summary>
        private readonly Dictionary<string, IObservable<IEvent>> _whereCache = new Dictionary<string, IObservable<IEvent>>();
        private readonly IRecording _askRepo;

        public SocketIOEventClient(
            string url,
            ISocketIOEventServiceClient socket,
            IHttpClientWithProxyFactory httpClientFactory,
            IReplayAppConfigManager config,
            ITapeRepository tapeRepo,
            IReplayAppConsts consts
        )
        {
            _url = url;
            _socket = socket;
            _config = config.Get();
            _httpClientFactory = httpClientFactory;
            
            
            if (ReplayApp.DEBUG_EnableDEBUGMODE)
            {
                // Tape names use the current date, so runs on the same day share the -All and -Ask
                // tapes. The -All tape receives both received events and asks.
                _actionsRepo = tapeRepo.GetOrCreate(Path.Combine(consts.UserWorkingDirectory, (DateTime.Now.ToString("yyyy-dd-M") + "-All.tape").LogDebug("DEBUG TAPE CREATED")), null, true.ToObservable()).Source.StartRecording();
                _askRepo = tapeRepo.GetOrCreate(Path.Combine(consts.UserWorkingDirectory, DateTime.Now.ToString("yyyy-dd-M") + "-Ask.tape").LogDebug("DEBUG TAPE CREATED"), null, true.ToObservable()).Source.StartRecording();
            }

            // Hands this client and the tape repository to the playback automator.
            new ReplayTapePlayBackAutomator(this, tapeRepo);
        }

        public IObservable<IEvent> Where(string @event)
        {
            lock(_whereCache)
            {
                // Repeat calls for a name return the same stream, so the socket handler is
                // registered only once per event name.
                if(_whereCache.ContainsKey(@event)) return _whereCache[@event];

                // Publish makes a single hot stream. Connect, below, runs this subscribe body at
                // once, which is what registers the socket handler. Events therefore flow before
                // any consumer subscribes, and each event reaches only the subscribers present
                // when it arrives.
                var sharedEvents = Rxn.DfrCreate<IEvent>(o =>
                {
                    var delivered = Task.CompletedTask;
                    Errors.CatchAndLog($"While creating where subscriber for {@event} [{_whereCache.Count}]", () =>
                    {
                        // The handler hops to the task pool so subscriber work never runs on the
                        // socket's callback thread. Each event runs after the one before it, so
                        // subscribers get them one at a time and in the order they arrived.
                        _socket.On(@event, (IAck ack, object obj) => delivered = delivered.ContinueWith(_ =>
                        {
                            try
                            {
                                if(ReplayApp.DEBUG_EnableDEBUGMODE)
                                {
                                    _actionsRepo.Record(new ReplayAsk {e = @event, d = new[]{obj}});
                                    _actionsRepo.FlushNow();
                                }

                                // The ack travels with the event so a subscriber can answer the
                                // server.
                                o.OnNext(new SocketIoEvent(@event, obj, ack));
                            }
                            catch(Exception ex)
                            {
                                // A subscriber's exception is logged and swallowed, so the
                                // delivered chain keeps running for later events.
                                Logger.LogError("While calling where subscriber for " + @event, ex);
                            }
                        }, TaskScheduler.Default));
                    });

                    // Nothing is unregistered here, so the handler stays attached to the socket
                    // for the life of the client.
                    return Disposable.Empty;
                }).Publish();
                
                sharedEvents.Connect();

                _whereCache.Add(@event, sharedEvents);

                return _whereCache[@event];
            }
        }

        /// <summary>
        /// Produces the arguments the server passes to its ack, or, for a prepare message, the
        /// formatted HTTP response.
        /// </summary>
        public IObservable<object[]> Ask(string @event, params object[] data) =>
            Rxnx.Create(
                async () =>
                {
                    if(ReplayApp.DEBUG_EnableDEBUGMODE)
                    {
                        _askRepo.Record(new ReplayAsk{e = @event, d = data});
                        _askRepo.FlushNow();

                        _actionsRepo.Record(new ReplayAsk{ e = @event, d = data });
                        _actionsRepo.FlushNow();

                    }
                    //NOTE: We support a http style test prepare because of its dependence on http multipart which the socket server doesnt support
                    if(data.FirstOrDefault() is Msg msg && msg.action == RemoteApiEvents.TestPlayerPrepare)
                    {
                        return await InvokeHttpPrepare(msg);
                    }
                    
                    var responses = new SocketIOResponses();

                    // A failed emit fails the answer too, since the server will never call its ack.
                    Logger.CatchAndLogErrors(_socket.Emit(
                                                    @event,
                                                    responses,
                                                    data.Select(it => it.ForSocketIO())
                                                        .ToArray())
                                                 .Do(_ => { }, responses.Fail));

                    // Completes when the server calls the ack (SocketIOResponses.Call), or faults
                    // when the emit fails.
                    return await responses.Task;
                });

        private System.Threading.Tasks.Task<object[]> InvokeHttpPrepare(Msg msg)
        {
            var httpUrl = _url.TrimEnd('/') + "/prepare";
            return For(
                    new[]{_httpClientFactory.Create()},
                client =>
                    FromAsync(() =>
                              {
                                  // msg.data is serialised to JSON, and the config's DeviceId is
                                  // sent in an id header.
                                  var dataToDeliver = new StringContent(msg.data.ToJson(), Encoding.UTF8, "application/json");
                                  dataToDeliver.Headers.Add("id", _config.DeviceId);//NOTE: its possible our config at the app service level is null, 
                                  return client.PostAsync(
                                              httpUrl,
                                              dataToDeliver);
                              })
                              .SelectMany(
                                  respMsg => Start(() => respMsg.EnsureSuccessStatusCode()),
                                  (respMsg, respMsgSuccess) => new {respMsg, respMsgSuccess})
                              .SelectMany(a => FromAsync(() => a.respMsgSuccess.Content.ReadAsStringAsync())
                                             ,(a, strResult) => new { a, strResult })
                              .SelectMany(
                                  a => Start(() => string.IsNullOrEmpty(a.strResult)

                                                   || !a.strResult.StartsWith("{")
                                                   || !a.strResult.EndsWith("}")
                                           ? new object[] {a.strResult}
                                           : new object[] {new JsonHolder($"[{a.strResult}]")}),
                                  (a, formatResult) => formatResult))
                .ToTask();
        }

        public void Dispose()
        {
            Logger.CatchAndLogErrors(_socket.Disconnect());

            if (ReplayApp.DEBUG_EnableDEBUGMODE)
            {
                _actionsRepo.Dispose();
                _askRepo.Dispose();
            }

        }
    }
    
    /// <summary>
    /// Serves as the ack handed to Emit: the server's callback completes Task, and an emit error
    /// faults it.
    /// </summary>
    public class SocketIOResponses : IAck, IMapToExternalDependency
    {
        private readonly TaskCompletionSource<object[]> _response;
        public Task<object[]> Task => _response.Task;

        public SocketIOResponses() => _response = new TaskCompletionSource<object[]>();

        /// <summary>
        /// SetResult completes Task with the arguments of the server's ack.
        /// </summary>
        public void Call(params object[] args) => _response.SetResult(args);

        /// <summary>
        /// TrySetException leaves Task untouched if it has already completed.
        /// </summary>
        public void Fail(Exception error) => _response.TrySetException(error);
    }
    
}
