/*
 * Clipboard provider for MAUI: there is no lock lookup, so it returns a pair of empty strings, and
 * Clean empties the clipboard and emits one Unit when the async set completes.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Rxns;
using Rxns.Interfaces;
using SelmeNex.Domain.Interfaces;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace SelmeNex.Maui.App;

public class MauiClipboardManager : IClipboardProvider
{
    public Tuple<string, string> LookupLockingProcess()
    {
        return new Tuple<string, string>("", "");
    }

    public IObservable<Unit> Clean()
    {
        return Rxn.Create(
                () => Clipboard.SetTextAsync(string.Empty).ToObservable()).Select(
            _ => new Unit());
    }
}
