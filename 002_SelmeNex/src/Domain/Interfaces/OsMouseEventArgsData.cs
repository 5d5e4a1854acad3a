/*
 * Immutable raw mouse event values, set once in the constructor and read through
 * OsInputMouseEventArgs. The coordinates are 64-bit longs, while mouse data, flags and time are
 * 32-bit ints.
 */
using System;

namespace SelmeNex.Domain.Interfaces
{
    public class OsMouseEventArgsData
    {
        public OsMouseEventArgsData(int type, long x, long y, int mouseData, int flags, int time, UIntPtr extraInfo)
        {
            Type = type;
            X = x;
            Y = y;
            MouseData = mouseData;
            Flags = flags;
            Time = time;
            ExtraInfo = extraInfo;
        }

        public int Type { get; }
        public long X { get; }
        public long Y { get; }
        public int MouseData { get; }
        public int Flags { get; }
        public int Time { get; }
        public UIntPtr ExtraInfo { get; }
    }
}
