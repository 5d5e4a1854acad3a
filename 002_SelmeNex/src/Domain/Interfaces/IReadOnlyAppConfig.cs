namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Read view of the device configuration; changes go through the config manager's Modify.
    /// </summary>
    public interface IReadOnlyAppConfig
    {
        string DeviceId { get; }
        string DeviceName { get; }
        string StartUrl { get; }
        string StartupPath { get; }
        bool ShouldClean { get; }
        bool ShouldCleanSafe { get; }
        bool WasCleaned { get; }
        bool EnableRemote { get; }
        bool EnableOnline { get; }
    }
}
