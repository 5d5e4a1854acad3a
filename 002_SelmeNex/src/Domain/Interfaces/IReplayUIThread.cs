/*
 * Runs work on the UI thread and reports completion or a value as an observable. Each call carries
 * a name, and the Action and Func overloads take a flag for throwing on failure.
 */
using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;


namespace SelmeNex.Domain.Interfaces
{
    public interface IReplayUIThread
    {
        IObservable<Unit> InvokeOnUiThread(string name, Action toInvoke, bool throwOnFailure = false);
        IObservable<T> InvokeOnUiThread<T>(string name, Func<T> toInvoke, bool throwOnFailure = false);
        IObservable<T> InvokeOnUiThread<T>(string name, IObservable<T> toInvoke);
        IObservable<Unit> InvokeOnUiThread(string name, Action toInfo, TimeSpan after);
    }
}
