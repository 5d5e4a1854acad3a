/*
 * Bridges the browser page and a remote connection under the name "remote". Each connection status
 * change is raised to the page and rebuilds the subscription to incoming testplayer messages. Each
 * such message is tracked, stamped with its tracking id and raised to the page, which replies
 * through ackRemoteMessage with that id. In the other direction, emitRemote waits for a usable
 * connection, asks the remote and returns its reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Autofac.Core;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser.BrowserApiHandlers.Common;
using SelmeNex.Domain.Services.Browser.BrowserApiHandlers.Common.MethodHandlers;
using Newtonsoft.Json.Linq;
using Rxns;

namespace SelmeNex.Domain.Services.Browser.BrowserApiHandlers
{
    public class RemoteApiBrowserHandler : Common.BrowserApiHandler, IDisposable
    {
        private readonly IRemoteClient _remote;
        /// <summary>
        /// Holds messages forwarded to the page until the page acknowledges them; keyed by each
        /// event's Id and disposed together with _resources.
        /// </summary>
        private readonly ReliableDelivery<IEvent> _deliveryManager;
        /// <summary>
        /// Replaced on every status change, so only the latest connection's message stream feeds
        /// the page.
        /// </summary>
        private IDisposable _testPlayerSub;

        public override string Name => "remote";

        private CompositeDisposable _resources = new CompositeDisposable();
        /// <summary>
        /// Statuses in which emitRemote may send; the in-progress Preparing and Reconciling
        /// statuses count as ready too.
        /// </summary>
        private readonly List<RemoteConnectionStatus> _connectedStates = (new[]
            {
                RemoteConnectionStatus.Prepared, RemoteConnectionStatus.Paired, RemoteConnectionStatus.Preparing,
                RemoteConnectionStatus.Reconciled, RemoteConnectionStatus.Reconciling,
            })
            .ToList();

        public RemoteApiBrowserHandler(IRemoteClient remote)
        {
            _remote = remote;
            _deliveryManager = new ReliableDelivery<IEvent>(e => e.Id).DisposedBy(_resources);

            // Each status from the remote's status stream passes through OnRemoteStatus; errors
            // are logged by the given callback, and the pipeline is disposed with _resources.
            Rxn.MakeReliable(() => _remote.Status.Do(OnRemoteStatus), error =>
            {
                Logger.LogError("While creating the TestPlayer to Remote message pipeline", error);
            })
                .CatchAndLogErrors()
                .DisposedBy(_resources);
        }

        protected override IReadOnlyDictionary<string, IBrowserApiHandler> CreateMethodHandlers() =>
            new Dictionary<string, IBrowserApiHandler>
            {
                ["getStatus"] = new GenericResBrowserApiHandler<RemoteConnectionStatus>(() => _remote.Status.Value()),
                ["connect"] = new GenericResBrowserApiHandler<bool>(remoteCode =>
                {
                    try
                    {
                        // The argument arrives JSON-encoded and is decoded to a plain string; any
                        // exception from decoding or connecting yields false instead of an error.
                        _remote.Connect(remoteCode.FromJson<string>());
                    }
                    catch (Exception)
                    {
                        return false;
                    }

                    return true;
                }),
                ["ackRemoteMessage"] = new GenericResBrowserApiHandler<bool>(ackJson =>
                {
                    JObject ack = JObject.Parse(ackJson);
                    var id = ack["id"]?.ToString();
                    var args = ack["args"]?.ToString();
                    if (ack == null) throw new Exception("Incorrectly formatted acknowledge, should be {id, args[]}");
                    if (id.IsNullOrWhiteSpace()) throw new Exception("Must provide an Id to perform an acknowledge");
                    // A null result from UnTrack throws, telling the page that the id matched no
                    // tracked message.
                    var message = _deliveryManager.UnTrack(id);
                    if (message == null)
                        throw new Exception($"No messages with id={id} to acknowledge");
                    // Args text containing "error" gets a prefix, so args {"error":"timeout"}
                    // acknowledge with the single value "!Error:{"error":"timeout"}"; other args,
                    // null included, pass unchanged as one value.
                    if (!args.IsNullOrWhiteSpace() && args.ToString().Contains("error"))
                        message.Ack(new object[] {$"!Error:{args}"});
                    else
                        message.Ack(new object[] {args});
                    return true;
                }),

                ["emitRemote"] = new GenericResBrowserApiHandler<object[]>(msgJson =>
                {
                    try
                    {
                        var msg = msgJson.FromJson<Msg>();
                        if (msg == null)
                            return Task.FromException<object[]>(new Exception("Cant send remote an empty message"));
                        if (_remote.Connection?.Api == null)
                            return Task.FromException<object[]>(new Exception("Cant send to remote, not paired"));

                        // Waits for the API to report connected, then for the first status in
                        // _connectedStates; any error on the way is replaced by one that names the
                        // current status.
                        var statusCheck = _remote.Connection.Api.IsConnected.Where(isConnected => isConnected)
                            .SelectMany(_ => _remote.Status.Where(s => _connectedStates.Contains(s)).FirstAsync())
                            .Catch<RemoteConnectionStatus, Exception>(e =>
                            {
                                throw new Exception(
                                    $"Cannot send testplayer message to Remote while the connection status is '{_remote.Status.Value()}'");
                            });

                        var emitRemote = Observable
                            .Defer(() => _remote.Connection?.Api.Messages.Ask("testplayer", msg));

                        // Switch issues the deferred Ask only once the status check emits; any
                        // failure becomes a single "!Error: " string, and FirstOrDefaultAsync
                        // turns the first reply into the task.
                        return statusCheck
                            .Select(c => emitRemote).Switch()
                            .Catch((Exception e) =>
                            {
                                Logger.LogError("emitRemote failed", _remote.Connection.Host, e);
                                return Observable.Return(new object[] {"!Error: " + e.Message});
                            })
                            .FirstOrDefaultAsync()
                            .ToTask();
                    }
                    catch (Newtonsoft.Json.JsonReaderException)
                    {
                        return Task.FromException<object[]>(new Exception("Invalid request '" + msgJson + "'"));
                    }
                }, result => result != null && result.Length == 1 && result[0] is JsonHolder holder
                    ? holder.Value
                    : JsonSerializer.Serialize(result)),
            };


        public void Dispose()
        {
            _resources?.Dispose();
            _resources.Clear();
            _testPlayerSub?.Dispose();
            _testPlayerSub = null;
        }

        private void OnRemoteStatus(RemoteConnectionStatus status)
        {
            this.RaiseEvent("statusChanged", status.ToJson());
            // The old subscription is dropped before one is built from the current connection;
            // with no connection or API the field becomes null.
            _testPlayerSub?.Dispose();
            _testPlayerSub =
                _remote.Connection?.Api?.Messages.Where(RemoteApiEvents.Testplayer)
                    .Do(msg =>
                    {
                        try
                        {
                            // The tracking id is written into the message's data object, which
                            // alone is raised to the page; a payload without a data object throws
                            // here and takes the error path.
                            var tracked = _deliveryManager.Track(msg);
                            var payload = JObject.FromObject(tracked.Data);
                            payload["data"]["id"] = tracked.Id;
                            this.RaiseEvent(RemoteApiEvents.Testplayer, payload["data"]);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("Error receiving message from Remote", ex);
                            // On failure the message is untracked and acknowledged at once with
                            // error text, so the sender gets a reply without waiting for the page.
                            var removedItem =
                                _deliveryManager.UnTrack(msg.Id);
                            removedItem?.Ack(new object[]
                            {
                                Logger.LogDebug("!Error: Could not forward action '" + msg.ToJson() +
                                                "' to testplayer because '" + ex.Message + "'")
                            });
                        }
                    }).CatchAndLogErrors();
        }
    }
}
