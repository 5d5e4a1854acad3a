// Replacement for the EmbedIO web server library (not served by any registry): written from this project's callers.
using System;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO.Routing;

namespace EmbedIO
{
    public interface IWebModule
    {
        string BaseRoute { get; }

        /// <summary>
        /// When true, the request ends with this module once it has matched.
        /// </summary>
        bool IsFinalHandler { get; }

        ExceptionHandlerCallback OnUnhandledException { get; set; }

        HttpExceptionHandlerCallback OnHttpException { get; set; }

        void Start(CancellationToken cancellationToken);

        /// <summary>
        /// Null when the path is outside this module's base route.
        /// </summary>
        RouteMatch MatchUrlPath(string urlPath);

        Task HandleRequestAsync(IHttpContext context);
    }

    public abstract class WebModuleBase : IWebModule
    {
        private readonly RouteMatcher _routeMatcher;

        protected WebModuleBase(string baseRoute)
        {
            BaseRoute = baseRoute;
            _routeMatcher = RouteMatcher.Parse(baseRoute, true);
        }

        public string BaseRoute { get; }

        public abstract bool IsFinalHandler { get; }

        public ExceptionHandlerCallback OnUnhandledException { get; set; }

        public HttpExceptionHandlerCallback OnHttpException { get; set; }

        public virtual void Start(CancellationToken cancellationToken)
        {
        }

        public RouteMatch MatchUrlPath(string urlPath)
        {
            return _routeMatcher.Match(urlPath);
        }

        public async Task HandleRequestAsync(IHttpContext context)
        {
            await OnRequestAsync(context).ConfigureAwait(false);
            if (IsFinalHandler)
            {
                context.SetHandled();
            }
        }

        protected abstract Task OnRequestAsync(IHttpContext context);
    }

    public interface IHttpException
    {
        int StatusCode { get; }

        string Message { get; }
    }

    public class HttpException : Exception, IHttpException
    {
        public HttpException(int statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }

        public static HttpException NotFound(string message = "Not Found")
        {
            return new HttpException(404, message);
        }
    }

    public enum HttpVerbs
    {
        Get,
        Post
    }

    public interface IMimeTypeProvider
    {
        /// <summary>
        /// The MIME type for a file extension such as ".js".
        /// </summary>
        string GetMimeType(string extension);
    }

    public static class MimeType
    {
        /// <summary>
        /// Used for extensions without a known type.
        /// </summary>
        public static string Default { get; set; } = "application/octet-stream";
    }
}
