/*
 * Collects Rx helper extensions: turning a Task into an observable, running work on a
 * SynchronizationContext, catching errors while raising a signal, registering disposables, and a
 * blocking timed wait. The Run overloads post their work to the context and report results to the
 * subscriber from inside the posted callback. The CatchAndSignal overloads turn a failing source
 * into one that completes empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Helpers;
using Rxns;

namespace SelmeNex.Domain.Services.Application
{
    public static class Rxnx
    {
        public static IObservable<T> Create<T>(Func<Task<T>> action)
        {
            return Observable.Create<T>(o =>
            {
                try
                {
                    // A fault is passed on as the task's AggregateException. A cancelled task has
                    // no Exception, so it becomes a TaskCanceledException.
                    action().ContinueWith(result =>
                    {
                        if (result.IsFaulted || result.IsCanceled)
                        {
                            o.OnError(result.Exception ?? (Exception)new TaskCanceledException(result));
                            o.OnCompleted();
                        }
                        else
                        {
                            o.OnNext(result.Result);
                            o.OnCompleted();
                        }
                    });
                    // The task is not tied to the subscription, so disposing it neither cancels
                    // the task nor stops its notifications.
                    return Disposable.Empty;
                }
                catch (Exception e)
                {
                    // Catches only a synchronous throw from action itself, before a Task is
                    // returned.
                    o.OnError(e);
                    return Disposable.Empty;
                }
            });
        }


        /// <summary>
        /// Returns the same object so that registration can sit at the end of a fluent chain.
        /// </summary>
        public static T DisposedBy1<T>(this T obj, IList<IDisposable> resources) where T : IDisposable
        {
            resources.Add(obj);

            return obj;
        }

        /// <summary>
        /// Stores obj in the caller's variable and replaces whatever it held without disposing it.
        /// </summary>
        public static IDisposable DisposedBy1(this IDisposable obj, ref IDisposable resource)
        {
            resource = obj;

            return obj;
        }
        
        public static IObservable<T> Run<T>(this SynchronizationContext sc, Func<IObservable<T>> toRun)
        {
            return Rxn.DfrCreate<T>(o =>
            {
                // Returned before the posted callback runs. If the subscriber disposes first,
                // SingleAssignmentDisposable disposes the inner subscription as soon as it is
                // assigned.
                var inner = new SingleAssignmentDisposable();
                // Defer makes toRun itself execute on the context, not on the subscribing thread.
                sc.Post(_ => inner.Disposable = Observable.Defer(toRun).Subscribe(o), null);

                return inner;
            });
        }
        
        public static IObservable<Unit> Run(this SynchronizationContext sc, Action toRun)
        {
            // The lambda returns Unit, not an observable, so this call binds to the Func<T>
            // overload and emits a single Unit after toRun finishes.
            return sc.Run(() =>
            {
                toRun();
                return Unit.Default;
            });
        }

        public static IObservable<T> Run<T>(this SynchronizationContext sc, Func<T> toRun)
        {
            return Rxn.DfrCreate<T>(o =>
            {
                sc.Post(_ =>
                {
                    T result;
                    // Only toRun is guarded here. An exception thrown by the observer's OnNext or
                    // OnCompleted is not turned into OnError.
                    try
                    {
                        result = toRun();
                    }
                    catch (Exception e)
                    {
                        o.OnError(e);
                        return;
                    }
                    o.OnNext(result);
                    o.OnCompleted();
                }, null);

                // Disposing the subscription cannot withdraw the callback that was already posted.
                return Disposable.Empty;
            });
        }

        public static CompositeDisposable ToDisposable(this IEnumerable<IDisposable> resources)
        {
            return new CompositeDisposable(resources);
        }

        public static IObservable<T> CatchAndSignal<T>(this IObservable<T> source, ISubject<Unit> signal, Action<Exception> error)
        {
            return source.Catch<T, Exception>(e =>
            {
                error(e);

                // Scheduled on CurrentThreadScheduler, so the signal runs on this thread. If error
                // throws, neither the signal nor the empty completion happens.
                Scheduler.Schedule(CurrentThreadScheduler.Instance, () => signal.OnNext(Unit.Default));

                // Returning Empty ends the sequence with completion instead of an error.
                return Observable.Empty<T>();
            });
        }
        
        public static IObservable<T> IIf<T>(this IObservable<T> source, Func<T, bool> ifTrue, Action<T> @do)
        {
            // Every element passes through unchanged, and @do runs only for elements where ifTrue
            // holds.
            return source.If(ifTrue, @do);
        }

        static IObservable<T> If<T>(this IObservable<T> source, Func<T, bool> ifTrue, Action<T> @do)
        {
            return source.Do(e =>
            {
                if (ifTrue(e))
                    @do(e);
            });
        }

        public static IObservable<T> CatchAndSignal<T>(this IObservable<T> source, Action signal, Action<Exception> error)
        {
            return source.Catch<T, Exception>(e =>
            {
                try
                {
                    // A throw from error or from scheduling the signal is logged with the original
                    // error's message, and the sequence still completes empty.
                    error(e);

                    Scheduler.Schedule(CurrentThreadScheduler.Instance, () => signal());
                }
                catch (Exception exExceptionAlertingCatch)
                {
                    Logger.LogError("Failed catchAndSignal " + e.Message, exExceptionAlertingCatch);
                }

                return Observable.Empty<T>();
            });
        }


        public static bool IsNullOrWhiteSpace(this string str)
        {
            // Because this is a static call, it returns true for a null receiver instead of
            // throwing.
            return string.IsNullOrWhiteSpace(str);
        }

        public static void SpinWait(this TimeSpan toSpin)
        {
            // Waits by wall clock: each pass sleeps 50 ms and then spins, so the wait overshoots.
            // For 120 ms, the checks at about 0, 50 and 100 ms pass, and the loop ends near 150
            // ms. A zero or negative span returns at once.
            var start = DateTime.Now;

            while (DateTime.Now - start < toSpin)
            {
                Thread.Sleep(50);
                Thread.SpinWait(1000);
            }
        }
    }
}
