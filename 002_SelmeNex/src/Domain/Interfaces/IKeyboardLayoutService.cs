/*
 * Lists keyboard layouts, reads and switches the active one by id, and raises LayoutIdChanged with
 * the new id.
 */
using System;

namespace SelmeNex.Domain.Interfaces
{
    public interface IKeyboardLayoutService
    {
        event EventHandler<string> LayoutIdChanged;
        KeyboardLayout GetLayout(string layoutId);
        KeyboardLayout[] GetLayouts();
        string GetLayoutId();
        bool TrySetLayoutId(string layoutId);
    }
}
