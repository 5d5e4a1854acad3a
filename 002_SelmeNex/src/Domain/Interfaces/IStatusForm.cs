/*
 * A status screen that shows a version and runs named init or dispose steps. The failure message,
 * action and delay all default to null, so a step can be shown with only a title.
 */
using System;
using System.Reactive;

namespace SelmeNex.Domain.Interfaces
{
    public interface IStatusForm
    {
        void SetVersion(string version);
        IObservable<Unit> ShowInitStep(string title, string failMessage = null, IObservable<Unit> action = null, TimeSpan? delay = null);
        IObservable<Unit> ShowDisposeStep(string title, string failMessage = null, IObservable<Unit> action = null, TimeSpan? delay = null);

    }
}
