/*
 * Clears the clipboard on the UI thread at startup, after a restart, reset or save, and again on
 * dispose. At startup the clean runs only when OS lockdowns are enforced. If it fails, the app
 * registers with the service client for restart, and the failure is replaced by an error naming
 * the process and PID that hold the clipboard lock. Title, failure message and Priority describe
 * this step to the startup sequence.
 */
using System;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Application.Remote;
using RenbeNex.Contracts;
using Rxns;

namespace SelmeNex.App
{
    /// <summary>
    /// Cleans the clipboard in a way that works across target platforms
    /// </summary>
    public class CleanTheClipboardManager : IClipboardManager, IStartupAction, IDisposeOnCloseBrowser
    {
        private readonly IReplayUIThread _ui;
        private readonly IRenbeNexClient _jrServiceClient;
        private readonly IClipboardProvider _clipboard;

        public CleanTheClipboardManager(
            IReplayUIThread ui,
            IRenbeNexClient jrServiceClient,
            IClipboardProvider clipboard
        )
        {
            _ui = ui;
            _jrServiceClient = jrServiceClient;
            _clipboard = clipboard;
        }


        /// <summary>
        /// Cleans the clipboard
        /// </summary>
        public IObservable<Unit> Clean() => 
            _ui.InvokeOnUiThread("CleaningClipboard", _clipboard.Clean());
            

        /// <summary>
        /// This exception is friendlier
        /// </summary>
        /// <returns></returns>
        private Exception LookupLockingProcessAndReturnFriendlyError()
        {
            // Item1 is the locking process name and Item2 its PID, both placed in the message.
            var processNameAndPid = _clipboard.LookupLockingProcess();

            // The text returned by LogDebug becomes the exception message, so the logged and
            // thrown wording match.
            return new Exception(Logger.LogDebug(
                $"Requested Clipboard operation did not succeed.\n\nThe process {processNameAndPid.Item1} has a lock on the clipboard.\nPlease close Replay, then open Task Manager / Activity Monitor, find {processNameAndPid.Item1} with PID {processNameAndPid.Item2} and End Task. Then launch Reply."));

        }


        /// <summary>
        /// Cleans the clipboard on dispose
        /// </summary>
        public void Dispose()
        {
            Logger.LogInfo($"todo: test clean on dispose", "WARN");
            // The clean is handed to the logger's error catcher, so its failure is logged instead
            // of escaping Dispose.
            Logger.CatchAndLogErrors(Clean());
        }

        public IObservable<Unit> OnStart =>

            Rxn.DfrCreate<Unit>(()=> Rxn.Create<Unit>(() =>
            {
                // With lockdowns off, the clipboard is left alone and startup receives a single
                // Unit.
                if (!ReplayApp.DEBUG_EnforceOsLockdowns)
                {
                    Logger.LogInfo("bypass clipboard clean");
                    return Unit.Default.ToObservable();
                }

                return Clean()
                    // service request to provide UI control
                    .Catch((Exception e) =>
                    {
                        Logger.LogDebug("Registering for restart to allow user to correct lockdown failure");
                        _jrServiceClient.RegisterForRestart();
                        // The original exception is dropped; startup sees only the lock message
                        // built from the locking process.
                        return Observable.Throw<Unit>(this.LookupLockingProcessAndReturnFriendlyError());
                    });
            }));


        public string FaileMessage => "Unable to clean clipboard";
        public string Title => "Cleaning clipboard…";

        public ReplayComponentType ShutdownSequence => ReplayComponentType.UsesBrowser;

        /// <summary>
        /// Orders this action among startup actions; the integrity check uses 3.
        /// </summary>
        public int Priority => 2;


        /// <summary>
        /// The restart, reset and save flags are ignored, and every case cleans the same way.
        /// </summary>
        public IObservable<Unit> PostClean(bool wasRestarted, bool wasReset, bool wasSaved) => Clean();
    }

}
