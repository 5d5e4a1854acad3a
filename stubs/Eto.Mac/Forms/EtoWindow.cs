// Stand-in Eto platform (no Eto platform is served for Linux here): the native window behind an Eto window is a stubs/macOS NSWindow.
using AppKit;
using CoreGraphics;

namespace Eto.Mac.Forms
{
    /// <summary>
    /// The NSWindow behind an Eto Window or Dialog (its ControlObject). Like any NSWindow it joins
    /// NSApplication's window list when made and leaves it when closed.
    /// </summary>
    public class EtoWindow : NSWindow
    {
        public EtoWindow(WindowHandler handler, CGRect frame)
            : base(frame, NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable, NSBackingStore.Buffered, false)
        {
            Handler = handler;
        }

        /// <summary>
        /// The Eto handler this window belongs to; Handler.Widget is the Eto window.
        /// </summary>
        public WindowHandler Handler { get; }
    }
}
