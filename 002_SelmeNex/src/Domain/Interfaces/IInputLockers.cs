using System;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// While enabled, drops presses of the locked mouse buttons.
    /// </summary>
    public interface IMouseInputLocker : IDisposable
    {
        bool Enabled { get; set; }
        void LockMouseButton(MouseButton button);
        void UnlockMouseButton(MouseButton button);
    }

    /// <summary>
    /// While enabled, drops the locked key combinations.
    /// </summary>
    public interface IKeyboardInputLocker : IDisposable
    {
        bool Enabled { get; set; }
        void LockKeyCombinationSequence(params KeyCombination[] sequence);
        void UnlockKeyCombinationSequence(params KeyCombination[] sequence);
    }
}
