namespace SelmeNex.Domain.Interfaces.Common
{
    /// <summary>
    /// Virtual key codes of the keys the app reacts to; values fit in a byte.
    /// </summary>
    public enum KeyCode : byte
    {
        KeyI = 0x49,
        KeyO = 0x4F,
        KeyQ = 0x51,
        Q = KeyQ,
        LWin = 0x5B,
        RWin = 0x5C,
        F5 = 0x74,
        F6 = 0x75,
        F7 = 0x76,
        F8 = 0x77,
        F9 = 0x78,
        F10 = 0x79,
        F11 = 0x7A,
        F12 = 0x7B,
        LShift = 0xA0,
        RShift = 0xA1,
        LControl = 0xA2,
        RControl = 0xA3,
        LAlt = 0xA4,
        RAlt = 0xA5
    }
}
