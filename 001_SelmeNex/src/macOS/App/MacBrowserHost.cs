/*
 * Hosts the browser in the macOS main window and runs its lockdown: it finds and styles the native
 * window, switches it between fullscreen and normal mode, covers other monitors with black windows
 * and keeps the display awake. MakeFullScreen and MakeNormalScreen push a DisaplayTask onto a
 * subject. The pipeline started by StartWatchingForDisplayChanges handles these tasks one at a
 * time on its own thread, runs FullScreen or NormalScreen with retries, and then completes the
 * task. FullScreen and NormalScreen hook the window's fullscreen events, call the static toggles
 * on the UI thread and fail after five seconds. MainWindow, AppWindow and the mode flags are
 * static, so instances and static handlers share them, and the static toggles lock on MainWindow,
 * which DiscoverMainWindowAndStyle must have set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using AppKit;
using CoreFoundation;
using Eto.Drawing;
using Eto.Mac;
using Foundation;
using Rxns;
using SelmeNex.App.Interfaces;
using SelmeNex.Domain.Interfaces;
using SelmeNex.macOS.App;
using SelmeNex.AppForms.Eto;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Point = Eto.Drawing.Point;
using Size = System.Drawing.Size;
using ObjCRuntime;
using System.Drawing;
using CoreGraphics;


namespace SelmeNex.macOS.App;

public class MacBrowserHost : Xamarin.Forms.Platform.iOS.WkWebViewReplayBrowser, IBrowserHost, IDisposeOnCloseBrowser
{
    /// <summary>
    /// Shared by every instance. DiscoverMainWindowAndStyle sets it once and afterwards returns the
    /// cached window. The static fullscreen toggles also use it as their lock object.
    /// </summary>
    public static NSWindow MainWindow;
    
    private readonly IReplayUIThread _ui;
    private readonly IReplayUIFormFactory _formFactory;
    private readonly IReplayUIDialogFactory _dialogs;
    /// <summary>
    /// Holds the black windows that cover every monitor except the main window's, so a non-empty
    /// list means blackout is active. MakeFullScreen and MakeNormalScreen lock on it so that OnNext
    /// on the mode subject is never called concurrently.
    /// </summary>
    private readonly List<NSWindow> _blackedOutScreens = new();
    private readonly CompositeDisposable _resources = new CompositeDisposable();
    /// <summary>
    /// Set to true when a fullscreen task ends. Cleared when normal mode starts or a dialog becomes
    /// AppWindow. IsForegroundWindow and FullScreenFailSafe both read it.
    /// </summary>
    private static bool _isInFullScreenMode = false;
    /// <summary>
    /// Mode-change requests. They are consumed only once DiscoverMainWindowAndStyle has started the
    /// display-change pipeline, because a plain Subject keeps nothing for later subscribers.
    /// </summary>
    private readonly Subject<DisaplayTask> _screenModeChanger = new();
    private NSRunningApplication _hostedApp;
    /// <summary>
    /// Set by AppSessionChangeNotification. Once it is true, IsForegroundWindow reports true.
    /// Nothing in this class sets it back to false.
    /// </summary>
    private static bool _isUserSessionChanged = false;
    /// <summary>
    /// The style MainWindow gets during setup. Its title bar is then made transparent and hidden.
    /// </summary>
    private static NSWindowStyle NormalWindowStyle = NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable;
    private static NSWindowStyle FullscreenWindowStyle = NSWindowStyle.FullScreenWindow | NSWindowStyle.FullSizeContentView;
    private readonly IReplayAppConsts _replayConsts;
    private readonly IProcessReaper _reaper;
    /// <summary>
    /// A ReplaySubject of one, so each new subscriber of IsInForeground first receives the latest
    /// foreground value.
    /// </summary>
    internal static ISubject<bool> _foregroundDetector = new ReplaySubject<bool>(1);
    /// <summary>
    /// Each value pushed here makes the pipeline set up in the static constructor call Activate on
    /// the UI thread.
    /// </summary>
    private static ISubject<bool> _windowRecaptures = new Subject<bool>();
    /// <summary>
    /// Keeps the single local pressure-event monitor, so that DisableTrackPadPressureEvents
    /// installs it only once.
    /// </summary>
    private static NSObject _pressureMonitor;

    /// <summary>
    /// Calls the IOKit power-management assertion API. StopFromSleeping passes CFString handles for
    /// the assertion type and name.
    /// </summary>
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    public static extern int IOPMAssertionCreateWithName(IntPtr assertionType,
        int assertionLevel, IntPtr assertionName, out int assertionID);

    /// <summary>
    /// Runs once per process. It wires window recaptures to Activate on the UI thread and turns the
    /// integrity bypass on at start. MakeMainWindowFullScreen clears the bypass again.
    /// </summary>
    static MacBrowserHost()
    {
        var ui = new MacScheduler();
        Logger.CatchAndLogErrors(_windowRecaptures.SelectMany(_ => ui.InvokeOnUiThread("LS", () =>
        {
            Activate();
        })));
        ReplayLockdownIntegrityManager.TemporaryByPass = true;
    }

    public static NSWindow AppWindow { get; set; }

    public ReplayComponentType ShutdownSequence => ReplayComponentType.AppUI;

    /// <summary>
    /// Starts window discovery at once. Errors from the returned observable are logged, not thrown.
    /// </summary>
    public MacBrowserHost(
        ReplayWebView webView, 
        IReplayAppConsts replayConsts,
        IReplayUIFormFactory formFactory,
        IReplayUIDialogFactory dialogs,
        IReplayUIThread ui,
        IProcessReaper reaper) : base(webView, replayConsts, dialogs)
    {
        _replayConsts = replayConsts;
        _ui = ui;
        _formFactory = formFactory;
        _dialogs = dialogs;
        _reaper = reaper;
        Logger.CatchAndLogErrors(DiscoverMainWindowAndStyle());
    }

    /// <summary>
    /// Returns the cached window when one exists. In that case nothing runs on the UI thread and
    /// this instance starts no display pipeline of its own. Otherwise the UI thread takes the app's
    /// first window and sizes it from the constants. It then applies the lockdown styling, starts
    /// the display-change pipeline and hands the window to both factories.
    /// </summary>
    public IObservable<NSWindow> DiscoverMainWindowAndStyle()
    {
        if (MainWindow != null) return MainWindow.ToObservable();
        Logger.LogDebug($"Attempting to lookup MacOS native window");
        return _ui.InvokeOnUiThread("GetMainNSWindow", () =>
        {
            try
            {
                // The first window of the shared application is taken as the main window. If that
                // throws, for example because the list is empty, the code calls NSApplication.Init
                // and tries once more. A second failure errors the observable.
                MainWindow = NSApplication.SharedApplication.DangerousWindows[0];
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to init with",e);
                NSApplication.Init();
                MainWindow = NSApplication.SharedApplication.DangerousWindows[0];
            }
            MainWindow.Title = "Secure Exam Client";
            // The window is framed at the origin and then centred. Constants of 1024 by 768, for
            // example, give a centred 1024×768 window.
            MainWindow.SetFrame(new CoreGraphics.CGRect(0, 0, _replayConsts.Width, _replayConsts.Height), false);
            MainWindow.Center();
            MainWindow.AnimationBehavior = NSWindowAnimationBehavior.None;
            Logger.LogDebug($"Viewport ({MainWindow.Frame.X},{MainWindow.Frame.Y}, {MainWindow.Frame.Width}x{MainWindow.Frame.Height}))");
            SetMainWindowPropertiesToAllowLockdownsToFunction();
            // Tied to _resources, so Dispose tears the pipeline down.
            StartWatchingForDisplayChanges().DisposedBy(_resources);
            _formFactory.SetMainWindow(MainWindow);
            _dialogs.SetMainWindow(MainWindow);
            return MainWindow;
        });
    }

    /// <summary>
    /// Registers an appearance observer and applies the normal style with a hidden, transparent
    /// title. The close and zoom buttons are hidden and the minimise button stays. The window joins
    /// all spaces and may be a fullscreen primary window. The method also resets the presentation
    /// options, registers for session changes and clears the window delegate.
    /// </summary>
    private void SetMainWindowPropertiesToAllowLockdownsToFunction()
    {
        Logger.LogDebug("style change detector");
        // With the Initial option the callback runs once at registration as well as on every later
        // change. The observer is disposed together with _resources.
        MainWindow.AddObserver("effectiveAppearance", NSKeyValueObservingOptions.New | NSKeyValueObservingOptions.Initial, change =>
        {
            Logger.LogInfo("saw style change");
            if (MainWindow.StyleMask.HasFlag(NSWindowStyle.Titled))
            {
                Logger.LogInfo("title has appeared!");
            }
        }).DisposedBy(_resources);
        MainWindow.StyleMask = NormalWindowStyle;
        MainWindow.TitlebarAppearsTransparent = true;
        MainWindow.TitleVisibility = NSWindowTitleVisibility.Hidden;
        MainWindow.Toolbar = null;
        MainWindow.MakeKeyAndOrderFront(NSObject.ChangeNewKey);
        MainWindow.OrderFrontRegardless();
        MainWindow.StandardWindowButton(NSWindowButton.CloseButton).Hidden = true;
        MainWindow.StandardWindowButton(NSWindowButton.MiniaturizeButton).Hidden = false;
        MainWindow.StandardWindowButton(NSWindowButton.ZoomButton).Hidden = true;
        if (!ReplayApp.DEBUG_EnableDEBUGMODE)
        {
            // With sharing set to None, other processes cannot read the window's contents, for
            // example for screen capture. Debug mode leaves sharing on.
            MainWindow.SharingType = NSWindowSharingType.None;
        }

        MainWindow.CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces
            | NSWindowCollectionBehavior.FullScreenPrimary
            | NSWindowCollectionBehavior.FullScreenAuxiliary
            | NSWindowCollectionBehavior.FullScreenDisallowsTiling;
        NSApplication.SharedApplication.PresentationOptions = NSApplicationPresentationOptions.Default;
        AddUserSessionChangeNotificationObserver();
        RecaptureFullScreenRegardlessIfEnabled(MainWindow);
        // Every 30 seconds the title visibility is set to hidden again, always on the UI thread.
        Logger.CatchAndLogErrors(Rxn.Then(TimeSpan.FromSeconds(30), repeat:true).Do(_ =>
        {
            Logger.CatchAndLogErrors(_ui.InvokeOnUiThread("styling title", () =>
            {
                MainWindow.TitleVisibility = NSWindowTitleVisibility.Hidden;
            }));
        }));
        Logger.LogDebug("Applied window customisations for lockdowns", this);
    }

    public void AddUserSessionChangeNotificationObserver()
    {
        // AppSessionChangeNotification is called each time the workspace reports that this user
        // session has become active.
        NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(NSWorkspace.SessionDidBecomeActiveNotification, AppSessionChangeNotification);
    }

    public void AppSessionChangeNotification(NSNotification notification)
    {
        Logger.LogDebug("Appsession changed");
        _isUserSessionChanged = true;
    }

    /// <summary>
    /// Foreground changes pass through BufferFirstLast with a 0.1-second window and are logged.
    /// When a change is false and the bypass is off, the main window is forced back into fullscreen
    /// on the UI thread. Every value that goes out is replaced by IsForegroundWindow as read at
    /// that moment.
    /// </summary>
    public IObservable<bool> IsInForeground()
    {
        return _foregroundDetector.BufferFirstLast(TimeSpan.FromSeconds(0.1))
            .Do(change=>Logger.LogDebug($"{change}",$"FOREGROUND")).If(c=> !c && !ReplayLockdownIntegrityManager.TemporaryByPass, 
            c=>Logger.CatchAndLogErrors(_ui.InvokeOnUiThread("LSS",()=>MakeMainWindowFullScreen(true)))).Select(i=>IsForegroundWindow);
    }

    /// <summary>
    /// With the mismatch check off, the platform binding does not throw when C# fullscreen events
    /// are attached to the window. Clearing WeakDelegate drops the window's current delegate.
    /// </summary>
    private void RecaptureFullScreenRegardlessIfEnabled(NSWindow window)
    {
        NSApplication.CheckForEventAndDelegateMismatches = false;
        window.WeakDelegate = null;
    }

    /// <summary>
    /// Returns the task's OnComplete. It emits after the pipeline's finally step, whether the
    /// fullscreen attempts succeeded or gave up.
    /// </summary>
    public IObservable<Unit> MakeFullScreen()
    {
        lock (_blackedOutScreens)
        {
            var task = new DisaplayTask(isFullScreen:true);
            _screenModeChanger.OnNext(task);
            return task.OnComplete;
        }
        
    }

    /// <summary>
    /// A cold observable. Each subscription is one attempt: it hooks the window events, starts a
    /// five-second timer, toggles on the UI thread and starts the reaper. It succeeds on
    /// DidEnterFullScreen, or when the timer finds the fullscreen flag set. It fails on timeout, on
    /// DidFailToEnterFullScreen or on an exception. While the attempt runs, DidExitFullScreen calls
    /// FullScreenFailSafe.
    /// </summary>
    public IObservable<Unit> FullScreen()
    {
        return Rxn.Create(o =>
        {
            // The handlers are declared as null first so the closures can refer to each other and
            // to the timer. Both success and fail unhook all three window events, so handlers do
            // not build up across retries.
            IDisposable actionTimeout = null;
            Action success = null;
            Action<Exception> fail = null;

            success = new Action(() =>
            {
                actionTimeout.Dispose();
                MainWindow.DidFailToEnterFullScreen -= ManualFullScreenDidFail;
                MainWindow.DidEnterFullScreen -= FullScreenCompleted;
                MainWindow.DidExitFullScreen -= FullScreenFailSafe;
                o.OnNext(Unit.Default);
                o.OnCompleted();
            });
            
            fail = e =>
            {
                actionTimeout.Dispose();
                MainWindow.DidFailToEnterFullScreen -= ManualFullScreenDidFail;
                MainWindow.DidEnterFullScreen -= FullScreenCompleted;
                MainWindow.DidExitFullScreen -= FullScreenFailSafe;
                o.OnError(e);
            };
            
            try
            {
                // The timer starts before the UI call is queued, so the five seconds count from
                // scheduling. The flag check lets a missed DidEnterFullScreen still count as
                // success.
                actionTimeout = Observable.Timer(TimeSpan.FromSeconds(5)).Do(_ =>
                {
                    if (MainWindow.StyleMask.HasFlag(NSWindowStyle.FullScreenWindow))
                    {
                        success.Invoke();
                        return;
                    }
                    
                    fail.Invoke(new Exception("Failed to enter fullscreen in 5 sec"));
                }).Subscribe(_ => {}, fail);
                
                _ui.InvokeOnUiThread("FullScreenToggle", () =>
                {
                    try
                    {
                        NSApplication.CheckForEventAndDelegateMismatches = false;
                        MainWindow.DidFailToEnterFullScreen += ManualFullScreenDidFail;
                        MainWindow.DidEnterFullScreen += FullScreenCompleted;
                        MainWindow.DidExitFullScreen += FullScreenFailSafe;
                        
                        MakeMainWindowFullScreen();
                        // The reaper starts right after the toggle. NormalScreen stops it.
                        _reaper.Start();
                    }
                    catch (Exception e)
                    {
                        fail.Invoke(e);
                    }
                }).Subscribe(_=>{}, fail);
            }
            catch (Exception e)
            {
                o.OnError(e);
            }

            // If the window is already fullscreen, this counts as success. Otherwise it tries the
            // toggle again and still fails the attempt, so MakeReliable makes a fresh attempt.
            void ManualFullScreenDidFail(object sender, EventArgs e)
            {
                Logger.CatchAndLogErrors(Rxn.Create(() =>
                {
                    actionTimeout.Dispose();
                    if (MainWindow.StyleMask.HasFlag(NSWindowStyle.FullScreenWindow))
                    {
                        Logger.LogDebug("Already fullscreen, bypassing");
                        success();
                        return;
                    }
                    MakeMainWindowFullScreen();
                    fail(new Exception("Failed to enter fullscreen due to error"));
                }));
            }
            
            void FullScreenCompleted(object sender, EventArgs e)
            {
                Logger.CatchAndLogErrors(Rxn.Create(() =>
                {
                    success();
                }));
            }
            
            // Unsubscribing only cancels the timeout. The window handlers are removed by success
            // or fail.
            return Disposable.Create(() =>
            {
                actionTimeout.Dispose();
            });
        });
    }

    /// <summary>
    /// Turns the integrity bypass on before queuing the task. This stops IsInForeground from
    /// forcing fullscreen while the window leaves it.
    /// </summary>
    public IObservable<Unit> MakeNormalScreen()
    {
        lock (_blackedOutScreens)
        {
            ReplayLockdownIntegrityManager.TemporaryByPass = true;
            var task = new DisaplayTask(isFullScreen:false);
            _screenModeChanger.OnNext(task);
            return task.OnComplete;
        }
    }

    /// <summary>
    /// Mirrors FullScreen for leaving fullscreen. The difference is that the five-second timer
    /// fails without checking the flag. The reaper is stopped right after the UI call is scheduled,
    /// without waiting for it to run.
    /// </summary>
    public IObservable<Unit> NormalScreen()
    {
        return Rxn.Create(o =>
        {
            IDisposable actionTimeout = null;
            Action success = null;
            Action<Exception> fail = null;
            success = new Action(() =>
            {
                actionTimeout.Dispose();
                MainWindow.DidFailToExitFullScreen -= ManualNormalScreenDidFail;
                MainWindow.DidExitFullScreen -= NormalScreenCompleted;
                o.OnNext(Unit.Default);
                o.OnCompleted();
            });

            fail = e =>
            {
                actionTimeout.Dispose();
                MainWindow.DidFailToExitFullScreen -= ManualNormalScreenDidFail;
                MainWindow.DidExitFullScreen -= NormalScreenCompleted;
                o.OnError(e);
            };
            
            try
            {
                actionTimeout = Observable.Timer(TimeSpan.FromSeconds(5)).Do(_ =>
                {
                    fail(new Exception("Failed to enter normalscreen in 5 sec"));
                }).Subscribe(_ => {}, o.OnError);
                
                _ui.InvokeOnUiThread("NormalScreenToggle", () =>
                {
                    try
                    {
                        // Attached before the toggle so they see this toggle's events.
                        MainWindow.DidFailToExitFullScreen += ManualNormalScreenDidFail;
                        MainWindow.DidExitFullScreen += NormalScreenCompleted;
                        // True means the window was already out of fullscreen. No exit event will
                        // come, so success is reported here.
                        if (MakeMainWindowNormalScreen())
                        {
                            success();
                        }
                    }
                    catch (Exception e)
                    {
                        fail(e);
                    }
                }).Subscribe(_=>{}, fail);
                _reaper.Stop();
            }
            catch (Exception e)
            {
                fail(e);
            }
            
            // If the fullscreen flag has already gone, this counts as success. Otherwise the
            // attempt fails so it can be retried.
            void ManualNormalScreenDidFail(object sender, EventArgs e)
            {
                Logger.CatchAndLogErrors(Rxn.Create(() =>
                {
                    if (!MainWindow.StyleMask.HasFlag(NSWindowStyle.FullScreenWindow))
                    {
                        Logger.LogDebug("Already normalscreen, bypassing");
                        success();
                        return;
                    }
                    fail(new Exception("Failed to enter normalscreen due to error"));
                }));
            }
            
            void NormalScreenCompleted(object sender, EventArgs e)
            {
                Logger.CatchAndLogErrors(Rxn.Create(() =>
                {
                    success();
                }));
            }
            return Disposable.Create(() =>
            {
                actionTimeout?.Dispose();
            });
        });
    }

    /// <summary>
    /// Sets alpha to 0.01, which leaves the window nearly invisible without closing it. Emits one
    /// Unit after the UI thread has run the change.
    /// </summary>
    public IObservable<Unit> BlackoutScreen()
    {
        return _ui.InvokeOnUiThread("BlackoutReplay", () =>
        {
            MainWindow.AlphaValue = (nfloat)0.01;
        }).Select(_=>new Unit());
    }

    /// <summary>
    /// Every 29 seconds it creates a new assertion under the same name, and assertionID keeps only
    /// the latest ID. Disposing the result ends the timer.
    /// </summary>
    public IDisposable StopFromSleeping()
    {
        var noDisplaySleepAssert = new CFString("NoDisplaySleepAssertion");
        var stopSleepAction = new CFString("Watching Clip");
        var assertionID = 0;
        return Logger.CatchAndLogErrors(Rxn.Then(TimeSpan.FromSeconds(29), repeat:true).Do(_ => IOPMAssertionCreateWithName(noDisplaySleepAssert.Handle,
            0xFF, stopSleepAction.Handle, out assertionID)));
    }
    
    /// <summary>
    /// In fullscreen mode with no session change seen, this is true only if the dialog window, or
    /// the main window when there is no dialog, is the key window. In every other state it is true,
    /// including while MakeAppWindow has cleared the mode flag.
    /// </summary>
    public bool IsForegroundWindow
    {
        get
        {
            if (_isInFullScreenMode && !_isUserSessionChanged)
            {
                return AppWindow?.IsKeyWindow ?? MainWindow.IsKeyWindow;
            }

            return true;
        }
        
    }

    private bool ReActivateFulLScreenIf()
    {
        Activate();
        return true;
    }

    /// <summary>
    /// Commands are observed on a dedicated thread. A new command's Wait blocks that thread until
    /// the previous command's finally step releases the semaphore. Requests are therefore applied
    /// strictly in order, and the UI thread never blocks. Select returns each retried inner
    /// observable and SelectMany subscribes to it.
    /// </summary>
    private IDisposable StartWatchingForDisplayChanges()
    {
        var displayScheduler = new EventLoopScheduler(e => new Thread(e)
        {
            Name = "DisplayModeChanger"
        });
        var displayChangeLock = new SemaphoreSlim(1);
        return Logger.CatchAndLogErrors(_screenModeChanger.ObserveOn(displayScheduler).Select(cmd =>
        {
            displayChangeLock.Wait();
            Logger.LogDebug("Making a change to display settings");
            if (cmd.IsFullScreen)
            {
                return Rxn.MakeReliable(() => FullScreen(), e=>
                {
                    Logger.LogDebug($"Retrying fullscreen {e}");
                }).FinallyR(() =>
                {
                    Logger.LogDebug("done setting fullscreen");
                    // Set in the finally step, so the flag becomes true whether the attempts ended
                    // in success or in error.
                    _isInFullScreenMode = true;
                    displayChangeLock.Release();
                    cmd.Done();
                });
            }
            // Cleared before the normal-screen attempt, so FullScreenFailSafe does not pull the
            // window back while it leaves fullscreen.
            _isInFullScreenMode = false;
            return Rxn.MakeReliable(() => NormalScreen(), e=>
            {
                Logger.LogDebug($"Retrying normalscreen {e}");
            }).FinallyR(() =>
            {
                Logger.LogDebug("done setting normalscreen");
                displayChangeLock.Release();
                cmd.Done();
            });
        }).SelectMany(s => Rxn.MakeReliable(() => s, e =>
        {
            Logger.LogDebug($"Failed to set mode: {e}");
        })).PublishLast().RefCount());
    }

    /// <summary>
    /// Disposing _resources stops the display pipeline and the appearance observer before the base
    /// browser is disposed.
    /// </summary>
    public override void Dispose()
    {
        _resources.Dispose();
        _resources.Clear();
        base.Dispose();
    }
    
    /// <summary>
    /// Raises the window to screen-saver level, turns off the touch bar and pressure events and
    /// locks the presentation options. It then toggles into fullscreen unless the window is already
    /// there and the call is not forced. A second toggle follows whenever the flag is still unset
    /// after the first. Finally it brings up any AppWindow and clears the bypass. It always returns
    /// false, so callers wait for the window events.
    /// </summary>
    public static bool MakeMainWindowFullScreen(bool forceFullscreen=false)
    {
        lock (MainWindow)
        {
            MainWindow.Level = NSWindowLevel.ScreenSaver;
            DisableTouchBar();
            DisableTrackPadPressureEvents();
            RemoveCloseButtonMenuAndLockdownFullScreen(true);

            if (MainWindow.StyleMask.HasFlag(NSWindowStyle.FullScreenWindow))
            {
                if (forceFullscreen)
                {
                    MainWindow.ToggleFullScreen(null);
                }
                else
                {
                    Logger.LogDebug("Already fullscreen, bypassing");
                }
            }
            else
            {
                Logger.LogDebug("togglefullscreen called");
                MainWindow.ToggleFullScreen(null);
            }

            if (!MainWindow.StyleMask.HasFlag(NSWindowStyle.FullScreenWindow))
            {
                Logger.LogDebug("detected double fullscreen call, fixing");
                MainWindow.ToggleFullScreen(null);
            }
            ActiveAppWindowIf();
            // With the bypass off, IsInForeground forces fullscreen again whenever the window
            // loses the foreground.
            ReplayLockdownIntegrityManager.TemporaryByPass = false;
            Logger.LogInfo("Fullscreen ended");
            return false;
        }
    }

    /// <summary>
    /// Runs a shell command through AppleScript that writes the touch bar agent's presentation-mode
    /// default to function keys.
    /// </summary>
    public static void DisableTouchBar()
    {
        Logger.LogDebug("Disable touchbar started");
        var script =
            new NSAppleScript(
                "do shell script \"defaults write com.apple.touchbar.agent PresentationModeGlobal -string functionKeys\"");
        NSDictionary error;
        script.ExecuteAndReturnError(out error);
        Logger.LogDebug("Disable touchbar ended");
    }
    
    public static void DisableTrackPadPressureEvents()
    {
        // Returning null drops pressure events before this app handles them. One monitor is
        // added for the process, however often this is called.
        _pressureMonitor ??= NSEvent.AddLocalMonitorForEventsMatchingMask(NSEventMask.PressureMask, pressureEvent =>
        {
            return null;
        });
    }
    
    /// <summary>
    /// Returns true only when the window is already out of fullscreen. Otherwise it toggles out,
    /// lowers the level to normal, orders the window front, unlocks the presentation options and
    /// the Quit item, and returns false so the caller waits for DidExitFullScreen.
    /// </summary>
    public static bool MakeMainWindowNormalScreen()
    {
        lock (MainWindow)
        {
            if (!MainWindow.StyleMask.HasFlag(NSWindowStyle.FullScreenWindow))
            {
                Logger.LogDebug("Already normalscreen, bypassing");
                return true;
            }
            MainWindow.ToggleFullScreen(null);
            MainWindow.Level = NSWindowLevel.Normal;
            MainWindow.OrderFrontRegardless();
            RemoveCloseButtonMenuAndLockdownFullScreen(false);
            Logger.LogInfo("NormalScreen ended");
            return false;
        }
    }

    /// <summary>
    /// When enabled, it hides the dock and menu bar and disables the Apple menu, process switching,
    /// force quit and hiding. It returns early if there is no menu, or if the app's titled submenu
    /// is missing or empty. Auto-enabling is turned off while locked, so that menu validation
    /// cannot switch Quit back on.
    /// </summary>
    public static void RemoveCloseButtonMenuAndLockdownFullScreen(bool isEnabled)
    {
        NSApplication.SharedApplication.PresentationOptions =
            isEnabled
                ? NSApplicationPresentationOptions.HideDock
                  | NSApplicationPresentationOptions.HideMenuBar
                  | NSApplicationPresentationOptions.DisableAppleMenu
                  | NSApplicationPresentationOptions.DisableProcessSwitching
                  | NSApplicationPresentationOptions.DisableForceQuit
                  | NSApplicationPresentationOptions.DisableHideApplication
                  | NSApplicationPresentationOptions.AutoHideToolbar
                : NSApplicationPresentationOptions.Default;
        if (NSApplication.SharedApplication.Menu == null) return;
        var item = NSApplication.SharedApplication.Menu.ItemWithTitle("Secure Exam Client");
        if (item?.Submenu == null || item.Submenu.Items.Length == 0) return;
        NSApplication.SharedApplication.Menu.AutoEnablesItems = item.Submenu.AutoEnablesItems = !isEnabled;
        foreach (var m in item.Submenu.Items) if (m.Title.Equals("Quit Secure Exam Client")) m.Enabled = !isEnabled;
    }

    /// <summary>
    /// Hooked to DidExitFullScreen only during a FullScreen attempt. It re-enters fullscreen only
    /// when the window has left fullscreen and fullscreen mode is still flagged.
    /// </summary>
    internal static void FullScreenFailSafe(object sender, EventArgs e)
    {
        Logger.LogRaw("Fail-safe triggered", "WARNGING");
        Logger.CatchAndLogErrors(Rxn.Create(() =>
        {
            if (!MainWindow.StyleMask.HasFlag(NSWindowStyle.FullScreenWindow) && _isInFullScreenMode)
            {
                MakeMainWindowFullScreen();
            }
        }));
    }

    /// <summary>
    /// Can be reached both through the sheet-end event and through the dialog factory's close hook.
    /// A second call finds AppWindow null, and the exception it raises is caught and logged.
    /// </summary>
    internal static void ReleaseAppWindow(object sender, EventArgs args)
    {
        try
        {
            Logger.LogDebug("AppWindow closed");
            AppWindow.DidEndSheet -= ReleaseAppWindow;
            AppWindow = null;
            // With the dialog gone, IsForegroundWindow and FullScreenFailSafe track the main
            // window again, in the mode its fullscreen state shows.
            _isInFullScreenMode = MainWindow.StyleMask.HasFlag(NSWindowStyle.FullScreenWindow);
        }
        catch (Exception e)
        {
            Logger.LogError("Failed to release app window", e);
        }
    }

    /// <summary>
    /// Runs on the UI thread. It does nothing while blackout windows already exist. Otherwise it
    /// covers every screen except the one that holds the main window.
    /// </summary>
    public override IDisposable BlackoutOtherScreens()
    {
        return Logger.CatchAndLogErrors(_ui.InvokeOnUiThread("Blackout", () =>
        {
            if (_blackedOutScreens.Count > 0)
            {
                Logger.LogDebug($"Already blacked out, bypassing");
                return;
            }
            var browserMonitor = MainWindow.Screen;
            foreach (var toBlankOut in NSScreen.Screens.Where(screen=>!screen.Equals(browserMonitor)))
            {
                var window = Blackout(toBlankOut);
                _blackedOutScreens.Add(window);
            }
        }));
    }

    /// <summary>
    /// Closes each blackout window and empties the list, so BlackoutOtherScreens can run again.
    /// </summary>
    public override IDisposable RestoreFromBlackout()
    {
        return Logger.CatchAndLogErrors(_ui.InvokeOnUiThread("RestoreBlack", () =>
        {
            _blackedOutScreens.ForEach(m => m.Close());
            _blackedOutScreens.Clear();
        }));
    }

    /// <summary>
    /// Creates a borderless window over the whole screen frame, closed to capture, at the given
    /// level, which defaults to screen saver. It gets a black background and a black layer-backed
    /// content view, and is set to the full screen frame again at the end.
    /// </summary>
    private NSWindow Blackout(NSScreen toBlankOut, NSWindowLevel level = NSWindowLevel.ScreenSaver)
    {
        Logger.LogInfo("blanking out an additional monitor!");
        var window = new NSWindow(new CoreGraphics.CGRect(toBlankOut.Frame.X, toBlankOut.Frame.Y, 
                toBlankOut.Frame.Size.Width, toBlankOut.Frame.Size.Height),
            NSWindowStyle.Borderless,NSBackingStore.Buffered, false, toBlankOut);
        window.MakeKeyAndOrderFront(null);
        window.SharingType = NSWindowSharingType.None;
        // The managed wrapper releases the window, so Close in RestoreFromBlackout must not
        // release it as well.
        window.ReleasedWhenClosed = false;
        window.Level = level;
        window.ToggleFullScreen( NSObject.FromObject(this) );
        window.BackgroundColor = NSColor.Black;
        var view = new NSView(window.Frame)
        {
            WantsLayer = true,
            Layer = new CoreAnimation.CALayer
            {
                BackgroundColor = NSColor.Black.CGColor
            }
        };
        window.ContentView = view;
        window.SetFrame(toBlankOut.Frame, true);
        return window;
    }

    public override IDisposable SetTopMost(bool isTop)
    {
        return Logger.CatchAndLogErrors(_ui.InvokeOnUiThread("Topmost", () =>
        {
            if (isTop)
            {
                Logger.LogDebug("Disabled topmost");
            }
        }));
    }
 
    /// <summary>
    /// Centres the viewport on the screen. For example, 1920 by 1080 with a 1152 by 864 viewport
    /// gives 384, 108.
    /// </summary>
    private static Point GetCenterOfScreen(float width, float height, Point viewport)
    {
        var x = (width - viewport.X) / 2.0f;
        var y = (height - viewport.Y) / 2.0f;
        return new Point((int)x, (int)y);
    }
    
    /// <summary>
    /// The viewport is always 4:3 and takes 80% of the height. For example, a height of 1080 gives
    /// 864 high and 1152 wide.
    /// </summary>
    public static Point GetScaledBrowserViewport(float width, float height)
    {
        const double scaleFactor = 0.8;
        const double aspect = 4D / 3;
        // use 80% of screen height
        var vh = height * scaleFactor;
        // scale width of viewport by same factor as height
        var vw = vh * aspect;
        Logger.LogDebug($"Scaling browser viewport {width}x{height} => {vw}x{vh}");
        
        return new Point((int)vw,(int) vh);
    }

    /// <summary>
    /// Registers the dialog as AppWindow and clears the fullscreen mode flag, so IsForegroundWindow
    /// reports true while the dialog is up. Release is hooked to the sheet end and to the factory
    /// close, and the window is brought forward after half a second. The empty disposable does
    /// nothing, because release happens only through those hooks.
    /// </summary>
    public static IDisposable MakeAppWindow(NSWindow dialogWin, IReplayUIThread ui)
    {
        _isInFullScreenMode = false;
        Logger.LogDebug("Setting '" + dialogWin.Title + "' to AppWindow. Remember to release.");
        AppWindow = dialogWin;
        AppWindow.DidEndSheet += ReleaseAppWindow;
        EtoReplayDialogFactory.OnClosed = ()=>ReleaseAppWindow(null,null);
        Logger.CatchAndLogErrors(Rxn.Then(TimeSpan.FromSeconds(0.5)).SelectMany(_ => ui.InvokeOnUiThread("ActivateAppWindow", ActiveAppWindowIf)));
        return Disposable.Empty;
    }

    private static void DidLooseFocusAppWin(object sender, EventArgs e)
    {
        Logger.LogDebug("app window focus detection");
        _windowRecaptures.OnNext(true);
    }

    /// <summary>
    /// Does nothing when no dialog is registered. Otherwise it puts the dialog at the same
    /// screen-saver level as the fullscreen main window and orders it front.
    /// </summary>
    public  static void ActiveAppWindowIf()
    {
        if (AppWindow == null) return;
        Logger.LogDebug("Activating app window");
        AppWindow.Level = NSWindowLevel.ScreenSaver;
        // edge case, but allow focus again
        AppWindow.MakeKeyAndOrderFront(null);
        AppWindow.OrderFrontRegardless();
    }

    /// <summary>
    /// Finds this process's own running application by bundle identifier and activates all of its
    /// windows. Failures are logged.
    /// </summary>
    public static void Activate()
    {
        try
        {
            Logger.LogDebug("Activating app");
            var app = NSWorkspace.SharedWorkspace.RunningApplications.FirstOrDefault(w => 
                w.BundleIdentifier == NSBundle.MainBundle.BundleIdentifier);
            app?.Activate(NSApplicationActivationOptions.ActivateAllWindows);
        }
        catch (Exception e)
        {
            Logger.LogError("failed to activate",e);
        }
    }

    /// <summary>
    /// One mode-change request. Because OnComplete replays, a caller that subscribes after Done
    /// still receives the Unit and the completion.
    /// </summary>
    public class DisaplayTask
    {
        public bool IsFullScreen { get; set; }
        public ReplaySubject<Unit> OnComplete { get; set; } = new ReplaySubject<Unit>();

        public DisaplayTask(bool isFullScreen)
        {
            IsFullScreen = isFullScreen;
        }

        public void Done()
        {
            OnComplete.OnNext(Unit.Default);
            OnComplete.OnCompleted();
        }
    }
}
