/*
 * Runs one session of a locked-down browser window and reports how it ended. Start stores the
 * browser API host, subscribes to key combinations, lockdown status and (when enforced) remote
 * client connection events, signals IsReady, and returns an observable that yields a single
 * ExitType. Key presses go through HandleKeyPress: debug F-keys when debug mode is on, and Ctrl+Q,
 * which opens a password dialog whose decrypted and SHA-hashed input selects an admin action from
 * a map. Every path that ends the session sets ExitReason first and then calls Close, which
 * disposes subscriptions and pushes ExitReason through _onClosed. Start must run before any key is
 * handled, since the handlers use the browser API host it stores; IsUnlocked and the network
 * simulation flags are the state these handlers share.
 */
using SelmeNex.App.Helpers;
using SelmeNex.App.Interfaces;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;
using Rxns.Interfaces;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace SelmeNex.App.App.Browser
{
    /// <summary>
    /// Does no drawing itself: window state goes through IBrowserHost, page work through
    /// IBrowserApiHost, and dialogs through the form and dialog factories.
    /// </summary>
    public class BrowserFormWorkflow : IDisposable
    {
        private readonly IReplayUIThread _uiThread;
        private readonly IReplayUIFormFactory _uiFormFactory;
        private readonly IReplayUIDialogFactory _dialogFactory;
        private readonly IReplayAppConfigManager _appConfigManager;
        private readonly IPasswordService _passwordService;
        private readonly IRenbeNexClient _jrServiceClient;
        /// <summary>
        /// Keys are the provider's password values, but lookup uses the SHA hash of the decrypted
        /// typed password, so only values held in that hashed form can ever match; if two provider
        /// values are equal, the later indexer assignment silently replaces the earlier action.
        /// </summary>
        private readonly IReadOnlyDictionary<string, Action> _passwordToAdminActionMap;
        private readonly ILockedDownBrowserService _lockedDownBrowserService;
        private readonly IKeyCombinationsProvider _keyboardProvider;
        private readonly IReplayAppConsts _appConsts;
        private readonly JSFixZoomHack _zoomHack;
        /// <summary>
        /// Read by Close when it emits; each ending path assigns it just before calling Close.
        /// </summary>
        public ExitType ExitReason { get; set; }
        /// <summary>
        /// Changed only by the Unlock and Lock admin actions; it gates profile import (Alt+I) and
        /// export (Ctrl+F6).
        /// </summary>
        public bool IsUnlocked { get; private set; }
        public IObservable<Unit> IsReady => _isReady;
        /// <summary>
        /// Replays the last value, so a subscriber that arrives after Start still sees the ready
        /// signal.
        /// </summary>
        private readonly ISubject<Unit> _isReady = new ReplaySubject<Unit>(1);
        /// <summary>
        /// Replays everything, so a subscriber arriving after Close still receives the exit reason
        /// and the completion.
        /// </summary>
        private readonly ISubject<ExitType> _onClosed = new ReplaySubject<ExitType>();
        /// <summary>
        /// Starts as Disposable.Empty so Dispose before Start has something harmless to dispose.
        /// </summary>
        private IDisposable _keySub = Disposable.Empty;
        /// <summary>
        /// Disposing this handle closes the disconnected banner; it is null while no banner is
        /// shown.
        /// </summary>
        private IDisposable _disposeToCloseDisconnectionForm;
        private IBrowserApiHost _browserApiHost;
        private readonly IBrowserHost _host;
        /// <summary>
        /// Random source for the simulated unreliable network toggled by F7.
        /// </summary>
        private readonly Random _dodgyR = new Random();
        private readonly IReplayLogExporter _exporter;
        private readonly IBrowserSecurityKey _bekGenerator;

        /// <summary>
        /// These flags are touched only by the debug network handlers and record what was last sent
        /// to SetNetworkThrottling.
        /// </summary>
        private bool _offline = false;
        private bool _dodgy = false;
        private IDisposable _dodgyInternet;
        private bool _throttling = false;

        public BrowserFormWorkflow(
            IReplayUIThread uiThread,
            IReplayUIFormFactory uiFormFactory,
            IReplayUIDialogFactory dialogFactory,
            IReplayAppConfigManager appConfigManager,
            IPasswordService passwordService,
            IRenbeNexClient jrServiceClient,
            IAdminPasswordProvider adminPasswords,
            ILockedDownBrowserService lockedDownBrowserService,
            IKeyCombinationsProvider keyboardProvider,
            IReplayAppConsts appConsts,
            IBrowserHost host,
            IReplayLogExporter exporter,
            JSFixZoomHack zoomHack,
            IBrowserSecurityKey bekGenerator
            )
        {
            _uiThread = uiThread;
            _uiFormFactory = uiFormFactory;
            _dialogFactory = dialogFactory;
            _appConfigManager = appConfigManager;
            _passwordService = passwordService;
            _jrServiceClient = jrServiceClient;
            _lockedDownBrowserService = lockedDownBrowserService;
            _host = host;
            _exporter = exporter;
            _keyboardProvider = keyboardProvider;
            _appConsts = appConsts;
            _zoomHack = zoomHack;
            _bekGenerator = bekGenerator;

            _passwordToAdminActionMap = new Dictionary<string, Action>
            {
                [adminPasswords.Exit] = AdminAction_Exit,
                [adminPasswords.SafeExit] = AdminAction_SafeExit,
                [adminPasswords.Config] = AdminAction_Config,
                [adminPasswords.UnLock] = AdminAction_Unlock,
                [adminPasswords.Lock] = AdminAction_Lock,
                [adminPasswords.Extract] = AdminAction_Extract,
                [adminPasswords.DebugLogs] = AdminAction_ShareLogs,
                [adminPasswords.DebugTaps] = AdminAction_ShareDebugTaps,
                [adminPasswords.AppReview] = AdminAction_AppReview,
                [adminPasswords.SelectServer] = AdminAction_SelectServer,
                [adminPasswords.BrowserKey] = AdminAction_BEK,
                [adminPasswords.ResetBrowserData] = AdminAction_ResetData,
            };
            // The default reason, so a Close without any action ends as a normal exit.
            ExitReason = ExitType.Normal;
        }

        /// <summary>
        /// Returns the first exit reason and then completes; the lockdown subscription is tied to
        /// browserApiHost through DisposedBy, so it ends with that host and not with this object's
        /// Dispose.
        /// </summary>
        public IObservable<ExitType> Start(IBrowserApiHost browserApiHost)
        {
            // Stored before anything else, because the key and lockdown handlers wired below call
            // into it.
            _browserApiHost = browserApiHost;

            // The subscription is kept in _keySub so Dispose and Close can stop key handling.
            _keySub = _keyboardProvider.OnKeyCombination
                .Do(args => HandleKeyPress(args.Combination))
                .CatchAndLogErrors();

            // Skip(1) drops the first status the service emits and StartWith puts a status built
            // from DEBUG_EnforceOsLockdowns in its place, so the first state handled comes from
            // the debug flag; DistinctUntilChanged on IsLocked then lets only real lock
            // transitions through.
            _lockedDownBrowserService.Status
                .Skip(1)
                .StartWith(new LockDownStatus(ReplayApp.DEBUG_EnforceOsLockdowns))
                .DistinctUntilChanged(p => p.IsLocked)
                .Do(s => Logger.LogDebug($"Lockdown status: {s.IsLocked}"))
                .Do(OnLockStatusChanged)
                .CatchAndLogErrors()
                .DisposedBy(_browserApiHost);

            // Connection events are wired only when this flag is set; the banner is shown at once
            // when the client is already disconnected, because no Disconnected event would fire
            // for that state.
            if (ReplayApp.DEBUG_EnforceJrConnection)
            {
                _jrServiceClient.Connected += OnJrServiceClientConnected;
                _jrServiceClient.Disconnected += OnJrServiceClientDisconnected;
                if (!_jrServiceClient.IsConnected)
                {
                    ShowDisconnectedForm();
                }
            }

           
            // Readiness is signalled only after all subscriptions above are in place.
            SetIsReady();
            // Take(1) limits callers to one exit reason even if Close were to push more.
            return _onClosed.Take(1);
        }

        /// <summary>
        /// Changes only the reason; the session stays open until something calls Close.
        /// </summary>
        public void Reset()
        {
            this.ExitReason = ExitType.Reset;
        }

        private void SetIsReady()
        {
            _isReady.OnNext(default(Unit));
        }

        /// <summary>
        /// The else branch runs both on unlock and whenever the enforce flag is off. Blackout and
        /// restore run at once on the calling thread, while the screen-mode change runs on the task
        /// pool, so they do not wait for each other.
        /// </summary>
        private void OnLockStatusChanged(LockDownStatus status)
        {
            if (status.IsLocked && ReplayApp.DEBUG_EnforceOsLockdowns)
            {
                Logger.LogInfo($"Activating screen lockdowns");
                // MakeReliable wraps MakeFullScreen and logs each failure; LastOrDefaultAsync
                // waits for its final value, and only then is topmost set, to true unless
                // FEATURE_EnableAltTab is on.
                Logger.CatchAndLogErrors(Rxn.On(TaskPoolScheduler.Default,
                    () =>
                    {
                        return Logger.CatchAndLogErrors(Rxn.MakeReliable(
                                () => _host.MakeFullScreen(),
                                (e) => Logger.LogDebug($"WARNING: Could not enter fullscreen. Retrying"))
                            .LastOrDefaultAsync()
                            .Do(_ => _host.SetTopMost(ReplayApp.FEATURE_EnableAltTab ? false : true)));
                    }
                ));
                _host.BlackoutOtherScreens();
            }
            else
            {
                Logger.LogInfo($"Removing screen lockdowns");
                // Mirrors the lock branch with MakeNormalScreen; the topmost value follows the
                // same rule, so leaving lockdown does not clear topmost when alt-tab is disabled.
                Logger.CatchAndLogErrors(Rxn.On(TaskPoolScheduler.Default,
                   () =>
                   {
                       return Logger.CatchAndLogErrors(Rxn.MakeReliable(
                               () => _host.MakeNormalScreen(),
                               (e) => Logger.LogDebug($"WANRING: Could not enter normalscreen. Retrying"))
                           .LastOrDefaultAsync()
                           .Do(_ => _host.SetTopMost(ReplayApp.FEATURE_EnableAltTab ? false : true)));
                   }
                ));
               _host.RestoreFromBlackout();
            }
        }

        /// <summary>
        /// Hiding is marshalled onto the UI thread by name, because Connected may be raised on
        /// another thread.
        /// </summary>
        void OnJrServiceClientConnected(object sender, EventArgs e)
        {
            Logger.CatchAndLogErrors(_uiThread.InvokeOnUiThread("HideDisconnection", HideDisconnectedForm));
        }

        void OnJrServiceClientDisconnected(object sender, EventArgs e)
        {
            ShowDisconnectedForm();
        }

        /// <summary>
        /// Returns true when the key was consumed. In debug mode the F-keys are handled in the
        /// first switch, but only F6 also appears in the second, so F5, F7 to F12 act and still
        /// return false through the default branch, and Ctrl+F6 both clears the cache and reaches
        /// the export branch.
        /// </summary>
        public bool HandleKeyPress(KeyCombination keyData)
        {
            if (keyData?.KeyCode == null)
            {
                return false;
            }

            if (ReplayApp.DEBUG_EnableDEBUGMODE)
            {
                switch (keyData?.KeyCode)
                {
                    // F5 reloads the page without clearing anything.
                    case Domain.Interfaces.Common.KeyCode.F5:
                        {
                            ShowNotification("Reloading page");
                            _browserApiHost.Reload();
                            break;
                        }
                    case Domain.Interfaces.Common.KeyCode.F6:
                        {
                            Logger.CatchAndLogErrors(_browserApiHost.ClearCache(""));
                            ShowNotification("Cleared Cache");
                            break;
                        }
                    // F8 is routed to the network handler with the others but matches no case
                    // there, so it has no effect.
                    case Domain.Interfaces.Common.KeyCode.F7:
                    case Domain.Interfaces.Common.KeyCode.F8:
                    case Domain.Interfaces.Common.KeyCode.F10:
                    case Domain.Interfaces.Common.KeyCode.F11:
                        {
                            HandleNetworkDebugCommandsIf(keyData?.KeyCode);
                            break;
                        }
                    case Domain.Interfaces.Common.KeyCode.F9:
                        {
                            // Flips the global dark mode flag, shows which state is now active,
                            // then reloads the page.
                            ReplayApp.FEATURE_DarkMode = !ReplayApp.FEATURE_DarkMode;
                            Logger.CatchAndLogErrors(_browserApiHost.ExecuteScript($"showNotification('Dark mode {(ReplayApp.FEATURE_DarkMode ? "activated" : "disabled")}')"));
                            _browserApiHost.Reload();
                            break;
                        }
                    case Domain.Interfaces.Common.KeyCode.F12:
                        {
                            _browserApiHost.ShowDevTools();
                            ShowNotification("Devtools started");
                            break;
                        }

                }
            }

            switch (keyData?.KeyCode)
            {
                case Domain.Interfaces.Common.KeyCode.KeyQ:
                    {
                        // Compared with ==, so only Control exactly, without other modifiers,
                        // opens the admin dialog.
                        if (keyData.Modifiers == KeyModifiers.Control) // ctrl prefix required
                        {
                            ExecuteAdminAction();
                        }
                        break;
                    }
                case Domain.Interfaces.Common.KeyCode.KeyI:
                    {
                        if (ReplayApp.FEATURE_EnableImportProfile && keyData.Modifiers == KeyModifiers.Alt)
                        {
                            // While locked the key is still reported as consumed, but nothing is
                            // done.
                            if (!this.IsUnlocked)
                            {
                                Logger.LogDebug("Not unlocked yet");
                                return true;
                            }

                            ImportProfile();
                        }
                        break;
                    }
                case Domain.Interfaces.Common.KeyCode.KeyO:
                    {
                        // Ctrl+O opens the discovery address built by _zoomHack, unless the brand
                        // turns off server switching for this host.
                        if (ReplayApp.FEATURE_EnableCtrlO && keyData.Modifiers == KeyModifiers.Control && !Brand.DisableSwitchServerLogic(_browserApiHost))
                        {
                            Logger.CatchAndLogErrors(_browserApiHost.NavigateTo(_zoomHack.NavigateToDiscovery()));
                        }
                        break;
                    }
                case Domain.Interfaces.Common.KeyCode.F6:
                    {
                        if (ReplayApp.FEATURE_EnableExportProfile && keyData.Modifiers == KeyModifiers.Control)
                        {
                            // When unlocked this branch only writes a log line; the key is
                            // consumed either way.
                            if (!this.IsUnlocked)
                            {
                                Logger.LogDebug("Not unlocked yet");
                                return true;
                            }

                            Logger.LogInfo("Feature export is currently broken");
                        }
                        break;
                    }
                default:
                    {
                        // Every key not listed in this switch is reported back as not consumed.
                        return false; // did not consume
                    }
            }
            return true;
        }


        
        /// <summary>
        /// F10 and F11 each flip one mode and clear the other flag, so offline and throttling are
        /// never both set by them; F7 turns the random mode on or off.
        /// </summary>
        void HandleNetworkDebugCommandsIf(Domain.Interfaces.Common.KeyCode? key)
        {
            switch (key)
            {
                case Domain.Interfaces.Common.KeyCode.F7:
                    {
                        _dodgy = !_dodgy;
                        if (_dodgy)
                        {
                            ShowNotification("Dodgy internet active");
                            // Each tick draws r from 0 to 49: r 7 goes offline, 15 applies the
                            // first throttle preset, 25 applies the second, 32 restores full
                            // speed, and any r from 35 to 49 (15 of 50 values) leaves the current
                            // state unchanged.
                            _dodgyInternet = Rxn.Then(TimeSpan.FromSeconds(5), true)
                                .Do(tick =>
                                {
                                    var r = _dodgyR.Next(0, 50);
                                    if (r < 10)
                                    {
                                        _throttling = false;
                                        _offline = true;
                                        // _offline was set to true just above, so this call takes
                                        // the connection offline with zero throttle values.
                                        _browserApiHost.SetNetworkThrottling(_offline, 0, 0, 0);
                                        ShowNotification("Disconnected from internet')");
                                    }
                                    else if (r < 20)
                                    {
                                        _throttling = true;
                                        _offline = false;
                                        _browserApiHost.SetNetworkThrottling(false, 500, 100, 5);
                                        ShowNotification("Throttling connection, slow network mode active");
                                    }
                                    else if (r < 30)
                                    {
                                        _throttling = true;
                                        _offline = false;
                                        _browserApiHost.SetNetworkThrottling(false, 700, 50, 2);
                                        ShowNotification("Throttling connection, super slow network mode active");
                                    }
                                    else if (r < 35)
                                    {
                                        _throttling = false;
                                        _offline = false;
                                        _browserApiHost.SetNetworkThrottling(false, 0, 0, 0);
                                        ShowNotification("Connected to internet");
                                    }
                                }).CatchAndLogErrors();
                        }
                        else
                        {
                            _offline = false;
                            _throttling = false;
                            // Ends the random ticks; both flags are cleared first so the following
                            // call restores a normal connection.
                            _dodgyInternet?.Dispose();
                            ShowNotification("Dodgy internet disabled");
                            _browserApiHost.SetNetworkThrottling(_offline, 0, 0, 0);
                        }
                        break;
                    }
                case Domain.Interfaces.Common.KeyCode.F10:
                    {
                        // Turning throttling on also clears offline, so the throttle preset
                        // applies to a live connection.
                        _throttling = !_throttling;
                        _offline = false;
                        if (_throttling)
                        {
                            _browserApiHost.SetNetworkThrottling(false, 500, 100, 5);
                            ShowNotification("Throttling connection, slow network mode active");
                        }
                        else
                        {
                            _browserApiHost.SetNetworkThrottling(false, 0, 0, 0);
                            ShowNotification("Throttle connection disabled");
                        }
                        break;
                    }
                case Domain.Interfaces.Common.KeyCode.F11:
                    {
                        // Going offline or back online always drops any throttling.
                        _offline = !_offline;
                        _throttling = false;
                        _browserApiHost.SetNetworkThrottling(_offline, 0, 0, 0);
                        if (_offline)
                            ShowNotification("Disconnected from internet");
                        else
                            ShowNotification("Connected to internet");
                        break;
                    }
            }
        }


        /// <summary>
        /// Builds the notification script from msg and runs it in the page; callers ignore the
        /// returned handle.
        /// </summary>
        private IDisposable ShowNotification(string msg)
        {
            return Logger.CatchAndLogErrors(_browserApiHost.ExecuteScript(BrowserFormNotificationApi.ShowNotificationScript(msg)));
        }


        /// <summary>
        /// Blank input is dropped before decryption; otherwise the text is AES-decrypted,
        /// SHA-hashed and looked up in the map, and a miss only logs. Actions run inside a lock on
        /// _uiFormFactory, so at most one action from this path runs at a time.
        /// </summary>
        private void ExecuteAdminAction()
        {
            Logger.CatchAndLogErrors(_uiFormFactory.ShowAdminActionDialog()
            .Where(userTyped => !userTyped.Password.IsNullOrWhitespace())
            .SelectMany(userTyped => _passwordService.DecryptAes(userTyped.Password).SelectMany(p => _passwordService.GetShaHash(p)))
            .Do(hashedPassword =>
            {
                lock (_uiFormFactory)
                {
                    if (_passwordToAdminActionMap
                        .TryGetValue(hashedPassword, out var action))
                    {
                        action();
                    }
                    else
                    {
                        Logger.LogDebug("No password matched");
                    }
                }
            }));
        }

        /// <summary>
        /// Only an OK answer clears the cache; the reload is started from inside the clear-cache
        /// result, so it runs after the cache was cleared, and Reload is passed true.
        /// </summary>
        private void AdminAction_ResetData()
        {
            Logger.CatchAndLogErrors(Rxnx.IIf(_dialogFactory.ShowQuestion(_appConsts.BrowserForm_ResetDialog_Text, _appConsts.BrowserForm_ResetDialog_Caption),
                r => r == AppDialogResult.OK,
                _ =>
                {
                    Logger.LogInfo("Resetting browser data", "WARNING");
                    Logger.CatchAndLogErrors(_browserApiHost.Browser.ClearCache(null).Select(__ =>
                    {
                        Logger.LogDebug("Reloading", "ResetData");
                        return _browserApiHost.Browser.Reload(true);
                    }));
                }
                ));
        }

        /// <summary>
        /// Confirmed exits end with ExitType.Normal; any other answer leaves the session open.
        /// </summary>
        public void AdminAction_Exit()
        {
            Logger.CatchAndLogErrors(Rxnx.IIf(_dialogFactory.ShowQuestion(_appConsts.BrowserForm_ExitDialog_Text, _appConsts.BrowserForm_ExitDialog_Caption),
                r => r == AppDialogResult.OK,
                _ =>
                {
                    Logger.LogInfo("Normal Exit");
                    ExitReason = ExitType.Normal;
                    Close();
                }
                ));
        }

        private void AdminAction_BEK()
        {
            // A key is generated and logged only while the current address contains the index page
            // path.
            if (_browserApiHost.Browser.Address.Value().BasicallyContains(_appConsts.IndexHtml))
            {
                Logger.CatchAndLogErrors(_bekGenerator.GenerateBEK()
                .Do(bek => Logger.LogInfo($"BEK: {bek}")));
            }
        }

        private void AdminAction_ShareLogs()
        {
            // true selects the debug log export; ShareDebugTaps passes false for the same flow.
            ShowLogExporterFor(true);
        }

        private void AdminAction_ShareDebugTaps()
        {
            ShowLogExporterFor(false);
        }

        /// <summary>
        /// After the export, an alert tells the user a safe exit follows, and once the alert is
        /// acknowledged the session closes with ExitType.Save.
        /// </summary>
        private IDisposable ShowLogExporterFor(bool logType)
        {
            return Logger.CatchAndLogErrors(_exporter.Export(logType)
            .SelectMany(__ =>
                   _dialogFactory.ShowAlert("After extracting debug logs you must now Safe Exit the application.", "SelmeNex")
                   .Do(_ =>
                   {
                       ExitReason = ExitType.Save;
                       Close();
                   })
            ));
        }

        private void AdminAction_AppReview()
        {
            // Same brand gate as Ctrl+O; when it disables switching, this action does nothing.
            if (!Brand.DisableSwitchServerLogic(_browserApiHost))
            {
                Logger.CatchAndLogErrors(_browserApiHost.NavigateTo(Brand.AppReviewUrl));
            }
        }

        private void AdminAction_SelectServer()
        {
            if (!Brand.DisableSwitchServerLogic(_browserApiHost))
            {
                // LogDebug returns the string it logs, and that return value is used as the
                // navigation target.
                Logger.CatchAndLogErrors(_browserApiHost.NavigateTo(Logger.LogDebug(_appConsts.IndexHtml + "?pages=server", "SelectServer")));
            }
        }


        /// <summary>
        /// Uses the same question text as a normal exit but ends with ExitType.Save.
        /// </summary>
        void AdminAction_SafeExit()
        {
            Logger.CatchAndLogErrors(Rxnx.IIf(_dialogFactory.ShowQuestion(_appConsts.BrowserForm_ExitDialog_Text, _appConsts.BrowserForm_ExitDialog_Caption),
                r => r == AppDialogResult.OK,
                _ =>
                {
                    Logger.LogInfo("Safe Exiting");
                    ExitReason = ExitType.Save;
                    Close();
                }
                ));
        }

        void AdminAction_Config()
        {
            try
            {
                // Clears the stored start URL and startup path; navigation to the configure page
                // still happens if Modify throws.
                _appConfigManager.Modify(config =>
                {
                    config.StartUrl = null;
                    config.StartupPath = null;
                });
            }
            catch
            {

            }
            Logger.CatchAndLogErrors(_browserApiHost.NavigateTo(_appConsts.IndexHtml + "?pages=mconfigure"));
        }

        /// <summary>
        /// Only sets the flag; nothing else changes until an import or export key is pressed.
        /// </summary>
        void AdminAction_Unlock()
        {
            this.IsUnlocked = true;
        }

        void AdminAction_Lock()
        {
            this.IsUnlocked = false;
        }

        void AdminAction_Extract()
        {
            // With the feature off this password does nothing; with it on, OK from the extract
            // dialog ends the session with ExitType.Save.
            if (ReplayApp.FEATURE_EnableExportStudentResponse)
            {
                Logger.CatchAndLogErrors(Rxnx.IIf(_uiFormFactory.ShowExtractStudentResponseDialog(),
                r => r == AppDialogResult.OK,
                _ =>
                {
                    Logger.LogInfo("Safe Exiting");
                    ExitReason = ExitType.Save;
                    Close();
                }));
            }
        }

        void ImportProfile()
        {
            // Checked again here, so the lock also applies if ImportProfile is reached without
            // HandleKeyPress.
            if (!this.IsUnlocked)
            {
                Logger.LogDebug("Not unlocked yet");
                return;
            }
            Logger.CatchAndLogErrors(Rxnx.IIf(_uiFormFactory.ShowImportProfileDialog(),
                r => r == AppDialogResult.OK,
                _ =>
                {
                    // A confirmed import ends the session with ExitType.Restart.
                    ExitReason = ExitType.Restart;
                    Close();
                }));
        }

        void ShowDisconnectedForm()
        {
            // OK on the banner closes the session as a normal exit; the stored handle lets
            // HideDisconnectedForm close the banner when the client reconnects.
            _disposeToCloseDisconnectionForm = Logger.CatchAndLogErrors(Rxnx.IIf(_uiFormFactory.ShowDisconnectedBanner(),
                r => r == AppDialogResult.OK,
                (r) =>
                {
                    ExitReason = ExitType.Normal;
                    Close();
                }));
        }

        void HideDisconnectedForm()
        {
            // Nulling after disposal makes a second hide a no-op.
            _disposeToCloseDisconnectionForm?.Dispose();
            _disposeToCloseDisconnectionForm = null;
        }

        public void Dispose()
        {
            // Removing handlers that were never added has no effect in C#, so this is also
            // harmless when DEBUG_EnforceJrConnection was off or Start never ran.
            _keySub?.Dispose();
            _jrServiceClient.Connected -= OnJrServiceClientConnected;
            _jrServiceClient.Disconnected -= OnJrServiceClientDisconnected;
        }

        public void Close()
        {
            // Disposing first stops further key presses and connection events from running actions
            // while the close is emitted.
            Dispose();
            // The emit runs through the current-thread scheduler; once _onClosed has completed,
            // any later Close pushes nothing more to subscribers.
            CurrentThreadScheduler.Instance.Run(() =>
            {
                _onClosed.OnNext(ExitReason);
                _onClosed.OnCompleted();
            });
        }
    }
}
