/*
 * Uses one "web" folder under the user working directory as the profile, holding the imported test
 * package and a signed device record. Import first clears the browser cache for localhost. It then
 * deletes the old package zip, waits one second, copies the new zip in and extracts it with
 * LocalDirFileProvider.RefreshFromZip, finally emitting the zip's destination path. The device
 * record is written and read as signed JSON in the same folder, which is created on demand before
 * each access.
 */
#nullable enable annotations
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Browser;
using Rxns;

namespace SelmeNex.Maui.App;

public class EmbedIOProfileManager : IProfileManager
{
    private readonly Func<IReplayBrowser> _browser;
    public string WebRoot { get; }

    public EmbedIOProfileManager(IReplayAppConsts consts, Func<IReplayBrowser> browser)
    {
        WebRoot = Path.Combine(consts.UserWorkingDirectory, "web") ?? "";

        Logger.LogDebug("Using " + WebRoot + " to serve test packages from");

        _browser = browser;


    }

    public string GetOrCreateProfileDirectory()
    {

        // Runs before every device record read or write, so the folder is recreated even if it was
        // removed after construction.
        if (!Directory.Exists(WebRoot)) Directory.CreateDirectory(WebRoot);
        return WebRoot;
    }

    protected string GetNextProfileDirectory()
    {
        return WebRoot;
    }


    /// <summary>
    /// Removes only testpackage.zip; files already extracted into the folder stay, and the result
    /// is true whether or not a zip existed.
    /// </summary>
    public bool Clean()
    {
        var testPackageZip = Path.Combine(WebRoot, "testpackage.zip");
        if (File.Exists(testPackageZip))
        {
            File.Delete(testPackageZip);
        }
        return true;
    }



    protected IObservable<string> ImportNow(string srcPath, CancellationToken cancel)
    {
        Logger.LogDebug("Cleaning existing cache");
        var dstPath = Path.Combine(WebRoot, "testpackage.zip");
        // Each later step runs once per value emitted by the previous one, so if ClearCache emits
        // nothing the zip is never copied or extracted.
        return _browser().ClearCache("http://localhost").SelectMany(_ =>
            {
                Clean();
                Logger.LogDebug("Giving device time to clean cache");
                return Rxn.Then(TimeSpan.FromSeconds(1));
            })
            .SelectMany(_ =>
            {
                    File.Copy(srcPath, dstPath, overwrite: true);
                    Logger.LogDebug($"Placed testpackage successfully into {dstPath}. Extracting...");
                
                // LastOrDefaultAsync collapses the per-zip signals of RefreshFromZip into one
                // value, so the final Select emits dstPath once the extraction has finished.
                return LocalDirFileProvider.RefreshFromZip(WebRoot, new[] { dstPath }, cancel).LastOrDefaultAsync();
            }).Select(_ => dstPath);
    }

    public void SetProfileDeviceRecord(DeviceRecord deviceRecord)
    {
        var outPath = GetDeviceRecordFilePath();
        var parentPath = new FileInfo(outPath).DirectoryName;
        if (!Directory.Exists(parentPath))
        {
            Directory.CreateDirectory(parentPath);
        }

        File.WriteAllText(outPath, deviceRecord.ToSignedJson());
    }

    public DeviceRecord GetProfileDeviceRecord()
    {
        var outPath = GetDeviceRecordFilePath();
        // A missing record file gives null instead of an exception.
        return !File.Exists(outPath) ? null : (DeviceRecord)File.ReadAllText(outPath).FromSignedJson<DeviceRecord>();
    }

    private const string DeviceRecordFileName = "__deviceRecord.json";

    private string GetDeviceRecordFilePath() => Path.Combine(GetOrCreateProfileDirectory(),DeviceRecordFileName);

    public IObservable<string> Import(string srcPath, CancellationToken cancel)
    {
        return ImportNow(srcPath, cancel);
    }
}
