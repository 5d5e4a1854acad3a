/*
 * Stands in for the server client locally. It reports itself as always connected, never raises
 * Connected, Error or Disconnected, and answers requests with default results. RegisterForRestart
 * sets a one-shot flag that the next HasRegisteredForRestart returns and clears.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using RenbeNex.Contracts;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using SelmeNex.Domain.Interfaces.Remote;

namespace SelmeNex.App.Remote
{
    public class NoSelmeNexServer : IRenbeNexClient
    {
        public bool IsConnected => true;

        public event EventHandler Connected;

        public event EventHandler<Exception> Error;

        public event EventHandler Disconnected;

        private bool _registeredForRestart = false;
        public void Dispose() { }

        /// <summary>
        /// The flag is read, then reset. Example: register, then check gives true; a second check
        /// gives false until RegisterForRestart is called again.
        /// </summary>
        public Task<bool> HasRegisteredForRestart()
        {
            var registered = _registeredForRestart;
            _registeredForRestart = false;
            return Task.FromResult(registered);
            
        }

        public Task<CheckForUpdateArgs> CheckForUpdates(string url)
        {
            return new CheckForUpdateArgs().ToObservable().ToTask();
        }

        public Task RegisterForRestart()
        {
            _registeredForRestart = true;
            return Task.CompletedTask;
        }

        public IObservable<Unit> RequestRegistryConfigAsync(CancellationToken cancel)
        {
            return Unit.Default.ToObservable();
        }

        public void Start()
        {
            Logger.LogDebug("No SelmeNex service implemented");
        }

        public void Stop()
        {
            
        }
    }
}
