/*
 * Keeps older browser-facing calls: two one-way notifications and two queries whose string results
 * arrive as observables.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Any use of this interface raises an Obsolete compiler warning, not an error, because the
    /// attribute has no error flag.
    /// </summary>
    [Obsolete("These operations were deprecated, but are still maintained to support backwards compatible with legacy branches / \"Online\" test players")]
    public interface IReplayJsLegacyBroswerApi
    {
        void NotifyInitialized();
        IObservable<string> GetAppVersionInfo();
        IObservable<string> GetDeviceRecord();
        void RequestTermination();
    }
}
