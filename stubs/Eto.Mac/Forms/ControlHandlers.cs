// Stand-in Eto platform (no Eto platform is served for Linux here): handlers keep control state in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Mac.Forms
{
    /// <summary>
    /// Base of every handler: holds the widget and its id. Nothing is native, so NativeHandle is zero.
    /// </summary>
    public abstract class WidgetHandler : Widget.IHandler
    {
        public string ID { get; set; }

        public Widget Widget { get; set; }

        public virtual IntPtr NativeHandle
        {
            get { return IntPtr.Zero; }
        }

        public virtual void Initialize()
        {
        }

        public virtual void HandleEvent(string id, bool defaultEvent)
        {
            // Events are raised from the setters below, whether or not anyone listens.
        }

        protected T GetCallback<T>() where T : class
        {
            return ((ICallbackSource)Widget).Callback as T;
        }
    }

    /// <summary>
    /// State every control keeps: size, position in its layout, enabled, visible, colours and so on.
    /// </summary>
    public class ControlHandler : WidgetHandler, Control.IHandler, IControlObjectSource
    {
        private Size _size;
        private bool _enabled = true;
        private bool _visible = true;

        public virtual object ControlObject
        {
            get { return this; }
        }

        public Color BackgroundColor { get; set; }

        public virtual Size Size
        {
            get { return _size; }
            set
            {
                if (_size == value)
                {
                    return;
                }
                _size = value;
                GetCallback<Control.ICallback>()?.OnSizeChanged((Control)Widget, EventArgs.Empty);
            }
        }

        public int Width
        {
            get { return Size.Width; }
            set { Size = new Size(value, Size.Height); }
        }

        public int Height
        {
            get { return Size.Height; }
            set { Size = new Size(Size.Width, value); }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                GetCallback<Control.ICallback>()?.OnEnabledChanged((Control)Widget, EventArgs.Empty);
            }
        }

        public bool HasFocus { get; set; }

        public virtual bool Visible
        {
            get { return _visible; }
            set { _visible = value; }
        }

        public IEnumerable<string> SupportedPlatformCommands
        {
            get { return Enumerable.Empty<string>(); }
        }

        /// <summary>
        /// Position inside the parent layout, set by PixelLayout.Add/Move.
        /// </summary>
        public Point Location { get; set; }

        public string ToolTip { get; set; }

        public Cursor Cursor { get; set; }

        public int TabIndex { get; set; }

        public bool TabStop { get; set; } = true;

        /// <summary>
        /// The children Eto loads and unloads with this control; containers list theirs.
        /// </summary>
        public virtual IEnumerable<Control> VisualControls
        {
            get { return Enumerable.Empty<Control>(); }
        }

        public bool AllowDrop { get; set; }

        public bool IsMouseCaptured
        {
            get { return false; }
        }

        public ContextMenu ContextMenu { get; set; }

        public void Invalidate(bool invalidateChildren)
        {
        }

        public void Invalidate(Rectangle rect, bool invalidateChildren)
        {
        }

        public void SuspendLayout()
        {
        }

        public void ResumeLayout()
        {
        }

        public void Focus()
        {
            // Only this control's flag changes, so another control that had focus keeps HasFocus
            // true. In the real handler, focus moves away from the previous control.
            HasFocus = true;
        }

        public virtual void OnPreLoad(EventArgs e)
        {
        }

        public virtual void OnLoad(EventArgs e)
        {
        }

        public virtual void OnLoadComplete(EventArgs e)
        {
        }

        public virtual void OnUnLoad(EventArgs e)
        {
        }

        public void SetParent(Container oldParent, Container newParent)
        {
        }

        public void MapPlatformCommand(string systemCommand, Command command)
        {
        }

        public PointF PointFromScreen(PointF point)
        {
            // The point comes back unchanged. The real handler converts between screen coordinates
            // and the control's own coordinates.
            return point;
        }

        public PointF PointToScreen(PointF point)
        {
            return point;
        }

        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset)
        {
        }

        public Window GetNativeParentWindow()
        {
            return null;
        }

        public SizeF GetPreferredSize(SizeF availableSize)
        {
            // The stub returns whatever Size was last set, and availableSize is ignored. The real
            // handler measures the control's content.
            return Size;
        }

        public void UpdateLayout()
        {
        }

        public bool CaptureMouse()
        {
            return false;
        }

        public void ReleaseMouseCapture()
        {
        }

        public void AddGesture(Gesture item)
        {
        }

        public void ClearGestures()
        {
        }

        public void RemoveGesture(Gesture item)
        {
        }
    }

    /// <summary>
    /// A control with text, text colour and font. Setting a different Text raises TextChanged, as a
    /// native control does for programmatic changes too.
    /// </summary>
    public class TextControlHandler : ControlHandler, TextControl.IHandler, IMnemonicControl
    {
        private string _text = "";

        public virtual string Text
        {
            get { return _text; }
            set
            {
                var text = value ?? "";
                if (_text == text)
                {
                    return;
                }
                _text = text;
                GetCallback<TextControl.ICallback>()?.OnTextChanged((TextControl)Widget, EventArgs.Empty);
            }
        }

        public Color TextColor { get; set; }

        public Font Font { get; set; }

        public bool UseMnemonic { get; set; }

        public bool AlwaysShowMnemonic { get; set; }
    }

    public class ButtonHandler : TextControlHandler, Button.IHandler
    {
        public Image Image { get; set; }

        public ButtonImagePosition ImagePosition { get; set; }

        public bool ImageNextToText { get; set; }

        public Size MinimumSize { get; set; }
    }

    public class LabelHandler : TextControlHandler, Label.IHandler
    {
        public TextAlignment TextAlignment { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }

        public WrapMode Wrap { get; set; }

        public TextTrimming Trimming { get; set; }
    }

    public class TextBoxHandler : TextControlHandler, TextBox.IHandler
    {
        public bool ReadOnly { get; set; }

        public int MaxLength { get; set; }

        public string PlaceholderText { get; set; }

        public int CaretIndex { get; set; }

        public Range<int> Selection { get; set; }

        public bool ShowBorder { get; set; } = true;

        public AutoSelectMode AutoSelectMode { get; set; }

        public bool AlwaysShowSelection { get; set; }

        public TextAlignment TextAlignment { get; set; }

        public void SelectAll()
        {
            Selection = new Range<int>(0, Math.Max(0, Text.Length - 1));
        }

        public int GetCharacterIndex(PointF location)
        {
            // The stub always returns 0, whereas the real handler returns the index of the
            // character at the given location.
            return 0;
        }
    }

    public class PasswordBoxHandler : TextControlHandler, PasswordBox.IHandler
    {
        public bool ReadOnly { get; set; }

        public int MaxLength { get; set; }

        public char PasswordChar { get; set; } = '\u2022';
    }

    /// <summary>
    /// Setting a different Checked raises CheckedChanged.
    /// </summary>
    public class CheckBoxHandler : TextControlHandler, CheckBox.IHandler
    {
        private bool? _checked = false;

        public bool? Checked
        {
            get { return _checked; }
            set
            {
                if (_checked == value)
                {
                    return;
                }
                _checked = value;
                GetCallback<CheckBox.ICallback>()?.OnCheckedChanged((CheckBox)Widget, EventArgs.Empty);
            }
        }

        public bool ThreeState { get; set; }
    }

    public class ProgressBarHandler : ControlHandler, ProgressBar.IHandler
    {
        public int MaxValue { get; set; } = 100;

        public int MinValue { get; set; }

        public int Value { get; set; }

        public bool Indeterminate { get; set; }
    }

    public class ImageViewHandler : ControlHandler, ImageView.IHandler
    {
        public Image Image { get; set; }
    }
}
