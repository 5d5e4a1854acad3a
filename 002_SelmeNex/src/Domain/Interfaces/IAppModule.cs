using System;
using Autofac;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// A part of the app started while the splash screen shows; disposing the result stops it.
    /// </summary>
    public interface IAppModule
    {
        string Name { get; }
        IDisposable Start(IContainer container, bool wasRestartedToCompleteOperation, bool shouldCleanCurrent, string[] args);
    }
}
