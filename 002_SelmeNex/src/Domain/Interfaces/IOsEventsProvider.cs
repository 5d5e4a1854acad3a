using System;
using System.Collections.Generic;
using SelmeNex.Domain.Interfaces.Common;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Low level keyboard and mouse events of the OS.
    /// </summary>
    public interface IOsEventsProvider
    {
        IReadOnlyDictionary<int, MouseButton> OsToBtnMap { get; }
        event EventHandler<IOsInputKeyboardEventArgs> KeyboardEvent;
        event EventHandler<IOsInputMouseEventArgs> MouseEvent;
        bool IsKeyDown(KeyCode keyCode);
    }
}
