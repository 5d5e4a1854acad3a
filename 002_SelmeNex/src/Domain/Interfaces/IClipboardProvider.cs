using System;
using System.Reactive;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The platform clipboard.
    /// </summary>
    public interface IClipboardProvider
    {
        /// <summary>
        /// Name and id of the process holding the clipboard.
        /// </summary>
        Tuple<string, string> LookupLockingProcess();
        IObservable<Unit> Clean();
    }

    /// <summary>
    /// Keeps the clipboard clean during a session.
    /// </summary>
    public interface IClipboardManager : IAppPostCleaner
    {
        IObservable<Unit> Clean();
    }
}
