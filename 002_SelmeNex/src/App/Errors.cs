using System;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Rxns;
using SelmeNex.Domain.Services.Application;
namespace SelmeNex.App
{
    /// <summary>
    /// Provide common error / exception handling
    /// </summary>
    public static class Errors
    {
        // invokes each operation, catching and logging all exceptions
        public static void CatchAndLog(string msg, params Action[] operations)
        {
            // Frame 1 is the direct caller; its declaring type names the log source, or "unknown"
            // when there is none.
            var caller = new StackTrace().GetFrame(1).GetMethod().DeclaringType?.Name ?? "unknown";
            // Each operation runs even if an earlier one throws.
            foreach (var op in operations)
            {
                try
                {
                    op();
                }
                catch (Exception e)
                {
                    Logger.LogError(msg ?? "Unexpected failure", caller, e);
                }
            }
        }

        /// <summary>
        /// legacy code
        /// </summary>
        /// <param name="action"></param>
        /// <param name="message"></param>
        public static void CatchAndLog(Action action, string message = null)
        {
            // The message argument is ignored; the log always says "CAUGHT" and the caller
            // recorded is this method's class.
            CatchAndLog("CAUGHT", action);
        }

        public static T CatchAndLog<T>(string message, Func<T> action)
        {
            var caller = new StackTrace().GetFrame(1).GetMethod().DeclaringType?.Name ?? "unknown";
            try
            {
                return action();
            }
            catch (Exception e)
            {
                Logger.LogError(message ?? "Unexpected failure", caller, e);
                // On failure the caller gets default(T), e.g. null or 0, and cannot tell it apart
                // from a real result.
                return default(T);
            }
        }

        /// <summary>
        /// Monitors a task for timeouts, and will set the action as called or not
        /// depending on wether it timesout.
        /// 
        /// When the action times out, timedOutAction is wrung out
        /// The purpose of this function
        /// is to determine what the players might do on a timeout - usually show
        /// a dialog or message explaining why the process has timed out
        /// 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="toRun"></param>
        /// <param name="timeout"></param>
        /// <returns>A disposable that will cancel the monitor on the test and not fire it</returns>
        public static IDisposable MonitorTimeout(string name, Action toRun, TimeSpan timeout, Action onTimeout = null, bool throwsOnError = false)
        {
            // whats supposed to run - a player /reset / exit
            var monitorer = Observable.Timer(timeout, timeout).Do(_ =>
                {
                    Logger.LogDebug(name + " not run on scheduler yet");
                    onTimeout?.Invoke();
                })
                .CatchAndLogErrors();

            Logger.LogDebug("Running " + name);

            try
            {
                // toRun runs synchronously here; the monitor is already running while it does.
                toRun();
                 
                // The caller must dispose the returned monitor to stop the repeating timeout
                // callbacks.
                return monitorer;

            }
            catch (Exception e)
            {
                // catch any excpetions and dispose/cancel the monitoring observable
                Logger.LogError("Uncaught exception while monitoring '" + name + "'", e);
                monitorer.Dispose();
                // With throwsOnError the original exception is rethrown after the monitor stops;
                // otherwise an empty disposable is returned.
                if (throwsOnError) throw;
                return Disposable.Empty;
            }
        }

        /// <summary>
        /// Monitors a task for timeouts, and will set the action as called or not
        /// depending on wether it timesout.
        /// 
        /// When the action times out, timedOutAction is wrung out
        /// The purpose of this function
        /// is to determine what the players might do on a timeout - usually show
        /// a dialog or message explaining why the process has timed out
        /// 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="toRun"></param>
        /// <param name="timeout"></param>
        /// <returns>A disposable that will cancel the monitor on the test and not fire it</returns>
        public static IObservable<T> MonitorTimeout<T>(
            string name, IObservable<T> toRun, TimeSpan timeout, Action onTimeout = null, bool throwsOnError = false)
        {

            // monitor
            var monitorer = Observable.Timer(timeout, timeout).Do(_ =>
                {
                    Logger.LogDebug(name + " not run on scheduler yet");
                    onTimeout?.Invoke();
                })
                .CatchAndLogErrors();

            // Created per subscription, but the same monitor instance is shared by all subscribers
            // of the returned observable.
            return Rxn.Create<T>(o =>
            {
                // toRun
                Logger.LogDebug("Running " + name);

                try
                {
                     // The monitor is disposed when toRun completes, errors or is unsubscribed.
                     return toRun.FinallyR(() => monitorer.Dispose()).Subscribe(o);
                }
                catch (Exception e)
                {
                    // catch any excpetions and dispose/cancel the monitoring observable
                    Logger.LogError("Uncaught exception while monitoring '" + name + "'", e);
                    monitorer.Dispose();
                    if (throwsOnError) throw;

                    return Disposable.Empty;
                }
            });
        }
   }

}
