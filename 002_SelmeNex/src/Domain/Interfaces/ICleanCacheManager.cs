/*
 * Decides before startup whether the current profile is cleaned, is told when startup and shutdown
 * finish, and clears the cache.
 */
using System;
using System.Reactive;

namespace SelmeNex.Domain.Interfaces
{
    public interface ICleanCacheManager
    {
        bool ShouldCleanCurrentProfileOnBeforeStartup();
        void OnShutdownComplete();
        void OnStartupComplete();
        IObservable<Unit> CleanCache(string url = null);
    }
}
