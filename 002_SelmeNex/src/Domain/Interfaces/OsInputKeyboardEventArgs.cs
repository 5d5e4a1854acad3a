/*
 * Exposes each field of the wrapped OsKeyboardEventArgsData unchanged and adds the Abort/Proceed
 * decision from the base class; a null data object makes every property read throw.
 */
using System;

namespace SelmeNex.Domain.Interfaces
{
    public class OsInputKeyboardEventArgs : OsEventArgs<OsKeyboardEventArgsData>, IOsInputKeyboardEventArgs
    {
        public OsInputKeyboardEventArgs(OsKeyboardEventArgsData data) : base(data)
        {
        }

        public int Type { get { return Data.Type; } }
        public UInt32 KeyCode { get { return Data.KeyCode; } }
        public UInt32 ScanCode { get { return Data.ScanCode; } }
        public UInt32 Flags { get { return Data.Flags; } }
        public UInt32 Time { get { return Data.Time; } }
        public UIntPtr ExtraInfo { get { return Data.ExtraInfo; } }
    }
}
