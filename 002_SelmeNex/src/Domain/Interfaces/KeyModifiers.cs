/*
 * Keyboard modifiers as bit flags stored in a byte, so a combination such as Control | Shift has
 * the value 0x5.
 */
using System;

namespace SelmeNex.Domain.Interfaces
{
    [Flags]
    public enum KeyModifiers : byte
    {
        None = 0,
        Control = 0x1,
        Alt = 0x2,
        Shift = 0x4,
        Win = 0x8
    }
}
