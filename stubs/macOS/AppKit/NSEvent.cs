// Stand-in for macOS AppKit (no macOS here): NSEvent and its local monitors, which NSApplication.SendEvent feeds.
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSEventType : ulong
    {
        KeyDown = 10,
        KeyUp = 11,
        FlagsChanged = 12,
        Pressure = 34
    }

    [Flags]
    public enum NSEventMask : ulong
    {
        KeyDown = 1UL << 10,
        KeyUp = 1UL << 11,
        FlagsChanged = 1UL << 12,
        PressureMask = 1UL << 34,
        AnyEvent = ulong.MaxValue
    }

    [Flags]
    public enum NSEventModifierMask : ulong
    {
        AlphaShiftKeyMask = 1 << 16,
        ShiftKeyMask = 1 << 17,
        ControlKeyMask = 1 << 18,
        AlternateKeyMask = 1 << 19,
        CommandKeyMask = 1 << 20,
        NumericPadKeyMask = 1 << 21,
        HelpKeyMask = 1 << 22,
        FunctionKeyMask = 1 << 23,
        DeviceIndependentModifierFlagsMask = 0xffff0000
    }

    public delegate NSEvent LocalEventHandler(NSEvent theEvent);

    public class NSGraphicsContext : NSObject
    {
    }

    public class NSEvent : NSObject
    {
        static readonly List<Monitor> _monitors = new List<Monitor>();

        NSEvent()
        {
        }

        public NSEventType Type { get; private set; }
        public CGPoint LocationInWindow { get; private set; }
        public NSEventModifierMask ModifierFlags { get; private set; }
        public double Timestamp { get; private set; }
        public nint WindowNumber { get; private set; }
        public string Characters { get; private set; }
        public string CharactersIgnoringModifiers { get; private set; }
        public bool IsARepeat { get; private set; }
        public ushort KeyCode { get; private set; }

        /// <summary>
        /// Builds a key event; pass it to NSApplication.SendEvent to play a key press.
        /// </summary>
        public static NSEvent KeyEvent(NSEventType type, CGPoint location, NSEventModifierMask flags, double time, nint wunum, NSGraphicsContext context, string keys, string ukeys, bool isARepeat, ushort code)
        {
            var result = new NSEvent();
            result.Type = type;
            result.LocationInWindow = location;
            result.ModifierFlags = flags;
            result.Timestamp = time;
            result.WindowNumber = wunum;
            result.Characters = keys;
            result.CharactersIgnoringModifiers = ukeys;
            result.IsARepeat = isARepeat;
            result.KeyCode = code;
            return result;
        }

        /// <summary>
        /// The handler sees every event of a matching type sent through NSApplication.SendEvent; it
        /// returns the event to pass it on, or null to swallow it.
        /// </summary>
        public static NSObject AddLocalMonitorForEventsMatchingMask(NSEventMask mask, LocalEventHandler handler)
        {
            var monitor = new Monitor(mask, handler);
            lock (_monitors)
            {
                _monitors.Add(monitor);
            }

            return monitor;
        }

        public static void RemoveMonitor(NSObject eventMonitor)
        {
            lock (_monitors)
            {
                _monitors.Remove(eventMonitor as Monitor);
            }
        }

        /// <summary>
        /// Runs the matching monitors in the order they were added; returns what is left of the event.
        /// </summary>
        internal static NSEvent RunLocalMonitors(NSEvent theEvent)
        {
            List<Monitor> monitors;
            lock (_monitors)
            {
                monitors = new List<Monitor>(_monitors);
            }

            var current = theEvent;
            foreach (var monitor in monitors)
            {
                if (current == null)
                {
                    break;
                }

                if (((ulong)monitor.Mask & (1UL << (int)current.Type)) != 0)
                {
                    current = monitor.Handler(current);
                }
            }

            return current;
        }

        class Monitor : NSObject
        {
            public Monitor(NSEventMask mask, LocalEventHandler handler)
            {
                Mask = mask;
                Handler = handler;
            }

            public NSEventMask Mask { get; private set; }
            public LocalEventHandler Handler { get; private set; }
        }
    }
}
