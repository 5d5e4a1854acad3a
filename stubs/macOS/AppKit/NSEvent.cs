// Stand-in for macOS AppKit (no macOS here): NSEvent and its local monitors, which NSApplication.SendEvent feeds.
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSEventType : ulong
    {
        KeyDown = 10
    }

    [Flags]
    public enum NSEventMask : ulong
    {
        KeyDown = 1UL << 10,
        PressureMask = 1UL << 34
    }

    [Flags]
    public enum NSEventModifierMask : ulong
    {
        ShiftKeyMask = 1 << 17,
        ControlKeyMask = 1 << 18,
        AlternateKeyMask = 1 << 19,
        CommandKeyMask = 1 << 20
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
        public NSEventModifierMask ModifierFlags { get; private set; }
        public ushort KeyCode { get; private set; }

        /// <summary>
        /// Builds a key event; pass it to NSApplication.SendEvent to play a key press.
        /// </summary>
        public static NSEvent KeyEvent(NSEventType type, CGPoint location, NSEventModifierMask flags, double time, nint wunum, NSGraphicsContext context, string keys, string ukeys, bool isARepeat, ushort code)
        {
            var result = new NSEvent();
            result.Type = type;
            result.ModifierFlags = flags;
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
