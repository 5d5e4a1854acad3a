/*
 * Holds the current lockdown state in a BehaviorSubject seeded from the global OS-lockdown flag.
 * GetStatus reads that state, and a new Status subscriber receives it before later changes.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;

namespace SelmeNex.App
{
    public sealed class LockedDownBrowserService : ILockedDownBrowserService
    {
        private readonly BehaviorSubject<LockDownStatus> _status;

        public LockedDownBrowserService()
        {
            _status = new BehaviorSubject<LockDownStatus>(new LockDownStatus(ReplayApp.DEBUG_EnforceOsLockdowns));
        }

        /// <summary>
        /// Repeats are dropped as judged by LockDownStatus equality, and the immediate scheduler
        /// delivers each value on the caller's thread.
        /// </summary>
        public IObservable<LockDownStatus> Status => _status.DistinctUntilChanged().ObserveOn(Scheduler.Immediate);

        void IDisposable.Dispose()
        {
            // Disposal unlocks by pushing a false status instead of completing the subject, so
            // subscribers stay attached.
            _status.OnNext(new LockDownStatus(false));
        }

        public LockDownStatus GetStatus()
        {
            return _status.Value;
        }

        public void SetStatus(LockDownStatus newStatus)
        {
            Logger.LogDebug($"Attempted to set lockdowns {newStatus.IsLocked}");

            // Only IsLocked is copied into a new status, so the caller's instance is never stored.
            _status.OnNext(new LockDownStatus(newStatus.IsLocked));
        }
    }
}
