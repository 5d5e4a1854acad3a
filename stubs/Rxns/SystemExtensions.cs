// Replacement for the Rxns library (not served by any registry): written from this project's callers.
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Rxns;

// These live in System so that every file with "using System;" can call them.
namespace System
{
    public static class RxnSystemExtensions
    {
        public static T DisposedBy<T>(this T obj, ICollection<IDisposable> resources) where T : IDisposable
        {
            resources.Add(obj);
            return obj;
        }

        public static T DisposedBy<T>(this T obj, CompositeDisposable resources) where T : IDisposable
        {
            resources.Add(obj);
            return obj;
        }

        public static T DisposedBy<T>(this T obj, IManageResources owner) where T : IDisposable
        {
            owner.OnDispose(obj);
            return obj;
        }

        /// <summary>
        /// Blocks until the first value arrives and returns it; default when the source ends empty.
        /// </summary>
        public static T Value<T>(this IObservable<T> source)
        {
            return source.FirstOrDefaultAsync().Wait();
        }

        /// <summary>
        /// Blocks until the source completes and returns its last value; default when empty.
        /// </summary>
        public static T WaitR<T>(this IObservable<T> source)
        {
            return source.LastOrDefaultAsync().Wait();
        }

        /// <summary>
        /// Emits the value and completes.
        /// </summary>
        public static IObservable<T> ToObservable<T>(this T value, IScheduler scheduler = null)
        {
            return scheduler == null ? Observable.Return(value) : Observable.Return(value, scheduler);
        }

        /// <summary>
        /// Emits one Unit when the task finishes, or its error. The bool is never read: as an
        /// optional parameter that System.Reactive's ToObservable(Task) does not have, it makes
        /// the compiler pick that one where it is imported too, and this one over the value
        /// overload where it is not.
        /// </summary>
        public static IObservable<Unit> ToObservable(this Task task, bool rankAfterReactive = true)
        {
            return TaskObservableExtensions.ToObservable(task);
        }

        public static bool BasicallyEquals(this string str, string other)
        {
            return string.Equals(str, other, StringComparison.OrdinalIgnoreCase);
        }

        public static bool BasicallyContains(this string str, string part)
        {
            if (str == null || part == null)
                return false;
            return str.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsNullOrWhitespace(this string str)
        {
            return string.IsNullOrWhiteSpace(str);
        }

        public static bool IsNotNullOrWhiteSpace(this string str)
        {
            return !string.IsNullOrWhiteSpace(str);
        }

        public static bool AnyItems<T>(this IEnumerable<T> items)
        {
            return items != null && items.Any();
        }
    }
}
