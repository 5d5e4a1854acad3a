/*
 * Wraps a received socket event's type, payload and acknowledgement callback as an IEvent, with a
 * new GUID as Id for each instance. Ack passes its arguments to the callback inside
 * App.Errors.CatchAndLog, tagged SocketIoEvent.Ack.
 */
using Autofac;
using Autofac.Features.AttributeFilters;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using Rxns.Interfaces;
using System;
using System.Reactive;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class SocketIoEvent : IEvent
    {
        public string Type { get; }
        public object Data { get; }
        public string Id { get; }
        private readonly IAck _ack;

        public SocketIoEvent(string type, object data,  IAck ack)
        {
            Id = Guid.NewGuid().ToString();
            Data = data;
            Type = type;
            _ack = ack;
        }

		public void Ack(params object[] objs)
        {
            SelmeNex.App.Errors.CatchAndLog(nameof(SocketIoEvent) + "." + nameof(Ack), () =>
            {
                _ack.Call(objs);
            });
        }
    }
}
