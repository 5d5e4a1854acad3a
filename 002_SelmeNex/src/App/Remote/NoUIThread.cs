/*
 * Runs UI work on the caller's side instead of a UI thread. Each overload logs the name, then runs
 * the delegate when the result is subscribed, passes the given observable through, or waits for a
 * delay first. throwOnFailure is not used.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using Rxns;
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace SelmeNex.App.Remote
{
    public class NoUIThread : IReplayUIThread
    {
        public IObservable<Unit> InvokeOnUiThread(string name, Action toInvoke, bool throwOnFailure = false)
        {
            Logger.LogDebug($"Running {name}");
            return Rxn.Create(() => toInvoke());
        }

        public IObservable<T> InvokeOnUiThread<T>(string name, Func<T> toInvoke, bool throwOnFailure = false)
        {
            Logger.LogDebug($"Running {name}");
            return Rxn.Create(() => toInvoke());
        }

        public IObservable<T> InvokeOnUiThread<T>(string name, IObservable<T> toInvoke)
        {
            Logger.LogDebug($"Running {name}");
            return toInvoke;
        }

        /// <summary>
        /// The action runs once for each value that Rxn.Then(after) emits, and each of those values
        /// becomes Unit.
        /// </summary>
        public IObservable<Unit> InvokeOnUiThread(string name, Action toInfo, TimeSpan after)
        {
            Logger.LogDebug($"Running {name}");
            return Rxn.Then(after).Do(_ => toInfo.Invoke()).Select(_ => Unit.Default);
        }
    }
}
