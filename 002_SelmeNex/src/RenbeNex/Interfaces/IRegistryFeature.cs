/*
 * Describes machine-wide and per-user registry toggles as IRegistryFeature<bool> values. Each
 * value can be read and written, exported as a backup string, reapplied from that string, and
 * reset to a given default. The machine-wide configurator's string indexer returns the per-user
 * configurator for a sid.
 */
namespace RenbeNex.Interfaces
{
    public interface IRegistryConfigurator
    {
        IRegistryFeature<bool> UserSwitching { get; }
        IRegistryFeature<bool> PowerButton { get; }
        IRegistryFeature<bool> EaseofAccess { get; }
        IRegistryFeature<bool> DisableNotificationCenter { get; }
        IRegistryFeature<bool> AllowEdgeSwipe { get; }
        IRegistryFeature<bool> DisableRDPConnection { get; }

        /// <summary>
        /// Takes a sid string and returns that user's set of features.
        /// </summary>
        IUserRegistryConfigurator this[string sid] { get; }
    }

    public interface IRegistryFeature<TValue>
    {
        TValue Value { get; set; }
        /// <summary>
        /// GetBackupData and ApplyBackupData form a pair: the string one returns is what the other
        /// takes back.
        /// </summary>
        string GetBackupData();
        void ApplyBackupData(string data);
        /// <summary>
        /// Takes the value to reset to, so the caller chooses what the default state is.
        /// </summary>
        void RestoreDefaultState(TValue value);
    }

    public interface IUserRegistryConfigurator
    {
        IRegistryFeature<bool> LogOff { get; }
        IRegistryFeature<bool> PowerButton { get; }
        IRegistryFeature<bool> TaskManager { get; }
        IRegistryFeature<bool> GameBar { get; }
        IRegistryFeature<bool> GameDVR { get; }
        IRegistryFeature<bool> ThreeFingerSlide { get; }
        IRegistryFeature<bool> FourFingerSlide { get; }
        IRegistryFeature<bool> TouchGate { get; }
        /// <summary>
        /// These last four features declare setters, so the feature object itself can be replaced,
        /// not only its Value.
        /// </summary>
        IRegistryFeature<bool> ClipBoardHistory { get; set; }
        IRegistryFeature<bool> EnableCloudClipboard { get; set; }
        IRegistryFeature<bool> CloudClipboardAutomaticUpload { get; set; }
        IRegistryFeature<bool> DisableLockWorkstation { get; set; }
    }
}
