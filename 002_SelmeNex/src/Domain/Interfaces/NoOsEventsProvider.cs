/*
 * Inert IOsEventsProvider: the button map is empty, and neither event is ever raised, because only
 * this class could raise them. IsKeyDown reports every key as up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SelmeNex.Domain.Interfaces.Common;

namespace SelmeNex.Domain.Interfaces
{
    public class NoOsEventsProvider : IOsEventsProvider
    {
        public IReadOnlyDictionary<int, MouseButton> OsToBtnMap { get; } =
    new ConcurrentDictionary<int, MouseButton>();

        public event EventHandler<IOsInputKeyboardEventArgs> KeyboardEvent;
        public event EventHandler<IOsInputMouseEventArgs> MouseEvent;

        public bool IsKeyDown(KeyCode keyCode)
        {
            return false;
        }
    }
}
