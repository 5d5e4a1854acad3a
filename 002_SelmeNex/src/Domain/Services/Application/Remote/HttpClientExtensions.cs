/*
 * Fetches a resource into a local file or a caller-supplied stream, with optional progress
 * reported as a fraction from 0 to 1. SaveAs chooses between a plain file copy and an HTTP
 * download. DownloadAsync streams the response body into the destination through the
 * progress-aware CopyToAsync in StreamExtensions.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public static class HttpClientExtensions
    {
        public static async Task SaveAs(this HttpClient client,
            string url,
            string filepath,
            IProgress<float> progress = null,
            CancellationToken cancellationToken = new CancellationToken(),
            TimeSpan? timeout = null
        )
        {

            if(!url.StartsWith("http:", StringComparison.OrdinalIgnoreCase) &&
               !url.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
            {
                // The true argument overwrites an existing file at filepath.
                File.Copy(url, filepath, true);
            }
            else
            {
                // FileMode.Create truncates any existing file, and the stream is disposed when
                // SaveAs returns, after the download has finished.
                using var file = new FileStream(filepath, FileMode.Create, FileAccess.Write, FileShare.None);
                await client.DownloadAsync(url, file, progress, cancellationToken);
            }
        }

        public static async Task DownloadAsync(this HttpClient client, string requestUri, Stream destination, IProgress<float> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Get the http headers first to examine the content length
            using(var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead))
            {
                // Throws HttpRequestException for a non-success status before any bytes are
                // written to the destination.
                response.EnsureSuccessStatusCode();
                var contentLength = response.Content.Headers.ContentLength;

                using(var download = await response.Content.ReadAsStreamAsync())
                {
                    // Ignore progress reporting when no progress reporter was 
                    // passed or when the content length is unknown
                    if(progress == null || !contentLength.HasValue)
                    {
                        await download.CopyToAsync(destination);
                        return;
                    }

                    // Convert absolute progress (bytes downloaded) into relative progress (0% - 100%)
                    var relativeProgress = new Progress<long>(totalBytes => progress.Report((float) totalBytes/contentLength.Value));
                    // Use extension method to report progress while downloading
                    progress.Report(0.0f);
                    // Each read of up to 81920 bytes passes the running total to relativeProgress.
                    await download.CopyToAsync(destination, 81920, relativeProgress, cancellationToken);
                    progress.Report(1.0f);
                }
            }
        }
    }
}
