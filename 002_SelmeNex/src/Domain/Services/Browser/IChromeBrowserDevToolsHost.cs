/*
 * Disposable DevTools host. It runs a method with name/value string parameters and yields a
 * DevToolsResult, while raw messages and typed events arrive as separate streams.
 */
using System;
using System.Collections.Generic;
using System.Reactive;

namespace SelmeNex.Domain.Services.Browser
{
    public interface IChromeBrowserDevToolsHost: IDisposable
    {
        IObservable<DevToolsResult> Run(string method, params KeyValuePair<string, string>[] parameters);
        IObservable<string> Messages { get; }
        IObservable<DevToolsEvent> Events { get; }
    }
}
