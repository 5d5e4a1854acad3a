/*
 * Runs delegates and observables on the MAUI main thread for the replay UI. Every overload funnels
 * into the observable version, which dispatches to the main thread when called from another thread
 * and otherwise runs the work straight away, in both cases under a five-second timeout monitor.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using Microsoft.Maui.Controls;
using Rxns;

namespace SelmeNex.Maui.App
{
    public class XamarinScheduler : IReplayUIThread
    {
        public IObservable<Unit> InvokeOnUiThread(string name, Action toInvoke, bool throwOnFailure = false) => InvokeOnUiThread(name, Rxn.DfrCreate(() =>
        {
            toInvoke();
            return default(Unit);
        }));

        public IObservable<T> InvokeOnUiThread<T>(string name, Func<T> toInvoke, bool throwOnFailure = false) => InvokeOnUiThread(name, Rxn.DfrCreate(toInvoke));

        /// <summary>
        /// Waits for the given delay, then runs the action through the delegate overload with
        /// throwOnFailure set.
        /// </summary>
        public IObservable<Unit> InvokeOnUiThread(string name, Action toInfo, TimeSpan after) => Rxn.Then(after).SelectMany(_ => InvokeOnUiThread(name, toInfo, true));

        public IObservable<T> InvokeOnUiThread<T>(string name, IObservable<T> toInvoke)
        {
            // Deferred creation means the check below happens per subscription, on the subscribing
            // thread.
            return Rxn.DfrCreate<T>(o =>
            {
                Logger.LogDebug("How to run " + name);

                if (Device.IsInvokeRequired)
                {
                    Device.InvokeOnMainThreadAsync(() =>
                    {
                        Logger.LogDebug("Invoking scheduled task " + name);

                        Errors.MonitorTimeout(name, Rxn.DfrCreate(() => toInvoke), TimeSpan.FromSeconds(5))
                            .Subscribe(o);
                    });

                    Logger.LogDebug("Scheduled " + name + " successfully");
                }
                else
                {
                    Logger.LogDebug("Invoking " + name + " directly");
                    Errors.MonitorTimeout(name, Rxn.DfrCreate(() => toInvoke), TimeSpan.FromSeconds(5))
                        .Subscribe(o);
                }

                // Returns an empty disposable, so unsubscribing does not cancel work already
                // dispatched or running.
                return Disposable.Empty;
            }).FinallyR(() => Logger.LogInfo("TASK " + name + " ENDED"));
        }
    }
}
