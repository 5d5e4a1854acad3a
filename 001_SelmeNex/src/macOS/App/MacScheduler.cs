using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using AppKit;
using Rxns;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// Runs UI work on the macOS main thread. InvokeOnMainThread runs inline when already on the
    /// main thread, otherwise it queues the work and waits for it, so nothing runs until the
    /// result is subscribed.
    /// </summary>
    public class MacScheduler : IReplayUIThread
    {
        public IObservable<Unit> InvokeOnUiThread(string name, Action toInvoke, bool throwOnFailure = false)
        {
            return InvokeOnUiThread(name, () =>
            {
                toInvoke();
                return Unit.Default;
            }, throwOnFailure);
        }

        public IObservable<T> InvokeOnUiThread<T>(string name, Func<T> toInvoke, bool throwOnFailure = false)
        {
            var work = InvokeOnUiThread(name, Rxn.DfrCreate(toInvoke));
            if (throwOnFailure)
            {
                return work;
            }

            // Without throwOnFailure a failure is logged and the result completes empty.
            return work.Catch((Exception e) =>
            {
                Logger.LogError($"UI task {name} failed", e);
                return Observable.Empty<T>();
            });
        }

        public IObservable<T> InvokeOnUiThread<T>(string name, IObservable<T> toInvoke)
        {
            return Observable.Create<T>(o =>
            {
                var subscription = new SingleAssignmentDisposable();
                NSApplication.SharedApplication.InvokeOnMainThread(() => subscription.Disposable = toInvoke.Subscribe(o));
                return subscription;
            });
        }

        /// <summary>
        /// Waits for the delay, then runs the action on the main thread; a failure reaches the
        /// subscriber.
        /// </summary>
        public IObservable<Unit> InvokeOnUiThread(string name, Action toInfo, TimeSpan after)
        {
            return Rxn.Then(after).SelectMany(_ => InvokeOnUiThread(name, toInfo, true));
        }
    }
}
