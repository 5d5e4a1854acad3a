// Stand-in for macOS AppKit (no macOS here): the views, controls, menus, colours, fonts and images this project uses, as plain state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using CoreAnimation;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSImageScale : ulong
    {
        ProportionallyDown = 0
    }

    public enum NSBezelStyle : ulong
    {
        Rounded = 1
    }

    public class NSView : NSResponder
    {
        readonly List<NSView> _subviews = new List<NSView>();

        public NSView() : this(CGRect.Empty)
        {
        }

        public NSView(CGRect frameRect)
        {
            Frame = frameRect;
        }

        public virtual CGRect Frame { get; set; }
        public virtual bool Hidden { get; set; }
        /// <summary>
        /// Setting WantsLayer here only stores the flag and leaves Layer as it was, whereas AppKit
        /// gives a view that wants a layer a backing layer of its own.
        /// </summary>
        public virtual bool WantsLayer { get; set; }
        public virtual CALayer Layer { get; set; }
        public virtual NSShadow Shadow { get; set; }
        public virtual NSView Superview { get; private set; }

        public virtual void AddSubview(NSView aView)
        {
            aView.RemoveFromSuperview();
            lock (_subviews)
            {
                _subviews.Add(aView);
            }

            aView.Superview = this;
        }

        public virtual void RemoveFromSuperview()
        {
            var parent = Superview;
            if (parent == null)
            {
                return;
            }

            lock (parent._subviews)
            {
                parent._subviews.Remove(this);
            }

            Superview = null;
        }
    }

    public class NSControl : NSView
    {
        public NSControl()
        {
            Enabled = true;
        }

        public NSControl(CGRect frameRect) : base(frameRect)
        {
            Enabled = true;
        }

        /// <summary>
        /// Nothing here ever raises Activated, whereas in AppKit it fires when the control sends
        /// its action, for example when a button is clicked.
        /// </summary>
        public event EventHandler Activated;

        public virtual NSFont Font { get; set; }
        public virtual bool Enabled { get; set; }

        /// <summary>
        /// There are no text metrics here, so the frame stays as it is.
        /// </summary>
        public virtual void SizeToFit()
        {
        }
    }

    public class NSButton : NSControl
    {
        public NSButton()
        {
            Title = "";
        }

        public virtual string Title { get; set; }
        public virtual NSBezelStyle BezelStyle { get; set; }
    }

    public class NSImageView : NSControl
    {
        public NSImageView()
        {
        }

        public NSImageView(CGRect frameRect) : base(frameRect)
        {
        }

        public virtual NSImageScale ImageScaling { get; set; }
        public virtual NSImage Image { get; set; }
    }

    public class NSTextView : NSView
    {
        public NSTextView()
        {
            Value = "";
        }

        public NSTextView(CGRect frameRect) : base(frameRect)
        {
            Value = "";
        }

        public virtual string Value { get; set; }
        public virtual NSColor TextColor { get; set; }
        public virtual NSColor BackgroundColor { get; set; }
        public virtual NSFont Font { get; set; }
    }

    public class NSScrollView : NSView
    {
        public NSScrollView()
        {
        }

        public NSScrollView(CGRect frameRect) : base(frameRect)
        {
        }

        public virtual bool HasHorizontalRuler { get; set; }
        public virtual bool HasVerticalScroller { get; set; }
        /// <summary>
        /// The document view is only stored here and is not placed inside the scroll view, whereas
        /// AppKit puts it under the scroll view's clip view as a subview.
        /// </summary>
        public virtual NSView DocumentView { get; set; }
        public virtual NSColor BackgroundColor { get; set; }
    }

    /// <summary>
    /// Owns a view: View is made by LoadView, followed by ViewDidLoad, the first time it is read.
    /// </summary>
    public class NSViewController : NSResponder
    {
        NSView _view;

        public virtual NSView View
        {
            get
            {
                if (_view == null)
                {
                    LoadView();
                    ViewDidLoad();
                }

                return _view;
            }
            set { _view = value; }
        }

        public virtual void LoadView()
        {
            _view = new NSView();
        }

        public virtual void ViewDidLoad()
        {
        }
    }

    public class NSToolbar : NSObject
    {
    }

    public class NSMenu : NSObject
    {
        readonly List<NSMenuItem> _items = new List<NSMenuItem>();

        public NSMenu() : this("")
        {
        }

        public NSMenu(string title)
        {
            Title = title;
            AutoEnablesItems = true;
        }

        public virtual string Title { get; set; }
        public virtual bool AutoEnablesItems { get; set; }

        public virtual NSMenuItem[] Items
        {
            get { return _items.ToArray(); }
        }

        public virtual void AddItem(NSMenuItem newItem)
        {
            _items.Add(newItem);
        }

        public virtual NSMenuItem ItemWithTitle(string title)
        {
            foreach (var item in _items)
            {
                if (item.Title == title)
                {
                    return item;
                }
            }

            return null;
        }
    }

    public class NSMenuItem : NSObject
    {
        public NSMenuItem() : this("")
        {
        }

        public NSMenuItem(string title)
        {
            Title = title;
            Enabled = true;
        }

        public virtual string Title { get; set; }
        public virtual NSMenu Submenu { get; set; }
        public virtual bool Enabled { get; set; }
    }

    public class NSColor : NSObject
    {
        NSColor(double red, double green, double blue, double alpha)
        {
            CGColor = new CGColor((NFloat)red, (NFloat)green, (NFloat)blue, (NFloat)alpha);
        }

        public static NSColor Black
        {
            get { return new NSColor(0, 0, 0, 1); }
        }

        /// <summary>
        /// Components from 0 to 255.
        /// </summary>
        public static NSColor FromRgb(int red, int green, int blue)
        {
            return new NSColor(red / 255.0, green / 255.0, blue / 255.0, 1);
        }

        public CGColor CGColor { get; private set; }
    }

    public class NSFont : NSObject
    {
        NSFont(NFloat pointSize, bool bold)
        {
            PointSize = pointSize;
            IsBold = bold;
        }

        public static NSFont SystemFontOfSize(NFloat fontSize)
        {
            return new NSFont(fontSize, false);
        }

        public static NSFont BoldSystemFontOfSize(NFloat fontSize)
        {
            return new NSFont(fontSize, true);
        }

        public NFloat PointSize { get; private set; }
        public bool IsBold { get; private set; }
    }

    public class NSImage : NSObject
    {
        NSImage(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// Keeps the stream's bytes; a null stream gives null.
        /// </summary>
        public static NSImage FromStream(Stream stream)
        {
            if (stream == null)
            {
                return null;
            }

            // The bytes are kept without being decoded or checked, so any stream content gives an
            // image here, whereas AppKit decodes the data into image representations.
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return new NSImage(copy.ToArray());
        }

        internal byte[] Data { get; private set; }
    }

    public class NSShadow : NSObject
    {
        public virtual CGSize ShadowOffset { get; set; }
        public virtual NFloat ShadowBlurRadius { get; set; }
        public virtual NSColor ShadowColor { get; set; }
    }
}
