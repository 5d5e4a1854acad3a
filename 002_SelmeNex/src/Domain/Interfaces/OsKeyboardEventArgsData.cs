/*
 * Immutable raw keyboard event values, set once in the constructor and read through
 * OsInputKeyboardEventArgs. The key code, scan code, flags and time are unsigned 32-bit values,
 * and the extra info is pointer-sized.
 */
using System;

namespace SelmeNex.Domain.Interfaces
{
    public class OsKeyboardEventArgsData
    {
        public OsKeyboardEventArgsData(int type, UInt32 keyCode, UInt32 scanCode, UInt32 flags, UInt32 time, UIntPtr extraInfo)
        {
            Type = type;
            KeyCode = keyCode;
            ScanCode = scanCode;
            Flags = flags;
            Time = time;
            ExtraInfo = extraInfo;
        }

        public int Type { get; }
        public UInt32 KeyCode { get; }
        public UInt32 ScanCode { get; }
        public UInt32 Flags { get; }
        public UInt32 Time { get; }
        public UIntPtr ExtraInfo { get; }
    }
}
