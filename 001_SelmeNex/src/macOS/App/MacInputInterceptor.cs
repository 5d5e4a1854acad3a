/*
 * Installs a local key-down monitor on the app's events when startup actions run. While OS
 * lockdowns are enforced and the lockdown service reports a locked status, it swallows the ESC and
 * command-period presses and passes every other event through unchanged.
 */
using AppKit;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;
using System;
using System.Reactive;
using System.Runtime;

namespace SelmeNex.macOS.App
{
    public class MacInputInterceptor : IStartupAction
    {
        private readonly ILockedDownBrowserService _lockdowns;

        public MacInputInterceptor(ILockedDownBrowserService lockdowns)
        {
            _lockdowns = lockdowns;
        }

        public string Title => "Security...";

        public System.IObservable<System.Reactive.Unit> OnStart => Rxn.Create(() =>
        {
            AppKit.NSEvent.AddLocalMonitorForEventsMatchingMask(AppKit.NSEventMask.KeyDown, (eventarg) =>
            {
                // Returning null from an AppKit local monitor drops the event, so no window of the
                // app receives it; the lock status is read afresh on every key press, so unlocking
                // takes effect immediately.
                if (ReplayApp.DEBUG_EnforceOsLockdowns && _lockdowns.Status.Value().IsLocked && eventarg.KeyCode == 53)
                {
                    // ESC
                    return null;
                }

                if (ReplayApp.DEBUG_EnforceOsLockdowns && _lockdowns.Status.Value().IsLocked && eventarg.ModifierFlags.HasFlag(AppKit.NSEventModifierMask.CommandKeyMask) && eventarg.KeyCode == 47)
                {
                    // cmd + . 
                    return null;
                }
                // Any key that matches neither check, or any key when not locked, is handed back
                // to AppKit as is.
                return eventarg;
            });
        });

        public string FaileMessage => "Lockdowns protection failed. Cannot ensure Integrity of device.";

        public int Priority => 3;
    }
}
