/*
 * Extends the Socket.IO event client with connection lifecycle streams, each an EventPattern.
 * Connect carries an object, disconnect and error carry a string, and reconnecting carries an int.
 */
using Rxns.Interfaces;
using System;
using System.Reactive;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public interface ISocketIO : ISocketIOEventServiceClient
    {
        IObservable<System.Reactive.EventPattern<object>> OnConnected { get; }
        IObservable<System.Reactive.EventPattern<string>> OnDisconnected { get; }
        IObservable<System.Reactive.EventPattern<int>> OnReconnecting { get; }
        IObservable<System.Reactive.EventPattern<string>> OnError { get; }
    }
}
