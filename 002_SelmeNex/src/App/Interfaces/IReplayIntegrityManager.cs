using System;
using System.Reactive;

namespace SelmeNex.App.Interfaces
{
    /// <summary>
    /// Locks the session when the app cannot keep the device locked down.
    /// </summary>
    public interface IReplayIntegrityManager
    {
        bool IsSessionLockedOut { get; set; }
        IObservable<Unit> LockScreen();
    }
}
