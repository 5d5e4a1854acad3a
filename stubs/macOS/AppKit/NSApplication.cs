// Stand-in for macOS AppKit (no macOS here): NSApplication, its delegate and main-thread loop, as this project calls them.
using System;
using System.Collections.Generic;
using Foundation;

namespace AppKit
{
    public enum NSApplicationTerminateReply : ulong
    {
        Cancel = 0,
        Now = 1
    }

    [Flags]
    public enum NSApplicationPresentationOptions : ulong
    {
        Default = 0,
        HideDock = 1 << 1,
        HideMenuBar = 1 << 3,
        DisableAppleMenu = 1 << 4,
        DisableProcessSwitching = 1 << 5,
        DisableForceQuit = 1 << 6,
        DisableHideApplication = 1 << 8,
        AutoHideToolbar = 1 << 11
    }

    [Flags]
    public enum NSApplicationActivationOptions : ulong
    {
        ActivateAllWindows = 1
    }

    public enum NSModalResponse : long
    {
        Cancel = 0,
        Abort = -1001
    }

    public class NSResponder : NSObject
    {
        public virtual NSMenu Menu { get; set; }
    }

    /// <summary>
    /// The application delegate: every method does nothing (or answers the AppKit default) unless
    /// overridden.
    /// </summary>
    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification)
        {
        }

        public virtual void DidBecomeActive(NSNotification notification)
        {
        }

        public virtual void DidResignActive(NSNotification notification)
        {
        }

        public virtual void DidHide(NSNotification notification)
        {
        }

        public virtual void DidUnhide(NSNotification notification)
        {
        }

        public virtual NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
        {
            return NSApplicationTerminateReply.Now;
        }

        public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
        {
            return false;
        }

        public virtual void WillTerminate(NSNotification notification)
        {
        }

        public virtual void OpenUrls(NSApplication application, NSUrl[] urls)
        {
        }
    }

    /// <summary>
    /// The application. Main runs the main-thread queue until Terminate; windows register themselves
    /// here; SendEvent passes events to the local monitors.
    /// </summary>
    public class NSApplication : NSResponder
    {
        static readonly object _sharedGate = new object();
        static NSApplication _sharedApplication;

        readonly List<NSWindow> _windows = new List<NSWindow>();
        readonly List<ModalSession> _modalSessions = new List<ModalSession>();
        volatile bool _terminated;

        NSApplication()
        {
            CheckForEventAndDelegateMismatches = true;
        }

        public static bool CheckForEventAndDelegateMismatches { get; set; }

        public static NSApplication SharedApplication
        {
            get
            {
                lock (_sharedGate)
                {
                    if (_sharedApplication == null)
                    {
                        _sharedApplication = new NSApplication();
                    }

                    return _sharedApplication;
                }
            }
        }

        /// <summary>
        /// Marks the calling thread as the main thread; MAUI's file system is then the stand-in's, as
        /// on a MAUI platform.
        /// </summary>
        public static void Init()
        {
            MainQueue.MarkMainThread();
            Microsoft.Maui.Storage.UserFileSystem.MakeCurrent();
            var app = SharedApplication;
        }

        /// <summary>
        /// Makes the calling thread the main thread, tells the delegate the app finished launching,
        /// activates the app, then runs the main-thread queue until Terminate. As AppKit does, a
        /// terminated app then ends the process with exit code 0, unless ExitOnTerminate is off (a
        /// host running the app in its own process); then Main returns, no thread is main any more
        /// and work still queued has run.
        /// </summary>
        public static bool ExitOnTerminate { get; set; } = true;

        public static void Main(string[] args)
        {
            var app = SharedApplication;
            MainQueue.MarkMainThread();
            app._terminated = false;
            app.Running = true;

            try
            {
                var appDelegate = app.Delegate;
                if (appDelegate != null)
                {
                    appDelegate.DidFinishLaunching(NSNotification.FromName("NSApplicationDidFinishLaunchingNotification", app));
                }

                app.ActivateIgnoringOtherApps(true);
                MainQueue.RunUntil(() => app._terminated);
            }
            finally
            {
                app.Running = false;
                MainQueue.Release();
            }

            if (ExitOnTerminate)
            {
                Environment.Exit(0);
            }
        }

        public NSApplicationDelegate Delegate { get; set; }

        /// <summary>
        /// Stand-in only: the OS handing the running app URLs to open (a launch link clicked
        /// elsewhere); the delegate's OpenUrls gets them on the main thread.
        /// </summary>
        public void OpenUrls(params NSUrl[] urls)
        {
            MainQueue.Post(() => Delegate?.OpenUrls(this, urls));
        }
        public bool Running { get; private set; }
        public bool Active { get; private set; }
        public bool Hidden { get; private set; }
        public NSApplicationPresentationOptions PresentationOptions { get; set; }
        public NSWindow KeyWindow { get; internal set; }

        public NSWindow[] Windows
        {
            get
            {
                lock (_windows)
                {
                    return _windows.ToArray();
                }
            }
        }

        public NSWindow[] DangerousWindows
        {
            get { return Windows; }
        }

        /// <summary>
        /// Asks the delegate; when it answers Now, calls WillTerminate and ends Main. Cancel (and Later,
        /// which nothing here answers) leave the app running. Off the main thread, the request is posted.
        /// </summary>
        public void Terminate(NSObject sender)
        {
            if (MainQueue.HasMainThread && !MainQueue.IsMainThread)
            {
                MainQueue.Post(() => Terminate(sender));
                return;
            }

            var appDelegate = Delegate;
            var reply = appDelegate == null ? NSApplicationTerminateReply.Now : appDelegate.ApplicationShouldTerminate(this);
            if (reply != NSApplicationTerminateReply.Now)
            {
                return;
            }

            if (appDelegate != null)
            {
                appDelegate.WillTerminate(NSNotification.FromName("NSApplicationWillTerminateNotification", this));
            }

            _terminated = true;
            Running = false;
            MainQueue.Wake();
        }

        public void ActivateIgnoringOtherApps(bool flag)
        {
            MainQueue.Invoke(() =>
            {
                if (Active)
                {
                    return;
                }

                Active = true;
                Hidden = false;
                var appDelegate = Delegate;
                if (appDelegate != null)
                {
                    appDelegate.DidBecomeActive(NSNotification.FromName("NSApplicationDidBecomeActiveNotification", this));
                }

                var key = KeyWindow;
                if (key != null)
                {
                    key.RaiseDidBecomeKey();
                }
            });
        }

        /// <summary>
        /// Stand-in only: plays the OS taking focus away (another app comes to the front); the delegate
        /// hears DidResignActive.
        /// </summary>
        public void Deactivate()
        {
            MainQueue.Invoke(() =>
            {
                if (!Active)
                {
                    return;
                }

                Active = false;
                var appDelegate = Delegate;
                if (appDelegate != null)
                {
                    appDelegate.DidResignActive(NSNotification.FromName("NSApplicationDidResignActiveNotification", this));
                }
            });
        }

        /// <summary>
        /// Hides the app: it is deactivated, then the delegate hears DidHide.
        /// </summary>
        public void Hide(NSObject sender)
        {
            Deactivate();
            MainQueue.Invoke(() =>
            {
                Hidden = true;
                var appDelegate = Delegate;
                if (appDelegate != null)
                {
                    appDelegate.DidHide(NSNotification.FromName("NSApplicationDidHideNotification", this));
                }
            });
        }

        /// <summary>
        /// Dispatches an event on the main thread to the local monitors (a monitor answering null
        /// swallows it).
        /// </summary>
        public virtual void SendEvent(NSEvent theEvent)
        {
            MainQueue.Invoke(() =>
            {
                NSEvent.RunLocalMonitors(theEvent);
            });
        }

        /// <summary>
        /// Shows the window and runs the main-thread queue until the window closes or the app
        /// terminates.
        /// </summary>
        public nint RunModalForWindow(NSWindow theWindow)
        {
            if (MainQueue.HasMainThread && !MainQueue.IsMainThread)
            {
                nint result = 0;
                MainQueue.Invoke(() => result = RunModalForWindow(theWindow));
                return result;
            }

            var session = new ModalSession(theWindow);
            lock (_modalSessions)
            {
                _modalSessions.Add(session);
            }

            try
            {
                theWindow.MakeKeyAndOrderFront(this);
                MainQueue.RunUntil(() => session.Done || _terminated);
            }
            finally
            {
                lock (_modalSessions)
                {
                    _modalSessions.Remove(session);
                }
            }

            return session.Response;
        }

        internal void AddWindow(NSWindow window)
        {
            lock (_windows)
            {
                _windows.Add(window);
            }
        }

        /// <summary>
        /// A closed window leaves the window list and ends its modal session. When it was the last
        /// open window of a running app, the delegate may ask for termination.
        /// </summary>
        internal void WindowClosed(NSWindow window)
        {
            int remaining;
            lock (_windows)
            {
                _windows.Remove(window);
                remaining = _windows.Count;
            }

            lock (_modalSessions)
            {
                foreach (var session in _modalSessions)
                {
                    if (session.Window == window)
                    {
                        session.End((nint)(long)NSModalResponse.Abort);
                    }
                }
            }

            MainQueue.Wake();

            var appDelegate = Delegate;
            if (remaining == 0 && Running && appDelegate != null && appDelegate.ApplicationShouldTerminateAfterLastWindowClosed(this))
            {
                Terminate(this);
            }
        }

        class ModalSession
        {
            public ModalSession(NSWindow window)
            {
                Window = window;
            }

            public NSWindow Window { get; private set; }
            public volatile bool Done;
            public nint Response;

            public void End(nint response)
            {
                if (Done)
                {
                    return;
                }

                Response = response;
                Done = true;
            }
        }
    }
}
