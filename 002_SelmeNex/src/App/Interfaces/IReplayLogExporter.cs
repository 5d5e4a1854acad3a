using System;
using System.Reactive;

namespace SelmeNex.App.Interfaces
{
    /// <summary>
    /// Hands the logs (true) or the debug tapes (false) to the user.
    /// </summary>
    public interface IReplayLogExporter
    {
        IObservable<Unit> Export(bool trueDebugLogsFalseTapes);
    }
}
