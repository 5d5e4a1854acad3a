/*
 * Event-client contract with an Id and handlers registered per event name that receive an IAck and
 * a payload. Emit sends with an IAck and arguments, and Open and Disconnect complete as
 * observables.
 */
using System;
using System.Reactive;

namespace SelmeNex.Domain.Services.Application.Remote
{
    /// <summary>
    /// Public interface for <see cref="Domain.Interfaces.Remote.IEventService"/> compatible
    /// event interactions
    /// </summary>
    public interface ISocketIOEventServiceClient
    {
        string Id { get; }
        void On(string @event, Action<IAck, object> toRun);
        IObservable<Unit> Emit(string eventString, IAck ack, params object[] args);
        IObservable<Unit> Disconnect();
        IObservable<Unit> Open();
    }
}
