using System;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Battery state for the page, with an event when it changes.
    /// </summary>
    public interface IBatteryService
    {
        event EventHandler<BatteryStatus> StatusChanged;
        BatteryStatus GetStatus();
    }

    /// <summary>
    /// Reads the battery of this device.
    /// </summary>
    public interface IBatteryStatusProvider
    {
        IObservable<BatteryStatus> GetStatus();
    }
}
