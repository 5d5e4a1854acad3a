/*
 * Watches the lockdown status and the window's foreground state on a dedicated "ReplayIntegrity"
 * event-loop thread. While the status is locked it keeps the host from sleeping. When the window
 * loses focus it pulls it back full screen and topmost, and arms a five-second failsafe. If the
 * window is not back in the foreground before the failsafe fires, LockScreen blacks out the
 * screen, shows an alert and closes the browser with a Save exit. Both subscriptions are held in
 * _resources and end on Dispose.
 */
using SelmeNex.App.App;
using SelmeNex.App.App.Browser;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser;
using Rxns;
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;

namespace SelmeNex.App.Interfaces
{
    public class ReplayLockdownIntegrityManager : IStartupAction, IDisposeOnCloseBrowser, IReplayIntegrityManager
    {
        private readonly IBrowserHost _host;
        private readonly ILockedDownBrowserService _lockdowns;
        private readonly IReplayUIDialogFactory _dialogs;
        private readonly BrowserFormWorkflow _browser;
        /// <summary>
        /// One thread serializes the status and foreground handling, so sleepStopper and
        /// failSafeMonitor are touched from that thread by these pipelines.
        /// </summary>
        public readonly EventLoopScheduler _watchLoop;
        private readonly CompositeDisposable _resources = new CompositeDisposable();


        /// <summary>
        /// Set by LockScreen. Once true, regaining the foreground no longer cancels a pending
        /// failsafe.
        /// </summary>
        public bool IsSessionLockedOut { get; set; } = false;
        /// <summary>
        /// Static, so it applies to every instance. While true, a loss of focus is accepted without
        /// recapture.
        /// </summary>
        public static bool TemporaryByPass { get; set; } = false;
      
        public ReplayLockdownIntegrityManager(
                IBrowserHost host,
                ILockedDownBrowserService lockdowns,
                IReplayUIDialogFactory dialogs,
                BrowserFormWorkflow browser)
        {
            _host = host;
            _lockdowns = lockdowns;
            _dialogs = dialogs;
            _browser = browser;
            
            _watchLoop = new EventLoopScheduler (t => new System.Threading.Thread(t) { Name = "ReplayIntegrity" } );
            
        }

        public int Priority => 2;

        public string Title => "Security...";



        /// <summary>
        /// When FEATURE_EnableAltTab is set, only the sleep handling starts and foreground loss is
        /// never watched.
        /// </summary>
        public IObservable<Unit> OnStart => Rxn.Create (() =>
        {
            // Each Status emission releases the previous handle; a new one is held only while
            // the status is locked.
            IDisposable sleepStopper = null;

            Logger.CatchAndLogErrors( _lockdowns.Status
                                .ObserveOn (_watchLoop)
                                .Do (s =>
            {
                Logger.LogDebug("Stopping host from sleeping");
                sleepStopper?.Dispose();
                sleepStopper = s.IsLocked ? _host.StopFromSleeping() : null;
            }
            ))
                .DisposedBy (_resources);

            if (ReplayApp.FEATURE_EnableAltTab)
            {
                Logger.LogInfo("Disabling foreground detection on NT build");
                return;
            }

            // StartWith(true) treats the app as foregrounded at start, so the first emission only
            // disposes the initially empty failsafe.
            Logger.CatchAndLogErrors( _host.IsInForeground().StartWith (true)
                .ObserveOn (_watchLoop)
                .SelectMany (isInForeground =>
            {
                if (TemporaryByPass)
                {
                    Logger.LogInfo("[WARN] bypassing recapture screen, expected switch of windows");
                    return true.ToObservable ();
                }

                if (isInForeground)
                {
                    Logger.LogInfo("Stopping alarm");
                    // Returning to the foreground within five seconds cancels the failsafe. After
                    // a lockout it is left running.
                    if (!IsSessionLockedOut)
                    {
                        failSafeMonitor.Dispose();
                    }
                    
                    return true.ToObservable();
                }

                Logger.LogInfo("Recapturing screen");
                return RecaptureScreenNowIf();
            }))
                .DisposedBy (_resources);
        });

