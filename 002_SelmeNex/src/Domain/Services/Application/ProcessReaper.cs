/*
 * Closes running programs whose names match the configured prohibited lists. OnStart runs once
 * when the app starts: it lists running processes, asks the user (unless this is a restart) and
 * closes the matches. Start then keeps a watcher running on its own thread that merges new-process
 * events with full process listings and closes any match it sees. Every close goes through
 * CloseProcessAsync, which tries a command-line taskkill, a service stop, Process.Kill and a final
 * taskkill in turn, checking for exit after each. Start, Stop and the watcher's setup thread share
 * the cancellation and subscription fields under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;
using Rxns.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
    public class ProcessReaper : IProcessReaper, IDisposeOnCloseBrowser, IStartupAction
    {
        /// <summary>
        /// Limit used by every exit check in TryDifferentWaysToKillProcessNow, and the delay before
        /// CloseProcessAsync logs that a close is taking too long.
        /// </summary>
        private static readonly TimeSpan ProcessCloseTimeout = TimeSpan.FromMilliseconds(400);
        /// <summary>
        /// Guards _cancelProcessKilling and _processKiller across Start, Stop and the setup thread
        /// that Start launches.
        /// </summary>
        private readonly object _startStopSyncObj = new object();
        private readonly IReplayAppConsts _appConsts;
        private readonly IOsProcessProvider _os;
        private readonly IReplayUIDialogFactory _dialogs;
        /// <summary>
        /// Entries whose processes are closed first with taskkill on Windows; a process matches
        /// when an entry contains its name.
        /// </summary>
        private readonly string[] _exclusionsViaCmd;
        /// <summary>
        /// These names play two parts: IsProhibited treats them as prohibited names, and
        /// TryDifferentWaysToKillProcessNow stops them as Windows services with net stop.
        /// </summary>
        private readonly string[] _serviceExclusions;
        /// <summary>
        /// Trimmed names with ".mui" and ".exe" removed, compared without regard to case, so
        /// "Foo.EXE" and "foo" are stored once.
        /// </summary>
        private readonly HashSet<string> _prohibitedNames;
        private Task                 _processKillingLoopTask;
        private CancellationTokenSource _cancelProcessKilling;
        /// <summary>
        /// Subscription of the running watcher; a non-null value here means Start's setup finished
        /// and was not superseded by a Stop.
        /// </summary>
        private IDisposable          _processKiller;

        public ReplayComponentType ShutdownSequence
        {
            get { return ReplayComponentType.UsesBrowser; }
        }

        public string Title => "Closing prohibited applications…";

        public int Priority => 2;

        public IObservable<Unit> OnStart
        {
            get
            {
                // The returned observable emits one Unit and completes when nothing has to be
                // closed or closing went through; it errors when the user declines, or when
                // closing fails and FEATURE_BlockProhibitedAppFailures is set.
                return Rxn.Create<Unit>(
                    o =>
                    {
                        // If neither flag is set, no process is even listed and start-up continues
                        // at once.
                        if (!ReplayApp.DEBUG_EnforceOsLockdowns && !ReplayApp.FEATURE_ProcessReaper)
                        {
                            o.OnNext(default(Unit));
                            o.OnCompleted();
                            return Disposable.Empty;
                        }

                        var prohibitedProcesses = _os.GetAllProcesses(CancellationToken.None)
                            .Where(IsProhibited)
                            .ToArray();

                        // No matches means no dialog and no closing.
                        if (!prohibitedProcesses.AnyItems())
                        {
                            o.OnNext(default(Unit));
                            o.OnCompleted();
                            return Disposable.Empty;
                        }

                        var question = new StringBuilder();
                        question.AppendLine(
                            "Your computer needs to close some programs and background processes in order to run the test securely.");
                        question.AppendLine("Do you want to close applications listed below?");
                        question.AppendLine();
                        // Names are de-duplicated, so processes [a(1), a(2), b(3)] are listed as
                        // "a, b" even though three processes will be closed.
                        question.AppendLine(string.Join(", ", prohibitedProcesses.Select(p => p.Name).Distinct()));

                        // A restart argument means the user already agreed on an earlier run, so
                        // the dialog is skipped and OK is assumed; the disposable from
                        // Logger.CatchAndLogErrors becomes this subscription's disposable.
                        return Logger.CatchAndLogErrors
                            ((_appConsts.args.Contains(SelmeNex.App.ReplayAppWorkflow.IsRestartArg)
                                ? AppDialogResult.OK.ToObservable()
                                : _dialogs.ShowQuestion(question.ToString(), "Prohibited processes detected!"))
                             .Do(r =>
                                {
                                    if (r == AppDialogResult.OK)
                                    {
                                        // Every matched process is closed, including duplicates
                                        // under one name, and only the attempts that returned
                                        // false are gathered by ToArray into a single array once
                                        // all closes finish.
                                        Logger.CatchAndLogErrors
                                            (prohibitedProcesses.ToObservableSequence()
                                                      .SelectMany(process => CloseProcessAsync(process.Name,
                                                                                               process.ProcessId,
                                                                                               CancellationToken.None, _exclusionsViaCmd, _serviceExclusions)
                                                              .Select(wasClosed => new {process.Name, wasClosed}))
                                                      .Where(attempt => !attempt.wasClosed)
                                                      .ToArray()
                                                      .Do(notClosed =>
                                                 {
                                                     // Example: if only a(2) of [a(1), a(2), b(3)] is
                                                     // still running after its close, notClosed holds one
                                                     // entry, so the message uses "application" and "this
                                                     // process".
                                                     if (notClosed.AnyItems())
                                                     {
                                                         if (ReplayApp.FEATURE_BlockProhibitedAppFailures)
                                                         {
                                                             o.OnError(new Exception(
                                                                           $"Could not automatically close prohibited application{(notClosed.Count() > 1 ? "s" : "")}:\r\n" +
                                                                           $"{notClosed.Select(f => f.Name).ToStringEach(",")}.\r\n\r\nTerminate {(notClosed.Count() > 1 ? "these processes" : "this process")} before restarting SelmeNex"));
                                                         }
                                                         else
                                                         {
                                                             // Without the blocking flag a failed close is only
                                                             // logged and start-up goes on.
                                                             Logger.LogInfo(
                                                             $"Could not automatically close prohibited application{(notClosed.Count() > 1 ? "s" : "")}:\r\n" +
                                                             $"{notClosed.Select(f => f.Name).ToStringEach(",")}.");
                                                             o.OnNext(default(Unit));
                                                             o.OnCompleted();
                                                         }
                                                     }
                                                     else
                                                     {
                                                         o.OnNext(default(Unit));
                                                         o.OnCompleted();
                                                     }
                                                 }));
                                    }
                                    else
                                    {
                                        // Any dialog result other than OK stops start-up with an
                                        // error.
                                        o.OnError(new Exception("Aborted by user."));
                                    }
                                }));
                    });
            }
        }

        /// <summary>
        /// A process is prohibited if its name is not blank and matches either a prohibited name or
        /// a service exclusion by BasicallyEquals.
        /// </summary>
        private bool IsProhibited(RunningProcess process)
        {
            if (process.Name.IsNullOrWhiteSpace())
                return false;

            if (_prohibitedNames.Any(p => process.Name.BasicallyEquals(p)))
                return true;

            if (_serviceExclusions.Any(s => process.Name.BasicallyEquals(s)))
                return true;

            return false;
        }

        public string FaileMessage { get { return "Prohibited applications not closed"; } }

        private TimeSpan ProcessKillingInterval => _appConsts.ProcessKillingInternval;

        public ProcessReaper(IProhibitedProcesses[] prohibitedProcesses,
                             IOsProcessProvider os,
                             IReplayUIDialogFactory dialogs,
                             IReplayAppConsts appConsts)
        {
            _appConsts = appConsts;
            _os = os;
            _dialogs = dialogs;
            // A provider whose ExclusionsViaCmd or ServiceExclusions is null adds nothing to that
            // list.
            _exclusionsViaCmd = prohibitedProcesses.SelectMany(p => p.ExclusionsViaCmd ?? new string[0]).ToArray();
            _serviceExclusions = prohibitedProcesses.SelectMany(p => p.ServiceExclusions ?? new string[0]).ToArray();
            // Each name is trimmed, blank names are dropped, RemoveExt runs, and blanks are
            // dropped again: " Chrome.exe " becomes "Chrome", while ".exe" becomes "" and is
            // dropped.
            _prohibitedNames = new HashSet<string>(
                prohibitedProcesses.SelectMany(p => p.Exclusions)
                       .Select(n => n?.Trim())
                       .Where(n => !string.IsNullOrWhiteSpace(n))
                       .Select(RemoveExt)
                       .Where(n => !string.IsNullOrWhiteSpace(n)),
                StringComparer.InvariantCultureIgnoreCase);
            // The count is taken after the case-insensitive set removes duplicates.
            Logger.LogInfo($"Using a prohibitied process list of {_prohibitedNames.Count()} processes", "Process reaper");
        }

        /// <summary>
        /// Starts the watcher once; further calls do nothing until Stop clears the token source.
        /// </summary>
        public void Start()
        {
            lock (_startStopSyncObj)
            {
                if (_cancelProcessKilling != null)
                {
                    return;
                }

                // The token source is kept both locally and in the field so the setup thread can
                // tell later whether it still belongs to the current Start.
                var cancel = _cancelProcessKilling = new CancellationTokenSource();

                // Setup runs on a new thread, so Start returns before the watcher is subscribed.
                Observable.Start(() =>
                                  {
                                      Thread.CurrentThread.Name = "REAPR";
                                      var processKiller
                                          = Logger.CatchAndLogErrors
                                          (Rxn
                                              .MakeReliable(() =>
                                                                {
                                                                    // Errors thrown while the watcher is being built are
                                                                    // logged and replaced by a single Unit, so the setup
                                                                    // thread still reaches the hand-over below.
                                                                    try
                                                                    {
                                                                        Logger.LogDebug("Reaper starting");
                                                                        return LookupAllProcessesWatchAndStartKilling
                                                                            (_cancelProcessKilling.Token);
                                                                    }
                                                                    catch (Exception e)
                                                                    {
                                                                        Logger.LogDebug("FATAL REAPER", e);
                                                                        return Unit.Default.ToObservable();
                                                                    }
                                                                },
                                                            e =>
                                                                {
                                                                    // Passed to Rxn.MakeReliable as its error callback;
                                                                    // it only logs.
                                                                    Logger.LogError("REAPR Failed", e);
                                                                }));
                                      // A Stop (or a new Start) while this was set up ends it here.
                                      lock (_startStopSyncObj)
                                      {
                                          // Example: Start, Stop, Start before the first setup
                                          // thread gets here; the field then holds the second
                                          // token source, so the first thread disposes the watcher
                                          // it built and leaves the second one in charge.
                                          if (_cancelProcessKilling == cancel) _processKiller = processKiller;
                                          else processKiller.Dispose();
                                      }
                                  }, NewThreadScheduler.Default);
            }
        }

        /// <summary>
        /// Disposes and clears the fields under the lock; clearing _cancelProcessKilling is what
        /// lets a later Start run again.
        /// </summary>
        public void Stop()
        {
            lock (_startStopSyncObj)
            {
                _processKiller?.Dispose();
                _processKillingLoopTask?.Dispose();
                _cancelProcessKilling?.Dispose();
                _processKiller = null;
                _processKillingLoopTask = null;
                _cancelProcessKilling = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// The merged stream gets processes from two sources: the provider's new-process events and
        /// a full listing each time 2.Seconds().Then(false) emits.
        /// </summary>
        private IObservable<Unit> LookupAllProcessesWatchAndStartKilling(CancellationToken ct)
        {
            return Rxn
                .Create<Unit>(o =>
                                  {
                                      var continuousProcessStream = 
                                          
                                          2.Seconds().Then(false)
                        .SelectMany(a => _os.GetAllProcesses(ct).ToObservable()
                        .SelectMany(s =>s));
                        
                                      // Each prohibited process is closed with the shared
                                      // exclusion lists; a failing close is turned into true so
                                      // one bad process does not end the merged stream, and close
                                      // results are not forwarded to the observer.
                                      return Logger.CatchAndLogErrors(Observable.Merge(_os.GetNewProcesses(), continuousProcessStream )
                              .Where(IsProhibited)
                              .SelectMany(process =>
                                              CloseProcessAsync(process.Name, process.ProcessId, ct, _exclusionsViaCmd, _serviceExclusions)
                                              .Catch<bool, Exception>(e => true.ToObservable()))
                              .Catch<bool, Exception>
                                  (e =>
                                       {
                                           // A cancellation ends the watcher with one Unit and
                                           // completion rather than an error; any other exception
                                           // is passed to the observer.
                                           if (e is OperationCanceledException)
                                           {
                                               o.OnNext(default(Unit));
                                               o.OnCompleted();

                                               return true.ToObservable();
                                           }
                                           o.OnError(e);
                                           return false.ToObservable();
                                       }));
                                  });
        }

        /// <summary>
        /// Emits true when the process is gone, whether killed here or already missing, and false
        /// when every way of closing it failed.
        /// </summary>
        public static IObservable<bool> CloseProcessAsync(string name,
                                                          int processId,
                                                          CancellationToken ct, string[] killWithCmd = null, string[] serviceExclusions = null)
        {
            return Rxn.MakeReliable(
                                    () =>
                                        {
                                            return Rxn.Create<bool>
                                                (
                                                 o =>
                                                     {
                                                         // Without DEBUG_EnforceOsLockdowns nothing is killed
                                                         // but true is still reported, so with only
                                                         // FEATURE_ProcessReaper set OnStart finds no
                                                         // failures.
                                                         if (!ReplayApp.DEBUG_EnforceOsLockdowns)
                                                         {
                                                             Logger.LogInfo($"Did not kill '{name}' because lockdowns disabled", "REAPR");
                                                             o.OnNext(true);
                                                             o.OnCompleted();

                                                             return Disposable.Empty;
                                                         }

                                                         var timeOutDisposable = Disposable.Empty;

                                                         try
                                                         {
                                                             // A timer that logs if this close has not finished
                                                             // within ProcessCloseTimeout; each exit path
                                                             // disposes it so the log line appears only for slow
                                                             // closes.
                                                             timeOutDisposable = (ProcessCloseTimeout
                                                                                     .Then(true)
                                                                                     .Do(_ =>
                                                                                             Logger.LogDebug($"{name} Failed to kill within 200 MilliSeconds"))
                                                                                     .CatchAndLogErrors());

                                                             Logger.LogDebug($"About to kill [{processId}]{name} ");
                                                             // The Process handle is looked up fresh by id and
                                                             // released by the using block after the kill
                                                             // attempts.
                                                             using (var process = Process.GetProcessById(processId))
                                                             {
                                                                 if (TryDifferentWaysToKillProcessNow(process, killWithCmd, serviceExclusions, ct))
                                                                 {
                                                                     timeOutDisposable.Dispose();

                                                                     o.OnNext(true);
                                                                     o.OnCompleted();
                                                                     return Disposable.Empty;
                                                                 }
                                                             }
                                                         }
                                                         catch (Exception e)
                                                         {
                                                             timeOutDisposable.Dispose();
                                                             // These messages mean the id no longer belongs to a
                                                             // running process, which counts as closed.
                                                             if (e.Message.BasicallyContains("find process with ID") ||
                                                                 e.Message.BasicallyContains("MissingProcess") ||
                                                                 e.Message.BasicallyContains("Process with an Id of"))
                                                             {
                                                                 o.OnNext(true);
                                                                 o.OnCompleted();
                                                                 return Disposable.Empty;
                                                             }
                                                             Logger.LogError("while looking up process" ,e);
                                                         }

                                                         // Reached when every attempt left the process
                                                         // running, or after a lookup error that was not a
                                                         // missing-process message.
                                                         timeOutDisposable.Dispose();
                                                         o.OnNext(false);
                                                         o.OnCompleted();

                                                         return Disposable.Empty;
                                                     });
                                        },
                                    e => { Logger.LogError("Failed to kill, retrying", e); });
        }

        /// <summary>
        /// Tries four ways in order and returns true as soon as one wait reports exit: taskkill for
        /// Windows entries in killWithCmd, net stop for a matching Windows service, Process.Kill,
        /// and taskkill by name when the first step did not already use it.
        /// </summary>
        private static bool TryDifferentWaysToKillProcessNow(Process process, string[] killWithCmd, string[] serviceExclusions,
                                                             CancellationToken cancel)
        {
            // An entry matches when it contains the process name, so entry "foo.exe" matches
            // process "foo".
            var killCmdProcessExclusion =  ReplayApp.Platform == ReplayPlatform.Windows && killWithCmd != null 
                                               && killWithCmd.Any(e => e.BasicallyContains( process.ProcessName));

            // The direction is the reverse of the command check: a service name matches when the
            // process name contains it, and only the first match is used.
            var serviceName = ReplayApp.Platform== ReplayPlatform.Windows && serviceExclusions != null ? serviceExclusions.FirstOrDefault(
                                                        s => process.ProcessName.BasicallyContains(s))
                                                    : null;

            if (killCmdProcessExclusion)
            {
                try
                {
                    ForcedClose(process.ProcessName);
                    // Each wait allows up to ProcessCloseTimeout, so a process that never exits is
                    // checked four times.
                    if (WaitProcessExitAsync(process, ProcessCloseTimeout, cancel).WaitR()) return true;
                }
                catch (Exception e)
                {
                    Logger.LogError("Unable to close process via cmd " + process.ProcessName, e);
                }
            }


            if (!serviceName.IsNullOrWhitespace())
            {
                try
                {
                    ForcedClose(serviceName: serviceName);
                    if (WaitProcessExitAsync(process, ProcessCloseTimeout, cancel).WaitR()) return true;
                }
                catch (Exception e)
                {
                    Logger.LogError("Unable to stop service " + serviceName + " for process "+process.ProcessName, e);
                }
            }

            // Off Windows the first two steps are skipped and the wait reports true, so a Kill
            // that does not throw ends the method with true.
            try
            {
                process.Kill();
                if (WaitProcessExitAsync(process, ProcessCloseTimeout, cancel).WaitR()) return true;
            }
            catch (Exception e)
            {
                Logger.LogError("Unable to kill process " + process.ProcessName, e);
            }

            if (!killCmdProcessExclusion)
            {
                // This call is outside any try, so an error in starting taskkill reaches
                // CloseProcessAsync's catch and is logged there.
                ForcedClose(processName: process.ProcessName);
            }

            // Last check after the final taskkill; its result is the method's result.
            return WaitProcessExitAsync(process, ProcessCloseTimeout, cancel).WaitR();
        }

        /// <summary>
        /// Waits up to the timeout and returns whether the process has exited. Off Windows it
        /// returns true at once.
        /// </summary>
        public static IObservable<bool> WaitProcessExitAsync(Process process, TimeSpan timeout, CancellationToken ct)
        {
            return Rxn.Create(() =>
                              {
                                  if (ReplayApp.Platform != ReplayPlatform.Windows)
                                      return true;
                                  // The limit is given to WaitForExit in whole milliseconds, so
                                  // 400 ms waits at most 400 ms.
                                  return process.WaitForExit((int) timeout.TotalMilliseconds);
                              },
                              null,
                              false);
        }

        /// <summary>
        /// Strips ".mui" first and then ".exe", ignoring case: "x.exe.mui" becomes "x", "x.mui.exe"
        /// becomes "x.mui", and null becomes "".
        /// </summary>
        private static string RemoveExt(string str)
        {
            str = str ?? string.Empty;
            var withoutMui = str.EndsWith(".mui", StringComparison.OrdinalIgnoreCase) ? str.Substring(0, str.Length - 4) : str;
            return withoutMui.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? withoutMui.Substring(0, withoutMui.Length - 4) : withoutMui;
        }

        /// <summary>
        /// Starts a hidden taskkill or net command and returns without waiting for it; callers
        /// learn the outcome by checking the target's exit.
        /// </summary>
        public static void ForcedClose(string processName = null, string serviceName = null)
        {
            if (processName.IsNullOrWhitespace() && serviceName.IsNullOrWhitespace()) return;
            // If both names are given, the service is stopped and processName is ignored.
            var isService = !serviceName.IsNullOrWhitespace();
            Process.Start(new ProcessStartInfo
                          {
                              WindowStyle = ProcessWindowStyle.Hidden,
                              FileName = isService ? "net.exe" : "taskkill.exe",
                              Arguments = isService ? ("stop " + QuoteArgument(serviceName)) : ("/IM " + QuoteArgument(processName + ".exe") + " /T /F"),
                              CreateNoWindow = true,
                          });
        }

        private static string QuoteArgument(string value)
        {
            // Embedded quotes are removed before wrapping, so my"app becomes "myapp" and null
            // becomes "".
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }
    }
}
