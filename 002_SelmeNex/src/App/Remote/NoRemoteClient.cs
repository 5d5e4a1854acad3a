/*
 * Never connects to a remote. Status emits Discovery once, both Connect overloads only log that
 * remote is not supported, and Connection is one default instance for the object's lifetime.
 */
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace SelmeNex.App.Remote
{
    public class NoRemoteClient : IRemoteClient
    {
        public void Dispose()
        {
           
        }

        public IObservable<RemoteConnectionStatus> Status => RemoteConnectionStatus.Discovery.ToObservable();

        public RemoteConnection Connection { get; } = new RemoteConnection();

        public void Connect()
        {
            Logger.LogInfo("PWA does not support Remote");
        }

        public void Connect(string remoteCode)
        {
            Logger.LogInfo("PWA does not support Remote");
        }
    }
}
