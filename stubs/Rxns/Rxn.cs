// Replacement for the Rxns library (not served by any registry): written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Rxns
{
    /// <summary>
    /// Factory helpers for observables used throughout the app.
    /// </summary>
    public static class Rxn
    {
        public static IObservable<T> Create<T>(Func<IObserver<T>, IDisposable> subscribe)
        {
            return Observable.Create<T>(o =>
            {
                try
                {
                    return subscribe(o) ?? Disposable.Empty;
                }
                catch (Exception e)
                {
                    o.OnError(e);
                    return Disposable.Empty;
                }
            });
        }

        public static IObservable<Unit> Create(Func<IObserver<Unit>, IDisposable> subscribe)
        {
            return Create<Unit>(subscribe);
        }

        /// <summary>
        /// Calls the function on subscription (on the scheduler when one is given), emits its
        /// result and completes. Errors go to OnError, or with internalFail are logged and the
        /// sequence completes empty.
        /// </summary>
        public static IObservable<T> Create<T>(Func<T> func, IScheduler scheduler = null, bool internalFail = false)
        {
            var created = Observable.Create<T>(o =>
            {
                T result;
                try
                {
                    result = func();
                }
                catch (Exception e)
                {
                    if (internalFail)
                    {
                        e.ToString().LogError("Rxn.Create");
                        o.OnCompleted();
                    }
                    else
                    {
                        o.OnError(e);
                    }
                    return Disposable.Empty;
                }
                o.OnNext(result);
                o.OnCompleted();
                return Disposable.Empty;
            });

            return scheduler == null ? created : created.SubscribeOn(scheduler);
        }

        /// <summary>
        /// Runs the action on subscription, then emits one Unit and completes.
        /// </summary>
        public static IObservable<Unit> Create(Action action)
        {
            return Create(() =>
            {
                action();
                return Unit.Default;
            });
        }

        /// <summary>
        /// Starts the task on subscription and emits its result.
        /// </summary>
        public static IObservable<T> Create<T>(Func<Task<T>> task)
        {
            return Observable.Defer(() => System.Reactive.Threading.Tasks.TaskObservableExtensions.ToObservable(task()));
        }

        /// <summary>
        /// Calls the factory on subscription and subscribes to the observable it returns.
        /// </summary>
        public static IObservable<T> Create<T>(Func<IObservable<T>> factory)
        {
            return Observable.Defer(factory);
        }

        public static IObservable<T> DfrCreate<T>(Func<IObservable<T>> factory)
        {
            return Observable.Defer(factory);
        }

        public static IObservable<T> DfrCreate<T>(Func<T> func)
        {
            return Create(func);
        }

        public static IObservable<T> DfrCreate<T>(Func<IObserver<T>, IDisposable> subscribe)
        {
            return Create(subscribe);
        }

        /// <summary>
        /// Emits after the delay; with repeat it keeps emitting every period until disposed.
        /// </summary>
        public static IObservable<long> Then(this TimeSpan after, bool repeat = false, IScheduler scheduler = null)
        {
            scheduler = scheduler ?? Scheduler.Default;
            return repeat ? Observable.Timer(after, after, scheduler) : Observable.Timer(after, scheduler);
        }

        /// <summary>
        /// Subscribes to a fresh sequence from the factory, and on error reports it and tries
        /// again after a short pause, until the sequence completes.
        /// </summary>
        public static IObservable<T> MakeReliable<T>(Func<IObservable<T>> factory, Action<Exception> onError = null)
        {
            var delay = TimeSpan.FromSeconds(1);

            return Observable.Defer(factory)
                .Catch<T, Exception>(e =>
                {
                    onError?.Invoke(e);
                    return Observable.Throw<T>(e).DelaySubscription(delay);
                })
                .Retry();
        }

        public static IObservable<T> Empty<T>()
        {
            return Observable.Empty<T>();
        }

        /// <summary>
        /// Schedules the work straight away; the resource it returns lives until a subscriber
        /// disposes its subscription. Subscribers see one Unit when the work has run.
        /// </summary>
        public static IObservable<Unit> On(IScheduler scheduler, Func<IDisposable> work)
        {
            var resource = new SingleAssignmentDisposable();
            var done = new System.Reactive.Subjects.AsyncSubject<Unit>();
            var scheduled = scheduler.Schedule(() =>
            {
                try
                {
                    resource.Disposable = work() ?? Disposable.Empty;
                    done.OnNext(Unit.Default);
                    done.OnCompleted();
                }
                catch (Exception e)
                {
                    done.OnError(e);
                }
            });

            return Observable.Create<Unit>(o => new CompositeDisposable(done.Subscribe(o), scheduled, resource));
        }

        /// <summary>
        /// Runs the selector for each item, one after another, and merges their results in order.
        /// </summary>
        public static IObservable<TResult> SelectMany<TResult, TSource>(IEnumerable<TSource> items, Func<TSource, IObservable<TResult>> selector)
        {
            return Observable.Defer(() => items.Select(selector).Concat());
        }
    }
}
