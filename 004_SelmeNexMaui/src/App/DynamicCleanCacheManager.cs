/*
 * Forwards cache cleaning to the static DoCleanCache delegate; the startup and shutdown hooks do
 * nothing and pre-startup profile cleaning is always declined.
 */
#nullable enable annotations
using System;
using System.Reactive;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;

namespace SelmeNex.Maui.App;

public class DynamicCleanCacheManager : ICleanCacheManager
{
    public static Func<string?, IObservable<Unit>?> DoCleanCache;

    public bool ShouldCleanCurrentProfileOnBeforeStartup() => false;

    public void OnShutdownComplete()
    {

    }

    public void OnStartupComplete()
    {

    }

    /// <summary>
    /// Yields null while the delegate is unassigned.
    /// </summary>
    public IObservable<Unit>? CleanCache(string? url = null) => DoCleanCache?.Invoke(url);
}
