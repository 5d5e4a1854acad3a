/*
 * Sees no processes. GetMyProcesses logs and passes its input through unfiltered, GetAllProcesses
 * returns an empty array, and GetNewProcesses returns a fresh subject that nothing feeds, so it
 * never emits.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using System;
using System.Linq;
using System.Reactive.Subjects;

using System.Runtime.CompilerServices;



namespace SelmeNex.App.Remote
{
    public class NoProcessProvider : IOsProcessProvider
    {      
        public IObservable<RunningProcess> GetMyProcesses(IObservable<RunningProcess> processes)
        {
            Logger.LogDebug("No processes provider implemented");

            return processes;
        }

        public RunningProcess[] GetAllProcesses(System.Threading.CancellationToken ct)
        {
            Logger.LogDebug("No processes provider implemented");

            return Enumerable.Empty<RunningProcess>().ToArray();
        }

        public IObservable<RunningProcess> GetNewProcesses ()
        {
            return new Subject<RunningProcess>();
        }
    }
}
