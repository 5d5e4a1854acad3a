using System;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Holds whether the browser is locked down; Status reports the current value, then changes.
    /// </summary>
    public interface ILockedDownBrowserService : IDisposable
    {
        IObservable<LockDownStatus> Status { get; }
        LockDownStatus GetStatus();
        void SetStatus(LockDownStatus newStatus);
    }
}
