// Stand-in Eto platform (no Eto platform is served for Linux here): windows keep their state in memory; a modal runs the main queue until it closes.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using CoreGraphics;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Mac.Forms
{
    /// <summary>
    /// Shared window behaviour. Showing raises LoadComplete and Shown; Close raises Closing (which
    /// may cancel) and then Closed, and closes the native window. The ControlObject is an EtoWindow
    /// (an NSWindow), made when first needed and made anew when a closed window is shown again.
    /// </summary>
    public class WindowHandler : PanelHandler, Window.IHandler
    {
        private readonly object _gate = new object();
        private string _title = "";
        private WindowState _windowState = WindowState.Normal;
        private volatile bool _isOpen;
        private volatile bool _isShown;
        private bool _hidden;
        private EtoWindow _control;
        private bool _wasClosed;

        /// <summary>
        /// The native window standing in for Eto.Mac's.
        /// </summary>
        public EtoWindow Control
        {
            get
            {
                lock (_gate)
                {
                    if (_control == null)
                    {
                        _control = new EtoWindow(this, new CGRect(Location.X, Location.Y, Size.Width, Size.Height));
                        _control.Title = _title;
                    }
                    return _control;
                }
            }
        }

        public override object ControlObject
        {
            get { return Control; }
        }

        /// <summary>
        /// True from Show/ShowModal until the window is closed.
        /// </summary>
        public bool IsOpen
        {
            get { return _isOpen; }
        }

        /// <summary>
        /// True once the Shown event has been raised, until the window closes or is hidden; setting
        /// true shows a window that is not open.
        /// </summary>
        public override bool Visible
        {
            get { return _isOpen && _isShown && !_hidden; }
            set
            {
                _hidden = !value;
                if (value && !_isOpen)
                {
                    Open();
                }
            }
        }

        public ToolBar ToolBar { get; set; }

        public Rectangle Bounds
        {
            get { return new Rectangle(Location, Size); }
            set
            {
                Location = value.Location;
                Size = value.Size;
            }
        }

        public double Opacity { get; set; } = 1.0;

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value ?? "";
                lock (_gate)
                {
                    if (_control != null)
                    {
                        _control.Title = _title;
                    }
                }
            }
        }

        public Screen Screen
        {
            get { return null; }
        }

        public MenuBar Menu { get; set; }

        public Icon Icon { get; set; }

        public bool Resizable { get; set; } = true;

        public bool Maximizable { get; set; } = true;

        public bool Minimizable { get; set; } = true;

        public bool Closeable { get; set; } = true;

        public bool ShowInTaskbar { get; set; } = true;

        public bool Topmost { get; set; }

        public WindowState WindowState
        {
            get { return _windowState; }
            set
            {
                if (_windowState == value)
                {
                    return;
                }
                _windowState = value;
                GetCallback<Window.ICallback>()?.OnWindowStateChanged((Window)Widget, EventArgs.Empty);
            }
        }

        public Rectangle RestoreBounds
        {
            get { return Bounds; }
        }

        public WindowStyle WindowStyle { get; set; } = WindowStyle.Default;

        public float LogicalPixelSize
        {
            get { return 1f; }
        }

        public bool MovableByWindowBackground { get; set; }

        public bool AutoSize { get; set; }

        public Window Owner { get; private set; }

        public void BringToFront()
        {
        }

        public void SendToBack()
        {
        }

        public void SetOwner(Window owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// Eto raises PreLoad and Load before Show/ShowModal; this marks the window open (with a
        /// fresh native window if the last one was closed), then raises LoadComplete and Shown.
        /// Visible turns true after Shown, so a caller playing the user waits for Visible before
        /// filling fields or pressing buttons.
        /// </summary>
        protected void Open()
        {
            lock (_gate)
            {
                if (_wasClosed)
                {
                    _control = null;
                }
                _wasClosed = false;
                _isOpen = true;
                _isShown = false;
                _hidden = false;
            }
            var window = (Window)Widget;
            GetCallback<Window.ICallback>()?.OnLoadComplete(window, EventArgs.Empty);
            if (_isOpen)
            {
                GetCallback<Control.ICallback>()?.OnShown(window, EventArgs.Empty);
            }
            _isShown = true;
        }

        /// <summary>
        /// Closing a window that is not open does nothing. Otherwise Closing may cancel; if not,
        /// Closed is raised and the native window is closed on the main thread.
        /// </summary>
        public void Close()
        {
            if (!_isOpen)
            {
                return;
            }
            var window = (Window)Widget;
            var callback = GetCallback<Window.ICallback>();
            var closing = new CancelEventArgs();
            callback?.OnClosing(window, closing);
            if (closing.Cancel)
            {
                return;
            }
            EtoWindow native;
            lock (_gate)
            {
                if (!_isOpen)
                {
                    return;
                }
                _isOpen = false;
                _wasClosed = true;
                native = _control;
            }
            callback?.OnClosed(window, EventArgs.Empty);
            OnWindowClosed();
            if (native != null)
            {
                MainLoop.CloseNative(native);
            }
        }

        protected virtual void OnWindowClosed()
        {
        }
    }

    public class FormHandler : WindowHandler, Form.IHandler
    {
        public bool ShowActivated { get; set; } = true;

        public bool CanFocus { get; set; } = true;

        public void Show()
        {
            if (!IsOpen)
            {
                Open();
                var native = Control;
                MainLoop.Post(() => native.MakeKeyAndOrderFront(null));
            }
        }
    }

    /// <summary>
    /// ShowModal runs the main queue with the EtoWindow as the modal window
    /// (NSApplication.RunModalForWindow, on the main thread) until the dialog closes or the app
    /// terminates, so work posted to the UI thread keeps running while it is open. ShowModalAsync
    /// shows the window and returns at once with a task that completes on close.
    /// </summary>
    public class DialogHandler : WindowHandler, Dialog.IHandler
    {
        private TaskCompletionSource<bool> _closed;

        public DialogDisplayMode DisplayMode { get; set; }

        public Button DefaultButton { get; set; }

        public Button AbortButton { get; set; }

        public void ShowModal()
        {
            var closed = Begin();
            MainLoop.RunModal(Control, () => closed.Task.IsCompleted);
        }

        public Task ShowModalAsync()
        {
            var closed = Begin();
            var native = Control;
            MainLoop.Post(() => native.MakeKeyAndOrderFront(null));
            return closed.Task;
        }

        public void InsertDialogButton(bool positive, int index, Button item)
        {
        }

        public void RemoveDialogButton(bool positive, int index, Button item)
        {
        }

        private TaskCompletionSource<bool> Begin()
        {
            var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _closed = closed;
            Open();
            return closed;
        }

        protected override void OnWindowClosed()
        {
            _closed?.TrySetResult(true);
        }
    }
}
