/*
 * Provides no clipboard access. The locking process is always reported as "<unknown>" with id "0",
 * and Clean only writes a debug line when subscribed.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using Rxns;
using System;
using System.Reactive;
using System.Reactive.Linq;


namespace SelmeNex.App.Remote
{
    public class NoClipboardManager : IClipboardProvider
    {
        public Tuple<string, string> LookupLockingProcess()
        {
            return new Tuple<string, string>("<unknown>", "0");
        }

        public IObservable<Unit> Clean()
        {
            return Rxn.Create(() => { Logger.LogDebug("No clipboard manager implemented"); });
        }
    }
}
