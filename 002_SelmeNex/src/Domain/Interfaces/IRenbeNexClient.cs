using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using RenbeNex.Contracts;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Client of the local RenbeNex service, which restarts the app and applies OS settings.
    /// </summary>
    public interface IRenbeNexClient : IDisposable
    {
        bool IsConnected { get; }
        event EventHandler Connected;
        event EventHandler<Exception> Error;
        event EventHandler Disconnected;
        Task<bool> HasRegisteredForRestart();
        Task<CheckForUpdateArgs> CheckForUpdates(string url);
        Task RegisterForRestart();
        IObservable<Unit> RequestRegistryConfigAsync(CancellationToken cancel);
        void Start();
        void Stop();
    }
}
