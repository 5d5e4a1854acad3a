// Stand-in for the loading side of macOS WebKit (no macOS here): fetches a request's URL over HTTP (or from a file) for WKWebView and WKDownload.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using Foundation;

namespace WebKit
{
    internal class FetchResult
    {
        public NSUrl Url;
        public byte[] Body;
        public NSUrlResponse Response;
        public NSError Error;
    }

    internal static class WebFetcher
    {
        static readonly HttpClient _client = new HttpClient(new HttpClientHandler
        {
            CookieContainer = NSHttpCookieStorage.SharedStorage.Container,
            UseCookies = true,
            AllowAutoRedirect = true
        })
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        /// <summary>
        /// Fetches on a background thread, then hands the result to the main-thread queue.
        /// </summary>
        public static void FetchThenPost(NSUrlRequest request, Action<FetchResult> onMainThread)
        {
            Task.Run(() =>
            {
                var result = Fetch(request);
                MainQueue.Post(() => onMainThread(result));
            });
        }

        /// <summary>
        /// Any HTTP answer counts as loaded (as in WebKit, an error page is still a page); only
        /// failing to get an answer is an error, reported in NSURLErrorDomain.
        /// </summary>
        static FetchResult Fetch(NSUrlRequest request)
        {
            var url = request.Url;
            var uri = url == null ? null : url.ToUri();
            if (uri == null)
            {
                return Failure(url, -1000, "bad URL");
            }

            if (uri.Scheme == "about")
            {
                return Success(url, new byte[0], new NSUrlResponse(url, "text/html", 0, null));
            }

            if (uri.IsFile)
            {
                if (!File.Exists(uri.LocalPath))
                {
                    return Failure(url, -1100, "The requested URL was not found on this server.");
                }

                var bytes = File.ReadAllBytes(uri.LocalPath);
                // A file is typed application/octet-stream whatever its extension in this stub,
                // unlike Foundation, which gives a file URL a MIME type taken from its extension,
                // such as text/html for a .html file.
                return Success(url, bytes, new NSUrlResponse(url, "application/octet-stream", bytes.LongLength, null));
            }

            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return Failure(url, -1002, "unsupported URL");
            }

            try
            {
                // Only the request's method and URL are sent in this stub; its headers and body
                // are dropped, unlike WebKit, which sends both with the request.
                using (var message = new HttpRequestMessage(new HttpMethod(request.HttpMethod), uri))
                using (var response = _client.SendAsync(message).GetAwaiter().GetResult())
                {
                    var body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    var finalUrl = new NSUrl(response.RequestMessage.RequestUri.AbsoluteUri);
                    var contentType = response.Content.Headers.ContentType;
                    var disposition = response.Content.Headers.ContentDisposition;
                    string filename = null;
                    if (disposition != null)
                    {
                        filename = disposition.FileNameStar ?? (disposition.FileName == null ? null : disposition.FileName.Trim('"'));
                    }

                    var mimeType = contentType == null ? "application/octet-stream" : contentType.MediaType;
                    return Success(finalUrl, body, new NSHttpUrlResponse(finalUrl, (int)response.StatusCode, mimeType, body.LongLength, filename));
                }
            }
            catch (TaskCanceledException)
            {
                return Failure(url, -1001, "The request timed out.");
            }
            catch (HttpRequestException e)
            {
                if (e.InnerException is AuthenticationException)
                {
                    return Failure(url, -1202, "The certificate for this server is invalid.");
                }

                if (e.InnerException is SocketException)
                {
                    return Failure(url, -1004, "Could not connect to the server.");
                }

                return Failure(url, -1005, e.Message);
            }
        }

        static FetchResult Success(NSUrl url, byte[] body, NSUrlResponse response)
        {
            var result = new FetchResult();
            result.Url = url;
            result.Body = body;
            result.Response = response;
            return result;
        }

        internal static FetchResult Failure(NSUrl url, nint code, string description)
        {
            var result = new FetchResult();
            result.Url = url;
            result.Error = UrlError(url, code, description);
            return result;
        }

        internal static NSError UrlError(NSUrl url, nint code, string description)
        {
            var info = new NSMutableDictionary();
            info["NSLocalizedDescription"] = new NSString(description);
            if (url != null)
            {
                info["NSErrorFailingURLStringKey"] = new NSString(url.AbsoluteString);
            }

            return new NSError(NSError.NSUrlErrorDomain, code, info);
        }
    }
}
