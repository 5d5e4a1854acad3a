/*
 * Polls the battery provider every five seconds from construction and raises StatusChanged only
 * when the charging flag or level differs from the last status seen. GetStatus reads the provider
 * directly on demand. The polling subscription is held in _watchTask until Dispose ends it and
 * clears the event's handlers.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.App;
using Rxns;

namespace SelmeNex.App
{
    /// <summary>
    /// Manages battery service
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global", Justification = "Used from js")]
    public class BatteryService : IBatteryService, IDisposeOnCloseBrowser
    {
        private readonly IBatteryStatusProvider _battery;

        /// <summary>
        /// Read only inside the constructor, so replacing it affects services created afterwards,
        /// not ones already polling.
        /// </summary>
        public static IScheduler WatchScheduler = Scheduler.Default;
        private IDisposable _watchTask;

        public ReplayComponentType ShutdownSequence => ReplayComponentType.UsesBrowser;

        public BatteryService(IBatteryStatusProvider battery)
        {

            _battery = battery;

            _watchTask = WatchStatusChanged();
        }


        public event EventHandler<BatteryStatus> StatusChanged;

        public BatteryStatus GetStatus() => _battery.GetStatus().Value();

        public void Dispose()
        {
            Logger.LogDebug("Batteryservice disposed");
            _watchTask?.Dispose();
            _watchTask = null;
            StatusChanged = null;
        }


        /// <summary>
        /// Polls the device for battery status changes and fires them off via StatusChanged event
        /// </summary>
        private IDisposable WatchStatusChanged()
        {
            // Captured by the pipeline, so the last reported status carries across ticks; starting
            // at null means the first non-null reading always raises StatusChanged.
            BatteryStatus curStatus = null;

            var pollingInterval = TimeSpan.FromMilliseconds(5000);

            // The first tick comes after one interval, not at once, so nothing is reported during
            // the first five seconds.
            var updateStatus = Observable.Timer(pollingInterval, pollingInterval, WatchScheduler)
                .Select(_ => GetStatus())
                .Where(newStatus => !AreStatusesEqual(curStatus, newStatus))
                .Do(newStatus =>
                {
                    curStatus = newStatus;
                    StatusChanged?.Invoke(this, curStatus);
                });

            return Rxn.MakeReliable(() => updateStatus, error => Logger.LogError("While updating battery status", error)).CatchAndLogErrors();
        }

        /// <summary>
        /// Equal when both are null or when charging flag and level both match; a null against a
        /// non-null status counts as a change.
        /// </summary>
        private static bool AreStatusesEqual(BatteryStatus a, BatteryStatus b) =>
            a == null && b == null || a?.IsCharging == b?.IsCharging && a?.Level == b?.Level;
    }
}
