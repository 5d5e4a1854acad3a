using System.Reactive;
using AppKit;
using Foundation;
using Rxns;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// Turns Handoff off while the app runs with OS lockdowns, so another device cannot pick up
    /// or pass in activities (and their clipboard), and turns it back on when the browser closes.
    /// </summary>
    public class HandoffLockdown : IStartupAction, IDisposeOnCloseBrowser
    {
        private bool _isDisabled;

        public string Title => "OS Lockdowns";
        public string FaileMessage => "Failed to lockdown Handoff";
        public int Priority => 0;
        public ReplayComponentType ShutdownSequence => ReplayComponentType.None;

        public IObservable<Unit> OnStart => Rxn.Create(() =>
        {
            if (!ReplayApp.DEBUG_EnforceOsLockdowns)
            {
                return;
            }

            var error = SetHandoff(false);
            if (error != null)
            {
                throw new Exception($"Handoff could not be turned off ({error})");
            }

            _isDisabled = true;
        });

        public void Dispose()
        {
            if (!_isDisabled)
            {
                return;
            }

            Logger.LogDebug("Reenabling Handoff");
            var error = SetHandoff(true);
            if (error != null)
            {
                Logger.LogError($"Handoff could not be turned back on ({error})");
            }

            _isDisabled = false;
        }

        /// <summary>
        /// Returns the AppleScript error number, or null when the settings were written.
        /// </summary>
        private static string SetHandoff(bool allowed)
        {
            var value = allowed ? "YES" : "NO";
            var script = new NSAppleScript(
                $@"do shell script ""defaults -currentHost write com.apple.coreservices.useractivityd ActivityAdvertisingAllowed -bool {value}; defaults -currentHost write com.apple.coreservices.useractivityd ActivityReceivingAllowed -bool {value}""");

            NSDictionary errorInfo;
            script.ExecuteAndReturnError(out errorInfo);

            return errorInfo == null ? null : errorInfo.ObjectForKey(new NSString("NSAppleScriptErrorNumber"))?.ToString() ?? "unknown";
        }
    }
}
