/*
 * A disposable remote link that exposes its connection and a status stream, and connects with or
 * without a remote code.
 */
using System;
using System.Reactive;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IRemoteClient: IDisposable
    {
        RemoteConnection Connection { get; }
        IObservable<RemoteConnectionStatus> Status { get; }
        void Connect();
        void Connect(string remoteCode);
    }
}
