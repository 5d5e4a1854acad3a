using System;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Reports each key pressed together with the modifiers held at that moment.
    /// </summary>
    public interface IKeyCombinationsProvider
    {
        IObservable<IKeyCombinationEventArgs> OnKeyCombination { get; }
    }

    public interface IKeyCombinationEventArgs
    {
        KeyCombination Combination { get; }
        void Abort();
        void Proceed();
    }
}
