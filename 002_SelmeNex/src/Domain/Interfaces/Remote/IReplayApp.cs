/*
 * Controls the test-preparation lifecycle. It stores, reads and removes a backup TestPackage,
 * prepares with a package under a cancellation token, and cleans test-specific setup. It also
 * locks down the browser, sets up a backup remote, pairs and unpairs with a remote, and restarts.
 */
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IReplayApp
    {
        string StartupUrl();
        string AppProfileDirectory { get; }
        string AppWorkingDirectory { get; }
        string AppPrepationDirectory { get; }
        //Prepare this remote for a specific student use case
        void BackupTestPackage(TestPackage package, string preparationZip);
        TestPackage GetBackupTestPackage();
        void RemoveBackupPackage();
        /// <summary>
        /// restoreBackupOnClean defaults to true, so a bare Clean() call takes the restoring path
        /// unless the caller passes false.
        /// </summary>
        IObservable<Unit> Clean(bool restoreBackupOnClean = true); //Undo all test-specific setup
        /// <summary>
        /// The CancellationToken lets the caller cancel a preparation in progress.
        /// bypassRestoreHack defaults to false.
        /// </summary>
        IObservable<bool> PrepareWith(TestPackage package, CancellationToken cancellation, bool bypassRestoreHack = false);
        Task<bool> LockDownBrowser(LockDownBrowserMsg msg);
        Task<bool> SetupAsBackupRemote(SecondaryRemoteInfoMsg backupDevice, string host);
        void AddSecondaryRemoteInfo(string ipAddress);
        void SetupRemoteChannel(IEventService remoteEvents);
        void Pair(string remoteUrl);
        IObservable<string> UnPair();
        void Restart(bool reset = false);
    }
}
