/*
 * Reports processes as they appear by comparing snapshots of the operating system's process list.
 * GetAllProcesses turns each Process into a RunningProcess and drops any that ToRunningProcess
 * cannot read. GetNewProcesses keeps the previous snapshot in _all, keyed by process ID, and
 * compares each later snapshot against it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using SelmeNex.Domain.Interfaces;
using Rxns;

namespace SelmeNex.Domain.Services.Application
{
    public class DotNetProcessProvider : IOsProcessProvider
    {
        /// <summary>
        /// Holds the last snapshot keyed by ProcessId. It is replaced on each subscription and
        /// after every comparison, so all subscribers of GetNewProcesses share it.
        /// </summary>
        private Dictionary<int, RunningProcess> _all;

        public IObservable<RunningProcess> GetMyProcesses(IObservable<RunningProcess> processes)
        {
            return processes;
        }

        public IObservable<RunningProcess> GetNewProcesses() => Rxn.Create<RunningProcess>(p =>
        {
            // The baseline is taken at subscribe time, so processes that are already running are
            // never emitted.
            _all = GetAllProcesses(CancellationToken.None)
                .ToDictionary(k => k.ProcessId, v => v);

            return Rxn.Then(TimeSpan.FromSeconds(10), true)
                .Do(_ =>
                {
                    var currentProcess = GetAllProcesses(CancellationToken.None)
                        .ToDictionary(k => k.ProcessId, v => v);

                    // Only IDs missing from the previous snapshot are pushed, and exited processes
                    // are not reported. If a new process reuses an ID between two snapshots, that
                    // ID is in both, so the process is not reported as new.
                    foreach (var k in currentProcess.Keys)
                    {
                        if(_all.ContainsKey(k) == false)
                            p.OnNext(currentProcess[k]);
                    }

                    _all = currentProcess;
                })
                .CatchAndLogErrors<long>();
        });

        public RunningProcess[] GetAllProcesses(CancellationToken ct)
        {
            return Process.GetProcesses()
                .Select(ToRunningProcess)
                .Where(p => p != null)
                .ToArray();
        }

        /// <summary>
        /// Reading Id or ProcessName can throw once a process has exited or cannot be accessed. In
        /// that case null is returned, and GetAllProcesses filters it out.
        /// </summary>
        public RunningProcess ToRunningProcess(Process p)
        {
            try
            {
                return new RunningProcess
                {
                    ProcessId = p.Id,
                    Name = p.ProcessName
                };
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
