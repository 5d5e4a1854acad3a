using System;
using System.Threading;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The processes running on this machine.
    /// </summary>
    public interface IOsProcessProvider
    {
        IObservable<RunningProcess> GetMyProcesses(IObservable<RunningProcess> processes);
        RunningProcess[] GetAllProcesses(CancellationToken ct);
        IObservable<RunningProcess> GetNewProcesses();
    }
}
