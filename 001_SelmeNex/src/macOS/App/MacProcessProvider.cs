/*
 * Turns running macOS applications into RunningProcess records. Each app gives two records, one
 * named by bundle identifier and one by localized name, both with the same process id, and this
 * app's own bundle is skipped. GetNewProcesses shares a single key-value observer on the
 * workspace's runningApplications: the first notification lists every app, and later ones list
 * newly launched apps. Emissions are delayed 15 ms and shared through Publish and RefCount.
 * GetAllProcesses takes a one-off snapshot instead.
 */
using System.Reactive.Linq;
using AppKit;
using Foundation;
using SelmeNex.Domain.Interfaces;
using Rxns;
using SelmeNex.Domain;
using SelmeNex.Domain.Services.Application;

namespace SelmeNex.macOS.App;

public class MacProcessProvider : IOsProcessProvider
{
    public static readonly NSWorkspace _workspace = NSWorkspace.SharedWorkspace;

    /// <summary>
    /// RefCount adds the observer for the first subscriber, and later subscribers share that same
    /// source. Finally logs when a subscription ends.
    /// </summary>
    private static readonly IObservable<RunningProcess> _allProcesses =
        Rxn.Create<RunningProcess>(o => _workspace.AddObserver("runningApplications", NSKeyValueObservingOptions.New | NSKeyValueObservingOptions.Initial, change =>
        {
            // The initial value lists every running app, a later change the apps launched.
            var apps = change?.NewValue as NSArray;
            // A missing or non-array NewValue gives a count of 0, so the loop body never runs.
            for (nuint i = 0; i < (apps?.Count ?? 0); i++)
            {
                var app = apps.GetItem<NSRunningApplication>(i);
                Logger.LogDebug("launched " + app?.BundleIdentifier + ":" + app?.LocalizedName);
                // A null entry is logged with empty fields and then skipped.
                if (app is null)
                    continue;

                foreach (var item in ToRunningProcess(app))
                    o.OnNext(item);
            }
        }))
        .Delay(TimeSpan.FromMilliseconds(15))
        .Publish()
        .RefCount()
        .Finally(() => Logger.LogDebug("No longer detecting running applications", nameof(MacProcessProvider)));

    public IObservable<RunningProcess> GetNewProcesses() => _allProcesses;

    public RunningProcess[] GetAllProcesses(CancellationToken ct) => _workspace.RunningApplications
                                                                                 .SelectMany(ToRunningProcess)
                                                                                 .ToArray();
    /// <summary>
    /// Returns the input unchanged; no filtering happens here.
    /// </summary>
    public IObservable<RunningProcess> GetMyProcesses(IObservable<RunningProcess> processes) => processes;
    private static RunningProcess[] ToRunningProcess(NSRunningApplication app)
    {
        // Compared with BasicallyEquals against this app's own bundle identifier, so the app never
        // reports itself.
        if (app is null || app.BundleIdentifier.BasicallyEquals(NSBundle.MainBundle.BundleIdentifier))
            return Array.Empty<RunningProcess>();

        // Example: an app with identifier com.x.Y, name "Y" and pid 42 gives two records,
        // com.x.Y/42 and Y/42.
        return new[]
        {
            new RunningProcess { Name = app?.BundleIdentifier, ProcessId = app!.ProcessIdentifier },
            new RunningProcess { Name = app.LocalizedName, ProcessId = app.ProcessIdentifier }
        };
    }
}
