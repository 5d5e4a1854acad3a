/*
 * Closes no processes. Start only logs and Stop does nothing. GetCurrentProhibitedProcessNames
 * completes at once with no names, and CloseProhibitedProcesses logs and reports success with
 * true.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security.Principal;

namespace SelmeNex.App.Remote
{
    public class NoProcessReaper : IProcessReaper
    {
        public void Start()
        {
            Logger.LogDebug("No process reaper enabled");
        }

        public void Stop()
        {

        }
        
        public IObservable<string> GetCurrentProhibitedProcessNames()
        {
            return Observable.Empty<string>();
        }

        public IObservable<bool> CloseProhibitedProcesses()
        {
            Logger.LogDebug("No process reaper enabled");
            return true.ToObservable();
        }
    }
}
