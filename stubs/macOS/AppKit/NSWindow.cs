// Stand-in for macOS AppKit (no macOS here): NSWindow and NSScreen keeping their state in memory.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    [Flags]
    public enum NSWindowStyle : ulong
    {
        Borderless = 0,
        Titled = 1 << 0,
        Closable = 1 << 1,
        Miniaturizable = 1 << 2,
        Resizable = 1 << 3,
        FullScreenWindow = 1 << 14,
        FullSizeContentView = 1 << 15
    }

    public enum NSWindowLevel : long
    {
        Normal = 0,
        ScreenSaver = 1000
    }

    [Flags]
    public enum NSWindowCollectionBehavior : ulong
    {
        CanJoinAllSpaces = 1 << 0,
        FullScreenPrimary = 1 << 7,
        FullScreenAuxiliary = 1 << 8,
        FullScreenDisallowsTiling = 1 << 12
    }

    public enum NSWindowAnimationBehavior : long
    {
        None = 2
    }

    public enum NSWindowTitleVisibility : long
    {
        Hidden = 1
    }

    public enum NSWindowButton : ulong
    {
        CloseButton = 0,
        MiniaturizeButton = 1,
        ZoomButton = 2
    }

    public enum NSWindowSharingType : ulong
    {
        None = 0
    }

    public enum NSBackingStore : ulong
    {
        Buffered = 2
    }

    /// <summary>
    /// The displays: two 1440x900 screens side by side, the main one first.
    /// </summary>
    public class NSScreen : NSObject
    {
        static readonly object _gate = new object();
        static NSScreen[] _screens = new NSScreen[] { new NSScreen(new CGRect(0, 0, 1440, 900)), new NSScreen(new CGRect(1440, 0, 1440, 900)) };

        NSScreen(CGRect frame)
        {
            Frame = frame;
        }

        public static NSScreen[] Screens
        {
            get
            {
                lock (_gate)
                {
                    return (NSScreen[])_screens.Clone();
                }
            }
        }

        public static NSScreen MainScreen
        {
            get
            {
                lock (_gate)
                {
                    return _screens[0];
                }
            }
        }

        public CGRect Frame { get; private set; }

        public CGRect VisibleFrame
        {
            // The whole screen frame is returned, unlike AppKit, whose visible frame leaves out
            // the menu bar and the Dock.
            get { return Frame; }
        }

        internal static NSScreen ScreenFor(CGRect frame)
        {
            var center = new CGPoint(frame.X + frame.Width / 2, frame.Y + frame.Height / 2);
            foreach (var screen in Screens)
            {
                if (screen.Frame.Contains(center))
                {
                    return screen;
                }
            }

            return MainScreen;
        }
    }

    /// <summary>
    /// A window that keeps its state. It joins NSApplication's window list when created and leaves it
    /// on Close. ToggleFullScreen flips the FullScreenWindow style flag and frame at once, raises the
    /// Will event then, and posts the Did event to the main-thread queue.
    /// </summary>
    public class NSWindow : NSResponder
    {
        readonly Dictionary<NSWindowButton, NSButton> _buttons = new Dictionary<NSWindowButton, NSButton>();
        readonly NSScreen _screen;
        NSView _contentView;
        NSViewController _contentViewController;
        CGRect _frameBeforeFullScreen;
        bool _closed;

        public NSWindow() : this(CGRect.Empty, NSWindowStyle.Titled, NSBackingStore.Buffered, false)
        {
        }

        public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation)
            : this(contentRect, aStyle, bufferingType, deferCreation, null)
        {
        }

        public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation, NSScreen screen)
        {
            // The content rectangle is stored as the frame unchanged, so a titled window gets no
            // room for a title bar, unlike AppKit, which grows the frame around the content
            // rectangle.
            Frame = contentRect;
            StyleMask = aStyle;
            _screen = screen;
            _contentView = new NSView(new CGRect(0, 0, contentRect.Width, contentRect.Height));
            Title = "";
            AlphaValue = 1;
            Level = NSWindowLevel.Normal;
            ReleasedWhenClosed = true;
            NSApplication.SharedApplication.AddWindow(this);
        }

        public event EventHandler WillClose;
        public event EventHandler DidBecomeKey;
        public event EventHandler DidResignKey;
        public event EventHandler WillEnterFullScreen;
        public event EventHandler DidEnterFullScreen;
        public event EventHandler WillExitFullScreen;
        public event EventHandler DidExitFullScreen;
        public event EventHandler DidFailToEnterFullScreen;
        public event EventHandler DidFailToExitFullScreen;
        public event EventHandler DidEndSheet;

        public virtual string Title { get; set; }
        public virtual CGRect Frame { get; private set; }
        public virtual NSWindowStyle StyleMask { get; set; }
        public virtual NSWindowLevel Level { get; set; }
        public virtual NSWindowCollectionBehavior CollectionBehavior { get; set; }
        public virtual NSWindowAnimationBehavior AnimationBehavior { get; set; }
        public virtual NSWindowTitleVisibility TitleVisibility { get; set; }
        public virtual NSWindowSharingType SharingType { get; set; }
        public virtual bool TitlebarAppearsTransparent { get; set; }
        public virtual NSToolbar Toolbar { get; set; }
        public virtual NSObject WeakDelegate { get; set; }
        public virtual NFloat AlphaValue { get; set; }
        public virtual NSColor BackgroundColor { get; set; }
        public virtual bool ReleasedWhenClosed { get; set; }
        public virtual bool IsVisible { get; private set; }

        public virtual NSView ContentView
        {
            get { return _contentView; }
            set { _contentView = value; }
        }

        public virtual NSViewController ContentViewController
        {
            get { return _contentViewController; }
            set
            {
                _contentViewController = value;
                if (value != null)
                {
                    ContentView = value.View;
                }
            }
        }

        /// <summary>
        /// Key while it is the application's key window and the application is active.
        /// </summary>
        public virtual bool IsKeyWindow
        {
            get
            {
                var app = NSApplication.SharedApplication;
                return app.KeyWindow == this && app.Active;
            }
        }

        public virtual NSScreen Screen
        {
            get { return _screen ?? NSScreen.ScreenFor(Frame); }
        }

        public virtual void SetFrame(CGRect frameRect, bool display)
        {
            // The display flag is ignored, since nothing is drawn in this stub.
            Frame = frameRect;
        }

        /// <summary>
        /// Centres the window on its screen.
        /// </summary>
        public virtual void Center()
        {
            var screen = Screen.VisibleFrame;
            var frame = Frame;
            // The window is centred exactly on both axes. For example, a 400x300 window on the
            // main screen lands at (520, 300). AppKit instead places it somewhat above the centre
            // vertically.
            Frame = new CGRect(screen.X + (screen.Width - frame.Width) / 2, screen.Y + (screen.Height - frame.Height) / 2, frame.Width, frame.Height);
        }

        public virtual NSButton StandardWindowButton(NSWindowButton b)
        {
            lock (_buttons)
            {
                NSButton button;
                if (!_buttons.TryGetValue(b, out button))
                {
                    // A button is made for any window, even a Borderless one, whereas AppKit gives
                    // null when the window's style has no such button.
                    button = new NSButton();
                    _buttons[b] = button;
                }

                return button;
            }
        }

        public virtual void MakeKeyAndOrderFront(NSObject sender)
        {
            IsVisible = true;
            MakeKeyWindow();
        }

        public virtual void MakeKeyWindow()
        {
            var app = NSApplication.SharedApplication;
            var previous = app.KeyWindow;
            if (previous == this)
            {
                return;
            }

            app.KeyWindow = this;
            if (previous != null && app.Active)
            {
                previous.RaiseDidResignKey();
            }

            if (app.Active)
            {
                RaiseDidBecomeKey();
            }
        }

        public virtual void OrderFrontRegardless()
        {
            IsVisible = true;
        }

        public virtual void Close()
        {
            if (_closed)
            {
                return;
            }

            var willClose = WillClose;
            if (willClose != null)
            {
                willClose(this, EventArgs.Empty);
            }

            _closed = true;
            IsVisible = false;
            ResignKeyIfKey();
            NSApplication.SharedApplication.WindowClosed(this);
        }

        /// <summary>
        /// Enters or leaves full screen: the FullScreenWindow flag and the frame change now, the Will
        /// event is raised now and the Did event is posted to the main-thread queue.
        /// </summary>
        public virtual void ToggleFullScreen(NSObject sender)
        {
            if ((StyleMask & NSWindowStyle.FullScreenWindow) == 0)
            {
                Raise(WillEnterFullScreen);
                _frameBeforeFullScreen = Frame;
                StyleMask |= NSWindowStyle.FullScreenWindow;
                Frame = Screen.Frame;
                MainQueue.Post(() => Raise(DidEnterFullScreen));
            }
            else
            {
                Raise(WillExitFullScreen);
                StyleMask &= ~NSWindowStyle.FullScreenWindow;
                Frame = _frameBeforeFullScreen;
                MainQueue.Post(() => Raise(DidExitFullScreen));
            }
        }

        internal void RaiseDidBecomeKey()
        {
            Raise(DidBecomeKey);
        }

        internal void RaiseDidResignKey()
        {
            Raise(DidResignKey);
        }

        void ResignKeyIfKey()
        {
            var app = NSApplication.SharedApplication;
            if (app.KeyWindow != this)
            {
                return;
            }

            app.KeyWindow = null;
            if (app.Active)
            {
                RaiseDidResignKey();
            }
        }

        void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
