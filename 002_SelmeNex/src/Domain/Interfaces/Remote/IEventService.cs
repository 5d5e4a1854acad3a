/*
 * IEvent carries a type, data, an id and an Ack that takes any number of arguments. IEventService
 * is disposable; it filters incoming events by name and sends events whose reply arrives as an
 * object array.
 */
using System;
using System.Reactive;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IEvent
    {
        string Type { get; }
        object Data { get; }
        string Id { get; }
        void Ack(params object[] objs);
    }

    public interface IEventService: IDisposable
    {
        IObservable<IEvent> Where(string @event);
        /// <summary>
        /// Triggers and event and responds
        /// </summary>
        IObservable<object[]> Ask(string @event, params object[] data);

    }
}
