/*
 * Drives the top-level screens. Splash and shutdown screens pass an IStatusForm to a
 * caller-supplied function, and the browser form reports its ExitType.
 */
using System;
using System.Reactive;

namespace SelmeNex.Domain.Interfaces
{
    public interface IReplayUIFactory
    {
        void Init(string[] args);
        IObservable<Unit> ShowSplashScreen(Func<IStatusForm, IObservable<Unit>> onShow);
        IObservable<ExitType> ShowBrowserForm(string url);
        IObservable<Unit> ShowShutdownScreen(Func<IStatusForm, IObservable<Unit>> action);
    }
}
