/*
 * Finds remote instances as a stream of RemoteDeviceInfo and connects to one by URL, delivering
 * the client through an observable.
 */
using SelmeNex.Domain.Services.Application.Remote;
using System;
using System.Reactive;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IRemoteServiceClientFactory
        {
        IObservable<RemoteDeviceInfo> SearchForInstances();
        IObservable<IRemoteServiceClient> Connect(string url);
    }
}
