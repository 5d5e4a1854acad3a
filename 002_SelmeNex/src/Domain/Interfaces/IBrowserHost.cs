using System;
using System.Reactive;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The native window that hosts the browser and the screen lockdowns applied to it.
    /// </summary>
    public interface IBrowserHost
    {
        /// <summary>
        /// Signals once the host is ready for the browser.
        /// </summary>
        IObservable<Unit> Init();
        IObservable<bool> IsInForeground();
        IObservable<Unit> MakeFullScreen();
        IObservable<Unit> MakeNormalScreen();
        IObservable<Unit> BlackoutScreen();
        IDisposable BlackoutOtherScreens();
        IDisposable RestoreFromBlackout();
        IDisposable SetTopMost(bool isTop);
        IDisposable StopFromSleeping();
    }
}
