using System.Reactive.Linq;
using AppKit;
using Foundation;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// Downloads the update's installer into a temp folder, reporting progress below 1, then reports
    /// 1 and hands the installer to the system to open. An installer left there for another version
    /// than the running one is an update that did not install.
    /// </summary>
    public class MacAppUpdater : IAppUpdater
    {
        private readonly HttpClient _http;
        private readonly IAppInfoProvider _current;

        public MacAppUpdater(HttpClient http, IAppInfoProvider current)
        {
            _http = http;
            _current = current;
        }

        private static string InstallDir => Path.Combine(Path.GetTempPath(), $"{Brand.ShortName}InstallTemp");

        public IObservable<float> Install(AppUpdateVersionInfo updateVersion)
        {
            return Observable.Create<float>(async (o, ct) =>
            {
                Logger.LogInfo("Updating to " + updateVersion.Version + "@" + updateVersion.DownloadUrl);
                // Each version's installer has a folder of its own, named for the version.
                var versionDir = Directory.CreateDirectory(Path.Combine(InstallDir, updateVersion.Version)).FullName;
                var installer = Path.Combine(versionDir, Path.GetFileName(new Uri(updateVersion.DownloadUrl).AbsolutePath));
                // The download only gets the installer's name once it is complete.
                var download = Path.Combine(InstallDir, "download.part");

                using (var response = await _http.GetAsync(updateVersion.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    var total = response.Content.Headers.ContentLength;
                    using var source = await response.Content.ReadAsStreamAsync(ct);
                    using var target = File.Create(download);
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), ct);
                        done += read;
                        if (total > 0 && done < total)
                        {
                            o.OnNext((float)done / total.Value);
                        }
                    }
                }

                File.Move(download, installer, true);
                o.OnNext(1);

                if (!NSWorkspace.SharedWorkspace.OpenUrl(NSUrl.FromFilename(installer)))
                {
                    Logger.LogError("Could not open the installer " + installer);
                }

                o.OnCompleted();
            });
        }

        public IObservable<string> CheckForFailedUpdate()
        {
            return Observable.Defer(() =>
            {
                if (!Directory.Exists(InstallDir))
                {
                    return Observable.Empty<string>();
                }

                var installed = Path.Combine(InstallDir, _current.VersionNumber);
                // The running version's installer has done its work.
                if (Directory.Exists(installed))
                {
                    Directory.Delete(installed, true);
                }

                return Directory.GetDirectories(InstallDir).SelectMany(Directory.GetFiles).ToObservable();
            });
        }
    }
}
