using System;
using System.Reactive;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Cleans up before the modules load.
    /// </summary>
    public interface IAppPreCleaner
    {
        IObservable<Unit> PreClean(bool wasRestarted, bool wasReset, bool shouldCleanCurrent);
    }

    /// <summary>
    /// Cleans up after the browser closed.
    /// </summary>
    public interface IAppPostCleaner
    {
        IObservable<Unit> PostClean(bool wasRestarted, bool wasReset, bool wasSaved);
    }
}
