/*
 * Abstract base for detection factories: subclasses supply Detect, and process names default to
 * empty.
 */
using SelmeNex.Domain.Interfaces;
using System.Collections.Generic;

namespace SelmeNex.Domain.Services.Application
{
    public abstract class AppDetectionFactory : IVmDetectionContextFactory
    {
        readonly IOsProcessProvider _processes;

        public abstract EnvironmentDetectionContext Detect();

        public AppDetectionFactory(IOsProcessProvider processes)
        {
            _processes = processes;
        }

        /// <summary>
        /// Returns a new empty array on every call unless a subclass overrides it.
        /// </summary>
        public virtual IReadOnlyCollection<string> GetProcessNames() => new string[0];
    }
}
