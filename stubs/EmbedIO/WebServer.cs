// Replacement for the EmbedIO web server library (not served by any registry): written from this project's callers.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace EmbedIO
{
    public delegate Task ExceptionHandlerCallback(IHttpContext context, Exception exception);

    public delegate Task HttpExceptionHandlerCallback(IHttpContext context, IHttpException exception);

    public delegate Task ResponseSerializerCallback(IHttpContext context, object data);

    /// <summary>
    /// Every mode is served by the BCL's HttpListener.
    /// </summary>
    public enum HttpListenerMode
    {
        /// <summary>
        /// This is the only mode here and it runs on the BCL HttpListener. In the library, the
        /// EmbedIO mode uses EmbedIO's own listener, and a separate Microsoft mode selects
        /// HttpListener.
        /// </summary>
        EmbedIO
    }

    public enum WebServerState
    {
        Created,
        Loading,
        Listening,
        Stopped
    }

    public class WebServerStateChangedEventArgs : EventArgs
    {
        public WebServerStateChangedEventArgs(WebServerState oldState, WebServerState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public WebServerState OldState { get; }

        public WebServerState NewState { get; }
    }

    public class WebServerOptions
    {
        public List<string> UrlPrefixes { get; } = new List<string>();

        public HttpListenerMode Mode { get; set; }

        public WebServerOptions WithUrlPrefix(string urlPrefix)
        {
            UrlPrefixes.Add(urlPrefix);
            return this;
        }

        public WebServerOptions WithMode(HttpListenerMode mode)
        {
            Mode = mode;
            return this;
        }
    }

    /// <summary>
    /// Passes each request through its modules in the order they were added; the first module
    /// that is a final handler or marks the context handled ends the request. Unhandled requests
    /// get 404.
    /// </summary>
    public class WebServer : IDisposable
    {
        private readonly WebServerOptions _options = new WebServerOptions();
        private readonly List<IWebModule> _modules = new List<IWebModule>();
        private ExceptionHandlerCallback _onUnhandledException;
        private HttpListener _listener;
        private bool _disposed;

        /// <summary>
        /// When not null, sent as the Server header of every response.
        /// </summary>
        public static string Signature { get; set; }

        public WebServer(Action<WebServerOptions> configure)
        {
            configure(_options);
        }

        public WebServerState State { get; private set; } = WebServerState.Created;

        public event EventHandler<WebServerStateChangedEventArgs> StateChanged;

        public WebServer WithModule(IWebModule module)
        {
            _modules.Add(module);
            return this;
        }

        public WebServer HandleUnhandledException(ExceptionHandlerCallback handler)
        {
            _onUnhandledException = handler;
            return this;
        }

        /// <summary>
        /// Starts the modules and the listener, then serves until cancelled or disposed.
        /// May be called again after the server has stopped.
        /// </summary>
        public async Task RunAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(WebServer));
            }

            SetState(WebServerState.Loading);
            var listener = new HttpListener();
            try
            {
                foreach (var prefix in _options.UrlPrefixes)
                {
                    listener.Prefixes.Add(ToListenerPrefix(prefix));
                }
                foreach (var module in _modules)
                {
                    module.Start(cancellationToken);
                }
                listener.Start();
            }
            catch
            {
                listener.Close();
                SetState(WebServerState.Stopped);
                throw;
            }

            _listener = listener;
            SetState(WebServerState.Listening);
            try
            {
                using (cancellationToken.Register(() => listener.Stop()))
                {
                    while (true)
                    {
                        HttpListenerContext listenerContext;
                        try
                        {
                            listenerContext = await listener.GetContextAsync().ConfigureAwait(false);
                        }
                        catch (Exception) when (cancellationToken.IsCancellationRequested || _disposed || !listener.IsListening)
                        {
                            break;
                        }
                        _ = Task.Run(() => HandleContextAsync(listenerContext));
                    }
                }
            }
            finally
            {
                listener.Close();
                _listener = null;
                SetState(WebServerState.Stopped);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            var listener = _listener;
            if (listener != null)
            {
                listener.Stop();
            }
        }

        private void SetState(WebServerState newState)
        {
            var oldState = State;
            State = newState;
            StateChanged?.Invoke(this, new WebServerStateChangedEventArgs(oldState, newState));
        }

        private static string ToListenerPrefix(string prefix)
        {
            var result = prefix.Replace("://*:", "://+:");
            if (!result.EndsWith("/"))
            {
                result += "/";
            }
            return result;
        }

        private async Task HandleContextAsync(HttpListenerContext listenerContext)
        {
            var context = new HttpContext(listenerContext);
            if (Signature != null)
            {
                context.Response.Headers.Set("Server", Signature);
            }

            var path = context.Request.Url.AbsolutePath;
            IWebModule current = null;
            try
            {
                foreach (var module in _modules)
                {
                    var match = module.MatchUrlPath(path);
                    if (match == null)
                    {
                        continue;
                    }
                    current = module;
                    context.RequestedPath = match.SubPath;
                    await module.HandleRequestAsync(context).ConfigureAwait(false);
                    if (module.IsFinalHandler)
                    {
                        context.SetHandled();
                    }
                    if (context.IsHandled)
                    {
                        break;
                    }
                }
                current = null;
                if (!context.IsHandled)
                {
                    throw HttpException.NotFound();
                }
            }
            catch (Exception exception)
            {
                await HandleExceptionAsync(context, current, exception).ConfigureAwait(false);
            }

            try
            {
                context.Close();
            }
            catch (Exception)
            {
                // The client went away; nothing more to send.
            }
        }

        private async Task HandleExceptionAsync(HttpContext context, IWebModule module, Exception exception)
        {
            try
            {
                context.SetHandled();
                if (exception is IHttpException httpException)
                {
                    context.Response.StatusCode = httpException.StatusCode;
                    if (module?.OnHttpException != null)
                    {
                        await module.OnHttpException(context, httpException).ConfigureAwait(false);
                    }
                    else if (exception.Message != null && !context.HasStarted)
                    {
                        context.Response.ContentType = "text/plain";
                        using (var text = context.OpenResponseText(new System.Text.UTF8Encoding(false)))
                        {
                            await text.WriteAsync(exception.Message).ConfigureAwait(false);
                        }
                    }
                    return;
                }

                context.Response.StatusCode = 500;
                if (module?.OnUnhandledException != null)
                {
                    await module.OnUnhandledException(context, exception).ConfigureAwait(false);
                }
                else if (_onUnhandledException != null)
                {
                    await _onUnhandledException(context, exception).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // A failing error handler leaves the response as it is.
            }
        }
    }
}
