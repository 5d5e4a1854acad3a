/*
 * Each overload hands its delegate to Application.Instance.InvokeAsync as soon as it is called,
 * not when the result is subscribed, and wraps the returned Task as an observable.
 */
namespace SelmeNex.AppForms.Eto
{
    using global::Eto.Forms;

    using SelmeNex.Domain.Interfaces;

    using System;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Reactive.Threading.Tasks;

    using Unit = System.Reactive.Unit;

    public class EtoAppInstanceUiThread : IReplayUIThread
    {
        public IObservable<Unit> InvokeOnUiThread(string name, Action toInvoke, bool throwOnFailure = false)
        {
            return Application.Instance.InvokeAsync(toInvoke).ToObservable();
        }

        public IObservable<T> InvokeOnUiThread<T>(string name, Func<T> toInvoke, bool throwOnFailure = false)
        {
            return Application.Instance.InvokeAsync(toInvoke).ToObservable();
        }

        public IObservable<T> InvokeOnUiThread<T>(string name, IObservable<T> toInvoke)
        {
            // ToTask subscribes to the source on the UI thread and completes with its last value.
            // SelectMany then awaits that inner task, so only the final item reaches subscribers
            // and an empty source ends in an error.
            return Application.Instance.InvokeAsync(() => toInvoke.ToTask()).ToObservable()
                .SelectMany(async s => await s);
        }

        public IObservable<Unit> InvokeOnUiThread(string name, Action toInfo, TimeSpan after)
        {
            return Application.Instance.InvokeAsync(toInfo).ToObservable();
        }
    }
}
