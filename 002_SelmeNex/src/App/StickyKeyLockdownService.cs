/*
 * Turns off the operating system's sticky keys at startup and restores them on dispose. It acts
 * only when ReplayApp.DEBUG_EnforceOsLockdowns is set. OnStart records the current flags through
 * the adapter before switching them off, and Dispose writes those recorded flags back.
 */
using System;
using SelmeNex.App.Interfaces;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;
using Rxns.Hosting;
using Rxns.Interfaces;

namespace SelmeNex.App
{
    public class StickyKeyLockdownService : IStartupAction, IDisposeOnCloseBrowser
    {
        public string Title { get; } = "OS Lockdowns";
        public string FaileMessage { get; } = "Failed to lockdown StickyKeys";
        public int Priority => 0;
        public ReplayComponentType ShutdownSequence { get; }
        public IObservable<System.Reactive.Unit> OnStart => Rxn.Create(() =>
        {
            if(!ReplayApp.DEBUG_EnforceOsLockdowns)
                return;
            _existingValueAtStartup = _stickyKeys.GetStickKey();
            Logger.LogDebug($"Existing stickykeys flags: {_existingValueAtStartup}");
            _stickyKeys.SetStickKey(_stickyKeys.TurnOff);
        });
        private readonly IStickyKeyAdapter _stickyKeys;
        /// <summary>
        /// Zero means nothing was recorded, so Dispose does nothing. This also holds when the
        /// recorded flags themselves were zero.
        /// </summary>
        private uint _existingValueAtStartup;

        public StickyKeyLockdownService(IStickyKeyAdapter stickyKeys)
        {
            _stickyKeys = stickyKeys;
        }

        public void Dispose()
        {
            if(_existingValueAtStartup == 0)
                return;
            _stickyKeys.SetStickKey(_existingValueAtStartup);
            // Clearing the value makes a second Dispose skip the restore.
            _existingValueAtStartup = 0;
        }
    }
}
