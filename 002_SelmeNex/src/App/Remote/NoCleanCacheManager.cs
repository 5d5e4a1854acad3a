/*
 * Does no cache cleaning. It never asks for a profile clean before startup, ignores lifecycle
 * notifications, and CleanCache emits a single Unit for any URL.
 */
using SelmeNex.Domain.Interfaces;
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace SelmeNex.App.Remote
{
    public class NoCleanCacheManager : ICleanCacheManager
    {
        public bool ShouldCleanCurrentProfileOnBeforeStartup()
        {
            return false;
        }

        public void OnShutdownComplete()
        {
            
        }

        public void OnStartupComplete()
        {
           
        }

        public IObservable<Unit> CleanCache(string url = null)
        {
            return Unit.Default.ToObservable();
        }
    }
}
