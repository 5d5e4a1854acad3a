using System;
using System.Threading;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The folder test packages are imported into and served from, plus its device record.
    /// </summary>
    public interface IProfileManager
    {
        string GetOrCreateProfileDirectory();
        bool Clean();
        void SetProfileDeviceRecord(DeviceRecord deviceRecord);
        DeviceRecord GetProfileDeviceRecord();
        /// <summary>
        /// Emits the path of the imported package once it is in place.
        /// </summary>
        IObservable<string> Import(string srcPath, CancellationToken cancel);
    }
}
