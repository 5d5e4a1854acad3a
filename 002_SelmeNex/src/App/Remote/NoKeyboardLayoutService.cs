/*
 * Offers no keyboard layouts. Lookups give null or empty results, the layout id is empty,
 * TrySetLayoutId returns true without changing anything, and LayoutIdChanged is never raised.
 */
using SelmeNex.Domain.Interfaces;
using System;

namespace SelmeNex.App.Remote
{
    public class NoKeyboardLayoutService : IKeyboardLayoutService
    {
#pragma warning disable 67
        public event EventHandler<string> LayoutIdChanged;
#pragma warning restore 67

        public KeyboardLayout GetLayout(string layoutId)
        {
            return null;
        }

        public KeyboardLayout[] GetLayouts()
        {
            return new KeyboardLayout[0];
        }

        public string GetLayoutId()
        {
            return string.Empty;
        }

        public bool TrySetLayoutId(string layoutId)
        {
            return true;
        }
    }
}
