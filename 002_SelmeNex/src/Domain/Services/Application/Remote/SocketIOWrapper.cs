/*
 * Adapts a SocketIOClient socket to ISocketIO. Socket events become shared observables. Incoming
 * events are delivered with a JToken payload and an ack that replies to that same event. Outgoing
 * Newtonsoft arguments are converted to System.Text.Json elements before emitting, and connect and
 * disconnect tasks are returned as observables.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using SocketIOClient;
using Newtonsoft.Json.Linq;

namespace SelmeNex.Domain.Services.Application.Remote
{
    /// <summary>
    /// Lets a plain delegate act as an IAck, so acknowledgement values from Emit reach caller code.
    /// </summary>
    public class AckHandler : IAck
    {
        private readonly Action<object[]> _onAck;

        public AckHandler(Action<object[]> onAck)
        {
            _onAck = onAck;
        }

        public void Call(params object[] args)
        {
            _onAck(args);
        }
    }

    /// <summary>
    /// Replies to one received event by passing the ack arguments to that response's callback.
    /// </summary>
    public class SocketIOAck : IAck
    {
        private readonly SocketIOResponse _resp;

        public SocketIOAck(SocketIOResponse resp)
        {
            _resp = resp;
        }

        public void Call(params object[] args)
        {
            _resp.CallbackAsync(args);
        }
    }

    public class AckAndParam
    {
        private readonly Action<object[], IAck> fn;

        public AckAndParam(Action<object[], IAck> fn)
        {
            this.fn = fn;
        }

        /// <summary>
        /// Splits the arguments so the last one is the ack and the rest are data: args [a, b, ack]
        /// become fn([a, b], ack). It needs at least one argument, and the last must be an IAck or
        /// the cast throws.
        /// </summary>
        public void Call(params object[] args)
        {
            fn(args.Take(args.Length - 1).ToArray(), (IAck)args.Last());
        }
    }


    public class SocketIOWrapper : ISocketIO
    {
        private readonly SocketIO _socket;
        private readonly ISubject<EventPattern<string>> _errors = new Subject<EventPattern<string>>();

        public IObservable<EventPattern<object>> OnConnected { get; }
        public IObservable<EventPattern<string>> OnDisconnected { get; }
        public IObservable<EventPattern<string>> OnError { get; }
        public IObservable<EventPattern<int>> OnReconnecting { get; set; }

        public SocketIOWrapper(SocketIO socket)
        {
            _socket = socket;
            // Publish().RefCount() attaches one handler to the socket event while any subscriber
            // exists and detaches it when the last one leaves, so all subscribers share a single
            // event source.
            OnConnected
                = Observable
                    .FromEventPattern(h => _socket.OnConnected += h, h => _socket.OnConnected -= h)
                    .Publish()
                    .RefCount();
            OnReconnecting
                = Observable
                    .FromEventPattern<int>(h => _socket.OnReconnectAttempt += h, h => _socket.OnReconnectAttempt -= h)
                    .Publish()
                    .RefCount();
            OnDisconnected
                = Observable
                    .FromEventPattern<string>(h => _socket.OnDisconnected += h, h => _socket.OnDisconnected -= h)
                    .Publish()
                    .RefCount();
            // Merges socket error events and the local _errors subject into one shared stream.
            OnError
                = Observable
                    .Merge(
                        Observable.FromEventPattern<string>(h => _socket.OnError += h, h => _socket.OnError -= h),
                        _errors
                    )
                    .Publish()
                    .RefCount();
        }

        public string Id => _socket?.Id;

        public void On(string @event, Action<IAck, object> toRun)
        {
            // Each incoming event is handed to toRun together with an ack bound to that particular
            // response, so a reply goes back to the emitter. The payload is handed on as JSON the
            // callers read with Newtonsoft.
            _socket.On(@event, r => { toRun(new SocketIOAck(r), JToken.Parse(r.GetValue().GetRawText())); });
        }

        public IObservable<Unit> Emit(string eventString, IAck ack, params object[] args)
        {
            // A JToken argument is serialized to text and reparsed as a JsonElement, matching the
            // JsonElement values that On reads. Other arguments pass through unchanged. The
            // returned observable completes when the emit task finishes.
            return _socket.EmitAsync(eventString, a => {
                // Every value of the server's ack response reaches ack.Call, in order.
                ack.Call(Enumerable.Range(0, a.Count).Select(i => (object)a.GetValue(i)).ToArray());
            }, args.Select(a => a is JToken j ? (object)System.Text.Json.JsonDocument.Parse(j.ToString()).RootElement : a).ToArray()).ToObservable();
        }

        public IObservable<Unit> Disconnect()
        {
            // An unconnected socket yields one Unit at once instead of calling DisconnectAsync.
            if(!_socket.Connected)
            {
                return new Unit().ToObservable();
            }
            else
            {
                return _socket.DisconnectAsync().ToObservable();
            }
        }

        public IObservable<Unit> Open()
        {
            return _socket.ConnectAsync().ToObservable();
        }

        /// <summary>
        /// Goes through Disconnect, so disposing an unconnected socket makes no disconnect call.
        /// </summary>
        public void Dispose()
        {
            Disconnect().CatchAndLogErrors();
        }


    }
}
