/*
 * Exports either the debug log file or the whole user working directory and passes the result to
 * the log share service. The flag is read when subscribed: the debug branch searches the app
 * working directory for the log file by name, the other zips the user working directory into a
 * fresh cache folder. Either way only the first value from the share call reaches the subscriber.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Rxns;
using Rxns.Interfaces;
using SelmeNex.App.Interfaces;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using System.IO;
using System.IO.Compression;
using Microsoft.Maui.Storage;

namespace SelmeNex.Maui.App;

public class MobileLogExport : IReplayLogExporter
{
    private readonly ILogShareService _logShare;
    private readonly IReplayAppConsts _consts;

    public MobileLogExport(ILogShareService logShare, IReplayAppConsts consts)
    {
        _logShare = logShare;
        _consts = consts;
    }
    public IObservable<Unit> Export(bool trueDebugLogsFalseTapes)
    {
        return Rxn.Create<Unit>(o =>
        {
            if (trueDebugLogsFalseTapes)
            {
                var allFiles = Directory.GetFiles(_consts.AppWorkingDirectory, "*.*", SearchOption.AllDirectories);
                if (allFiles == null || allFiles.Length == 0)
                {
                    // With no files, or no match below, the observable neither emits nor
                    // completes.
                    return Disposable.Empty;
                }
                // Matches on the last '/'-separated segment, so a log file at any depth is found;
                // the first match in search order wins.
                var myLogFile = allFiles.FirstOrDefault(file => !string.IsNullOrWhiteSpace(file) && file.Split("/").Last() == ReplayAppConsts.FileName);
                if (myLogFile == null || string.IsNullOrWhiteSpace(myLogFile))
                {
                    return Disposable.Empty;
                }
                return _logShare.ShareFile(myLogFile).FirstAsync().Subscribe(o);
            }
            return ExportAndShareUserWorkingDir().FirstAsync().Subscribe(o);
        });
    }

    private IObservable<Unit> ExportAndShareUserWorkingDir()
    {
        // The export folder is cleared first, removing earlier exports; a failed delete is only
        // logged and the export goes on.
        var tempDir = Path.Combine(FileSystem.CacheDirectory, "Export");
        try
        {
            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, true);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"Failed to create temp export dir", ex);
        }
        // Local time to the second keeps names distinct unless two exports run in the same second.
        var fileName = "SelmeNex" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".zip";
        Directory.CreateDirectory(tempDir);
        var zipFilePath = Path.Combine(tempDir, fileName);
        if (File.Exists(zipFilePath))
        {
            File.Delete(zipFilePath);
        }
        // Fastest compression; includeBaseDirectory true puts all entries under the working
        // directory's own folder name inside the zip.
        ZipFile.CreateFromDirectory(_consts.UserWorkingDirectory, zipFilePath, CompressionLevel.Fastest, true);
        return _logShare.ShareFile(zipFilePath);
    }
}
