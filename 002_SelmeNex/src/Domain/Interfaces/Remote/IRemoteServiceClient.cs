using System;
using System.Reactive;

namespace SelmeNex.Domain.Interfaces.Remote
{
    /// <summary>
    /// These are the available interactions with the remote server that our
    /// app needs
    /// </summary>
    public interface IRemoteServiceClient
    {
        /// <summary>
        /// Emits the connection state each time it changes.
        /// </summary>
        IObservable<bool> IsConnected { get; }
        IEventService Messages { get; }
        /// <summary>
        /// Starts pairing; the outcome arrives through the accept or reject streams.
        /// </summary>
        IObservable<PairResult> TryToPair();
        IObservable<IEvent> PairingAccepted();
        IObservable<Unit> PairingRejected();
        IObservable<SecondaryRemoteInfoMsg> BackupDeviceReady();
        /// <summary>
        /// Emits each test package the server asks this device to be prepared with.
        /// </summary>
        IObservable<TestPackage> PrepareForTestRequested();
        /// <summary>
        /// Reports preparation of the given package as finished; emits whether the server accepted
        /// it.
        /// </summary>
        IObservable<bool> CompletePreparation(string testPackageId);
        IObservable<LockDownBrowserMsg> LockDownBrowser();
    }
}
