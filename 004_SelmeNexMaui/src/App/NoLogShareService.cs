/*
 * Log share service that shares nothing: ShareFile ignores the path and returns Unit.Default as an
 * observable.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Rxns.Interfaces;
using SelmeNex.App.Interfaces;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Maui.App;

public class NoLogShareService : ILogShareService
{
    public IObservable<Unit> ShareFile(string fileToShare)
    {
        return Unit.Default.ToObservable();
    }
}
