using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using AppKit;
using CoreGraphics;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Common;

namespace SelmeNex.macOS
{
  /// <summary>
  /// Creates the app's main window with the web view as its content, and reports the key
  /// combinations pressed in the app.
  /// </summary>
  public class ViewController : NSViewController, IKeyCombinationsProvider
  {
    /// <summary>
    /// Key presses of the app, and the refused quit requests that AppDelegate feeds in as Alt+Q.
    /// </summary>
    internal static readonly ISubject<IKeyCombinationEventArgs> _keys = new Subject<IKeyCombinationEventArgs>();

    /// <summary>
    /// macOS virtual key codes of the keys the app reacts to.
    /// </summary>
    static readonly Dictionary<ushort, KeyCode> MacKeyCodes = new Dictionary<ushort, KeyCode>
    {
      [12] = KeyCode.KeyQ, [34] = KeyCode.KeyI, [31] = KeyCode.KeyO,
      [96] = KeyCode.F5, [97] = KeyCode.F6, [98] = KeyCode.F7, [100] = KeyCode.F8,
      [101] = KeyCode.F9, [109] = KeyCode.F10, [103] = KeyCode.F11, [111] = KeyCode.F12
    };

    public NSWindow Window { get; }
    public ReplayWebView WebView { get; private set; }
    public IObservable<IKeyCombinationEventArgs> OnKeyCombination => _keys;

    public ViewController()
    {
      Window = new NSWindow(new CGRect(0, 0, 800, 600), NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable, NSBackingStore.Buffered, false);
      Window.ContentViewController = this;
      Window.MakeKeyAndOrderFront(this);
    }

    public override void LoadView()
    {
      View = WebView = new ReplayWebView(new CGRect(0, 0, 800, 600));
    }

    public override void ViewDidLoad()
    {
      NSEvent.AddLocalMonitorForEventsMatchingMask(NSEventMask.KeyDown, e =>
      {
        if (MacKeyCodes.TryGetValue(e.KeyCode, out var key))
          _keys.OnNext(new KeyCombinationsProvider.KeyCombinationEventArgs(new KeyCombination(ModifiersOf(e.ModifierFlags), key), null));

        return e;
      });
    }

    static KeyModifiers ModifiersOf(NSEventModifierMask flags)
    {
      var result = KeyModifiers.None;
      if (flags.HasFlag(NSEventModifierMask.ControlKeyMask)) result |= KeyModifiers.Control;
      if (flags.HasFlag(NSEventModifierMask.AlternateKeyMask)) result |= KeyModifiers.Alt;
      if (flags.HasFlag(NSEventModifierMask.ShiftKeyMask)) result |= KeyModifiers.Shift;
      if (flags.HasFlag(NSEventModifierMask.CommandKeyMask)) result |= KeyModifiers.Win;
      return result;
    }
  }
}
