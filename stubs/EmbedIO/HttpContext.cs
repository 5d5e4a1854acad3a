// Replacement for the EmbedIO web server library (not served by any registry): written from this project's callers.
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace EmbedIO
{
    /// <summary>
    /// Only request, response, path and SetHandled are offered in this stub, while EmbedIO's
    /// IHttpContext also carries the route, session, user, items and a cancellation token.
    /// </summary>
    public interface IHttpContext
    {
        IHttpRequest Request { get; }

        IHttpResponse Response { get; }

        /// <summary>
        /// The URL path (still escaped) relative to the base route of the module handling it.
        /// </summary>
        string RequestedPath { get; }

        void SetHandled();
    }

    public interface IHttpRequest
    {
        Uri Url { get; }

        string HttpMethod { get; }

        NameValueCollection Headers { get; }

        NameValueCollection QueryString { get; }

        Stream InputStream { get; }
    }

    public interface IHttpResponse
    {
        int StatusCode { get; set; }

        string ContentType { get; set; }

        NameValueCollection Headers { get; }

        bool SendChunked { get; set; }

        Stream OutputStream { get; }
    }

    public static class HttpContextExtensions
    {
        /// <summary>
        /// This stub always decodes the body as UTF-8, while EmbedIO uses the request's declared
        /// content encoding.
        /// </summary>
        public static async Task<string> GetRequestBodyAsStringAsync(this IHttpContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                return await reader.ReadToEndAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A writer over the response body; with preferCompression the body is gzipped when the
        /// client accepts it. Dispose the writer to finish the body.
        /// </summary>
        public static TextWriter OpenResponseText(this IHttpContext context, Encoding encoding, bool preferCompression = false)
        {
            Stream stream = context.Response.OutputStream;
            var acceptEncoding = context.Request.Headers["Accept-Encoding"];
            if (preferCompression && acceptEncoding != null && acceptEncoding.Contains("gzip"))
            {
                context.Response.Headers.Set("Content-Encoding", "gzip");
                stream = new GZipStream(stream, CompressionLevel.Fastest, leaveOpen: true);
                return new StreamWriter(stream, encoding, 4096, leaveOpen: false);
            }
            return new StreamWriter(stream, encoding, 4096, leaveOpen: true);
        }
    }

    internal class HttpContext : IHttpContext
    {
        private readonly HttpRequest _request;
        private readonly HttpResponse _response;

        public HttpContext(HttpListenerContext listenerContext)
        {
            _request = new HttpRequest(listenerContext.Request);
            _response = new HttpResponse(listenerContext.Response);
            RequestedPath = _request.Url.AbsolutePath;
        }

        public IHttpRequest Request => _request;

        public IHttpResponse Response => _response;

        public string RequestedPath { get; set; }

        public bool IsHandled { get; private set; }

        public bool HasStarted => _response.HasStarted;

        public void SetHandled()
        {
            IsHandled = true;
        }

        public void Close()
        {
            _response.Close();
        }
    }

    internal class HttpRequest : IHttpRequest
    {
        private readonly HttpListenerRequest _request;

        public HttpRequest(HttpListenerRequest request)
        {
            _request = request;
            QueryString = HttpUtility.ParseQueryString(request.Url.Query);
        }

        public Uri Url => _request.Url;

        public string HttpMethod => _request.HttpMethod;

        public NameValueCollection Headers => _request.Headers;

        public NameValueCollection QueryString { get; }

        public Stream InputStream => _request.InputStream;
    }

    /// <summary>
    /// Keeps status and headers in memory until the body starts. Without SendChunked the body is
    /// buffered and sent with its length when the request ends.
    /// </summary>
    internal class HttpResponse : IHttpResponse
    {
        private readonly HttpListenerResponse _response;
        private readonly ResponseStream _stream;

        public HttpResponse(HttpListenerResponse response)
        {
            _response = response;
            _stream = new ResponseStream(this);
        }

        public int StatusCode { get; set; } = 200;

        public string ContentType { get; set; }

        public NameValueCollection Headers { get; } = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

        public bool SendChunked { get; set; }

        public Stream OutputStream => _stream;

        public bool HasStarted { get; private set; }

        internal Stream Start(long? length)
        {
            HasStarted = true;
            _response.StatusCode = StatusCode;
            foreach (string name in Headers.AllKeys)
            {
                var values = Headers.GetValues(name);
                if (values == null || values.Length == 0)
                {
                    continue;
                }
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    _response.ContentType = values[0];
                    continue;
                }
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                _response.Headers[name] = string.Join(", ", new System.Collections.Generic.HashSet<string>(values));
            }
            if (ContentType != null)
            {
                _response.ContentType = ContentType;
            }
            if (length.HasValue)
            {
                _response.ContentLength64 = length.Value;
            }
            else
            {
                _response.SendChunked = true;
            }
            return _response.OutputStream;
        }

        internal void Close()
        {
            _stream.Finish();
            _response.Close();
        }
    }

    internal class ResponseStream : Stream
    {
        private readonly HttpResponse _owner;
        private readonly MemoryStream _buffer = new MemoryStream();
        private Stream _direct;

        public ResponseStream(HttpResponse owner)
        {
            _owner = owner;
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Target().Write(buffer, offset, count);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
        {
            return Target().WriteAsync(buffer, offset, count, cancellationToken);
        }

        public override void Flush()
        {
            _direct?.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        private Stream Target()
        {
            if (_direct == null && _owner.SendChunked)
            {
                _direct = _owner.Start(null);
                _buffer.Position = 0;
                _buffer.CopyTo(_direct);
                _buffer.SetLength(0);
            }
            return _direct ?? _buffer;
        }

        /// <summary>
        /// Sends what is still buffered; called once when the request ends.
        /// </summary>
        internal void Finish()
        {
            if (_direct != null)
            {
                _direct.Flush();
                return;
            }
            var output = _owner.Start(_buffer.Length);
            _buffer.Position = 0;
            _buffer.CopyTo(output);
        }
    }
}
