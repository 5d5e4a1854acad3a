/*
 * Describes one startup step: a title, the observable work to run, a failure message and an
 * integer Priority.
 */
using System;
using System.Reactive;

namespace SelmeNex.Domain.Interfaces
{
    public interface IStartupAction
    {
        string Title { get; }
        IObservable<Unit> OnStart { get; }
        string FaileMessage { get; }
        int Priority { get; }
    }
}
