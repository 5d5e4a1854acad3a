/*
 * Browser contract covering observable loading state and address, navigation, script execution and
 * console output. It also covers cache clearing, zoom, dev tools, network throttling, network
 * errors, and closing with an ExitType that OnClosed emits.
 */
using SelmeNex.Domain.Interfaces;
using System;
using System.Reactive;

namespace SelmeNex.Domain.Services.Browser
{
    /// <summary>
    /// Minimum available browser implementation
    /// </summary>
    public interface IReplayBrowser: IDisposable
    {
        IObservable<bool> IsLoading { get; }
        IObservable<string> Address { get; }
        /// <summary>
        /// ShowDevTools, Reload and SetNetworkThrottling return IDisposable, so the caller keeps
        /// the handle and disposes it when finished.
        /// </summary>
        IDisposable ShowDevTools();
        IObservable<Unit> ClearCache(string startupUrl);
        IDisposable Reload(bool shouldClearCache);
        IObservable<Unit> SetZoomLevel(double percentage);
        IObservable<string> NavigateTo(string toUrl);
        IObservable<string> Console { get; }
        IObservable<string> ExecuteScript(string script);
        void Close(ExitType reason);
        IObservable<ExitType> OnClosed { get; }
        IObservable<string> OnNetworkError { get; }
        /// <summary>
        /// Every parameter has a default, so a bare call passes offline false and zero for latency,
        /// download and upload.
        /// </summary>
        IDisposable SetNetworkThrottling(bool offline = false, int latency = 0, int download = 0, int upload = 0);
    }
}
