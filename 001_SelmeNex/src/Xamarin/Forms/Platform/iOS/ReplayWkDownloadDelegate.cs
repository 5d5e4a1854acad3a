/*
 * Answers WebKit's download callbacks: the save dialog's first answer becomes the download's
 * destination, and a finished or failed download is only logged with its request url.
 */
using System;
using System.Reactive.Linq;
using Foundation;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using WebKit;

namespace Xamarin.Forms.Platform.iOS
{
  /// <summary>
  /// Saves a page's download where the user picks in the save dialog; no pick cancels it.
  /// </summary>
  public class ReplayWkDownloadDelegate : WKDownloadDelegate
  {
    readonly IReplayUIDialogFactory _dialogs;

    public ReplayWkDownloadDelegate(IReplayUIDialogFactory dialogs, IReplayAppConsts consts)
    {
      _dialogs = dialogs;
    }

    public override void DecideDestination(WKDownload download, NSUrlResponse response, string suggestedFilename, Action<NSUrl> completionHandler)
    {
      // FirstOrDefaultAsync takes only the dialog's first path, so a null or empty path, or a
      // dialog that completes with none, gives WebKit a null destination.
      _dialogs.OpenSaveFile(suggestedFilename)
        .FirstOrDefaultAsync()
        .Subscribe(
          path => completionHandler(string.IsNullOrEmpty(path) ? null : NSUrl.FromFilename(path)),
          e =>
          {
            // WebKit must still get an answer when the dialog errors, so the handler is called
            // with null, as for no pick.
            Logger.LogError("Download cancelled", e);
            completionHandler(null);
          });
    }

    public override void DidFinish(WKDownload download)
    {
      Logger.LogInfo($"Downloaded {download.OriginalRequest.Url}");
    }

    public override void DidFail(WKDownload download, NSError error, NSData resumeData)
    {
      Logger.LogError($"Download of {download.OriginalRequest.Url} failed: {error.LocalizedDescription}");
    }
  }
}
