using System;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// An OS input event whose handler decides whether it goes on (Proceed) or is dropped (Abort).
    /// </summary>
    public interface IOsInputEventArgs
    {
        void Abort();
        void Proceed();
    }

    public interface IOsInputKeyboardEventArgs : IOsInputEventArgs
    {
        UInt32 KeyCode { get; }
    }

    public interface IOsInputMouseEventArgs : IOsInputEventArgs
    {
        int Type { get; }
    }
}
