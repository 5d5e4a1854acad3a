/*
 * Exposes a key combination source that never fires. Nothing pushes to the subject, so subscribers
 * get no events and no completion.
 */
using SelmeNex.Domain.Interfaces;
using System;
using System.Reactive;
using System.Reactive.Subjects;


namespace SelmeNex.App.Remote
{
    public class NoKeyPressInterceptor : IKeyCombinationsProvider
    {
        public IObservable<IKeyCombinationEventArgs> OnKeyCombination => _keys;
        private Subject<IKeyCombinationEventArgs> _keys = new Subject<IKeyCombinationEventArgs>();
    }
}
