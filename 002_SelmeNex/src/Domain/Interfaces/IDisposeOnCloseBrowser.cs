using System;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// A component disposed when the browser closes, in the order of its ShutdownSequence.
    /// </summary>
    public interface IDisposeOnCloseBrowser : IDisposable
    {
        ReplayComponentType ShutdownSequence { get; }
    }
}
