/*
 * Abstract contract for profile-cache cleanup around startup and shutdown, plus an observable
 * CleanCache taking an optional URL; subclasses supply all behaviour.
 */
using System;
using System.Reactive;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    public abstract class CleanCacheManager : ICleanCacheManager
    {
        public abstract bool ShouldCleanCurrentProfileOnBeforeStartup();

        public abstract void OnShutdownComplete();

        public abstract void OnStartupComplete();

        public abstract IObservable<Unit> CleanCache(string url = null);
    }
}
