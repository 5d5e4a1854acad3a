/*
 * Implements the macOS clipboard provider: Clean returns an observable whose action clears the
 * general pasteboard, and LookupLockingProcess always reports an unknown process with id "0".
 */
using SelmeNex.Domain.Interfaces;
using Rxns;

namespace SelmeNex.macOS.App
{
    public class MacClipboardManager : IClipboardProvider
    {
        public IObservable<System.Reactive.Unit> Clean()
        {
            return Rxn.Create(() =>
            {
                AppKit.NSPasteboard.GeneralPasteboard.ClearContents();
            });
        }

        public Tuple<string, string> LookupLockingProcess()
        {
            return new Tuple<string, string>("<unknown>", "0");
        }
    }
}
