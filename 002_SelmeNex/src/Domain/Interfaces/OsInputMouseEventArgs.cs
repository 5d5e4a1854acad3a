/*
 * Mouse counterpart of the keyboard wrapper: each property returns the matching
 * OsMouseEventArgsData value unchanged, and a null data object makes every read throw
 * NullReferenceException.
 */
using System;

namespace SelmeNex.Domain.Interfaces
{
    public class OsInputMouseEventArgs : OsEventArgs<OsMouseEventArgsData>, IOsInputMouseEventArgs
    {
        public OsInputMouseEventArgs(OsMouseEventArgsData data) : base(data)
        {
        }

        public int Type { get { return Data.Type; } }
        public long X { get { return Data.X; } }
        public long Y { get { return Data.Y; } }
        public int MouseData { get { return Data.MouseData; } }
        public int Flags { get { return Data.Flags; } }
        public int Time { get { return Data.Time; } }
        public UIntPtr ExtraInfo { get { return Data.ExtraInfo; } }
    }
}