        private System.IDisposable failSafeMonitor = Disposable.Empty;
        /// <summary>
        /// Returns the subscription to a timer that runs LockScreen after five seconds; disposing
        /// it earlier prevents the lock. With escape protection off, it returns an empty disposable
        /// and nothing is armed.
        /// </summary>
        private IDisposable ActivateFailsafeToLockScreenUnlessRecaptured ()
        {
           if (!ReplayApp.FEATURE_WinLockdownEscapeProtection)
           {
                Logger.LogDebug("Escape protection disabled");
                return Disposable.Empty;
           }
                
            return Logger.CatchAndLogErrors(Rxn.Then (5.Seconds(), false)
                       .SelectMany (_ => LockScreen()));
        }

        /// <summary>
        /// IsSessionLockedOut is set at call time, but the blackout, alert and close run only when
        /// the returned observable is subscribed. The FinallyR step records a Save exit, closes the
        /// browser and dismisses the alert.
        /// </summary>
        public IObservable<Unit> LockScreen()
        {
            Logger.LogInfo("Locking main screen because app integrity cannot be verified");

            IsSessionLockedOut = true;
            return Rxn.Create(() =>
              {
                  Func<IObservable<Unit>> blackOutScreen = null;
                  // The bypass is raised before topmost is dropped, so the foreground watcher does
                  // not recapture the screen while the alert is shown.
                  TemporaryByPass = true;
                  _host.SetTopMost(false);
                  if (ReplayApp.Platform == ReplayPlatform.Android)
                  {

                    blackOutScreen = () =>
                    {
                        Logger.LogInfo("Blacking out main screen");
                        return _host.BlackoutScreen().Select(__ => Unit.Default);
                    };

                    }
                    else
                    {
                        blackOutScreen = () => _host.BlackoutScreen()
                           .Select(blackedOutMainScreen =>
                           {
                               // Only Windows passes the blacked-out screen to the dialog factory
                               // as the main window; other non-Android platforms discard it.
                               if (ReplayApp.Platform == ReplayPlatform.Windows)
                               {
                                   _dialogs.SetMainWindow(blackedOutMainScreen);
                               }
                               return Unit.Default;
                           });
                    }
                  return blackOutScreen()
                           .SelectMany(_ => _dialogs.ShowAlert ("SelmeNex is locked because we have detected an attempt to leave the application (e.g. switch user). SelmeNex must now be closed.", "SelmeNex is Locked!"))
                           .FinallyR(() =>
                           {
                               Logger.LogDebug("Replay Integraty Verification failed");
                               _browser.ExitReason = ExitType.Save;
                               _browser.Close();
                               Logger.CatchAndLogErrors(_dialogs.DismissAlert());
                           });
              });
        }

        /// <summary>
        /// Emits false without acting unless OS lockdowns are enforced, the current status is
        /// locked and alt-tab is not allowed. Otherwise it arms the failsafe, makes the window full
        /// screen and topmost, and emits true.
        /// </summary>
        private IObservable<bool> RecaptureScreenNowIf()
        {
            if (!ReplayApp.DEBUG_EnforceOsLockdowns || !_lockdowns.Status.Value().IsLocked || ReplayApp.FEATURE_EnableAltTab)
            {
                Logger.LogInfo("Not recapturing");
                return false.ToObservable();
            }
            // The failsafe timer is armed before going full screen, so the lock still fires if
            // going full screen never completes.
            failSafeMonitor = ActivateFailsafeToLockScreenUnlessRecaptured();
            return _host.MakeFullScreen().Select(_ => _host.SetTopMost(true)).Select(_ => true);
        }

        public string FaileMessage => "Lockdowns protection failed. Cannot ensure Integrity of device.";

        public ReplayComponentType ShutdownSequence => ReplayComponentType.UsesBrowser;

        public void Dispose()
        {
            _watchLoop?.Dispose();
            _resources?.Dispose();
        }
    }
}
