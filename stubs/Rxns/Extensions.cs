// Replacement for the Rxns library (not served by any registry): written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Rxns
{
    /// <summary>
    /// Something that owns resources and disposes them when it is disposed itself.
    /// </summary>
    public interface IManageResources
    {
        void OnDispose(IDisposable resource);
    }

    public static class RxnSchedulers
    {
        /// <summary>
        /// Runs work straight away on the calling thread.
        /// </summary>
        public static IScheduler Immediate => ImmediateScheduler.Instance;
    }

    public static class RxnExtensions
    {
        /// <summary>
        /// Disposes every resource, then empties the collection so nothing is disposed twice.
        /// </summary>
        public static void DisposeAll(this ICollection<IDisposable> resources)
        {
            var all = resources.ToArray();
            if (!resources.IsReadOnly)
                resources.Clear();

            foreach (var r in all)
                r?.Dispose();
        }

        /// <summary>
        /// Subscribes, sending errors to the callback, or logging them when there is none.
        /// </summary>
        public static IDisposable Until<T>(this IObservable<T> source, Action<Exception> onError = null)
        {
            return source.Subscribe(_ => { }, e =>
            {
                if (onError != null)
                    onError(e);
                else
                    e.ToString().LogError("Until");
            });
        }

        public static IObservable<T> FinallyR<T>(this IObservable<T> source, Action finallyAction)
        {
            return source.Finally(finallyAction);
        }

        /// <summary>
        /// Runs the action for the values that pass the test, passing every value on.
        /// </summary>
        public static IObservable<T> If<T>(this IObservable<T> source, Func<T, bool> test, Action<T> action)
        {
            return source.Do(v =>
            {
                if (test(v))
                    action(v);
            });
        }

        /// <summary>
        /// Collapses bursts: the first value of a burst passes at once, and when no value has
        /// come for the window, the burst's last value follows if there was more than one.
        /// </summary>
        public static IObservable<T> BufferFirstLast<T>(this IObservable<T> source, TimeSpan window, IScheduler scheduler = null)
        {
            scheduler = scheduler ?? Scheduler.Default;

            return Observable.Create<T>(o =>
            {
                var gate = new object();
                var timer = new SerialDisposable();
                var inBurst = false;
                var hasLast = false;
                var last = default(T);

                var sub = source.Subscribe(v =>
                {
                    lock (gate)
                    {
                        if (!inBurst)
                        {
                            inBurst = true;
                            o.OnNext(v);
                        }
                        else
                        {
                            last = v;
                            hasLast = true;
                        }

                        timer.Disposable = scheduler.Schedule(window, () =>
                        {
                            lock (gate)
                            {
                                inBurst = false;
                                if (hasLast)
                                {
                                    hasLast = false;
                                    o.OnNext(last);
                                }
                            }
                        });
                    }
                }, e =>
                {
                    lock (gate)
                    {
                        timer.Dispose();
                        o.OnError(e);
                    }
                }, () =>
                {
                    lock (gate)
                    {
                        timer.Dispose();
                        if (hasLast)
                            o.OnNext(last);
                        o.OnCompleted();
                    }
                });

                return new CompositeDisposable(sub, timer);
            });
        }

        /// <summary>
        /// Hooks used to turn recorded messages into text and back; Newtonsoft by default.
        /// </summary>
        public static Func<object, string> SerialiseImpl = obj => JsonConvert.SerializeObject(obj);
        public static Func<Type, string, object> DeserialiseImpl = (type, json) => JsonConvert.DeserializeObject(json, type);

        /// <summary>
        /// Schedules the action straight away; the result signals once it has run.
        /// </summary>
        public static IObservable<Unit> Run(this IScheduler scheduler, Action action)
        {
            return Observable.Start(action, scheduler);
        }

        /// <summary>
        /// On subscription, calls the factory on the scheduler and passes on what it emits.
        /// </summary>
        public static IObservable<T> Run<T>(this IScheduler scheduler, Func<IObservable<T>> factory)
        {
            return Observable.Defer(factory).SubscribeOn(scheduler);
        }

        /// <summary>
        /// Wraps the resource so its disposal is logged under the given name.
        /// </summary>
        public static IDisposable UnloadWith(this IDisposable resource, string name)
        {
            return Disposable.Create(() =>
            {
                ("Unloading " + name).LogDebug();
                resource?.Dispose();
            });
        }

        public static void AddOrReplace<TKey, TValue>(this IDictionary<TKey, TValue> items, TKey key, TValue value)
        {
            items[key] = value;
        }

        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        public static string ToStringEach<T>(this IEnumerable<T> items, string separator = ",")
        {
            return items == null ? string.Empty : string.Join(separator, items);
        }

        public static IObservable<T> ToObservableSequence<T>(this IEnumerable<T> items)
        {
            return Observable.ToObservable(items);
        }

        /// <summary>
        /// MD5 of the bytes as dash-separated hex, e.g. "AA-39-DF-...".
        /// </summary>
        public static string ComputeHash(this byte[] bytes)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(bytes));
        }

        /// <summary>
        /// Reads a public property or field by name; null when there is none.
        /// </summary>
        public static object GetProperty(this object obj, string name)
        {
            var type = obj.GetType();
            var prop = type.GetProperty(name);
            if (prop != null)
                return prop.GetValue(obj);
            return type.GetField(name)?.GetValue(obj);
        }

        /// <summary>
        /// Posts the value as JSON; with ensureSuccess a non-success status faults the task.
        /// </summary>
        public static async Task<HttpResponseMessage> PostAsJsonAsync(this HttpClient client, string url, object value, bool ensureSuccess = false)
        {
            var content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
            var response = await client.PostAsync(url, content).ConfigureAwait(false);
            if (ensureSuccess)
                response.EnsureSuccessStatusCode();
            return response;
        }

        public static TimeSpan Seconds(this int seconds)
        {
            return TimeSpan.FromSeconds(seconds);
        }
    }
}
