/*
 * Recovers HTTP and WebSocket calls from proxy authentication failures. HttpHandler wraps a
 * credential-aware client handler in HttpErrorReliabilityHandler, which consults ShouldRetryHttp
 * on each failed response. On a 407 the user is prompted after a one-second delay on the workflow
 * scheduler. The chosen credentials are then pushed to every IRequireProxyCredentials consumer,
 * including the inner handler, and the caller is told to retry. Cached credentials are offered
 * once before the next prompt.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.Domain.Services.Application.App
{
    public class AppReliabilityManager : IAppReliabilityManager, IWebProxyProvider, IDisposable
    {
        private readonly IReplayUIFormFactory _uiFactory;
        protected IRequireProxyCredentials[] _setAuth;
        private readonly HttpMessageHandlerWithProxyAuth _handler;

        private System.Net.ICredentials _cacheCredentials;
        private bool _usedCachedCredentials;

        /// <summary>
        /// With the 15-second delay, 10000 attempts span 150000 seconds, about 41.7 hours, before
        /// counting connection time.
        /// </summary>
        public int ReconnectionAttempts => 10000;
        public TimeSpan ReconnectionDelay => TimeSpan.FromSeconds(15);

        public virtual HttpMessageHandler HttpHandler { get; protected set; }

        public TimeSpan ConnectionTimeout => TimeSpan.FromMinutes(5);


     

        public AppReliabilityManager(IReplayUIFormFactory uiFactory, IRequireProxyCredentials[] setAuth)
        {
            var handler = new HttpMessageHandlerWithProxyAuth();

            HttpHandler = new HttpErrorReliabilityHandler(this, handler);
            _uiFactory = uiFactory;
            _handler = handler;
            // The inner handler is appended so SetCredentials reaches it along with the injected
            // consumers.
            _setAuth = setAuth.Concat(new[] {_handler}).ToArray();
        }

        public Task<bool> ShouldRetryWebSocket(string error)
        {
            // The _isPrompting check keeps a second 407 from opening another dialog while one is
            // showing; the HTTP path has no such check.
            if (!_isPrompting && error.Contains("(407) Proxy Authentication Required", StringComparison.OrdinalIgnoreCase))
            {
                return AttemptToSetProxyCredentials();
            }

            return Task.FromResult(false);
        }

        public Task<bool> ShouldRetryHttp(System.Net.HttpStatusCode error)
        {
            if (error == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
            {
                return AttemptToSetProxyCredentials();
            }

            return Task.FromResult(false);
        }

        private bool _isPrompting;
        private Task<bool> AttemptToSetProxyCredentials()
        {
            return Task.Run(async ()=>
            {
                try
                {
                    _isPrompting = true;
                    // A fault in GetProxyCredentials surfaces when c.Result is read, is rethrown
                    // by await and lands in the catch below, which also clears the flag.
                    return await GetProxyCredentials().ContinueWith(c =>
                    {
                        _isPrompting = false;
                        if (c.Result == null)
                        {
                            Logger.LogInfo("No credentials supplied - aborting");
                            return false;
                        }
                        SetCredentials(c.Result);
                        return true;

                    });
                }
                catch (Exception e)
                {
                    _isPrompting = false;
                    Logger.LogError("While obtaining proxy credentials", e);
                    return false;
                }
               
            });
            
           
        }

        public void SetCredentials(System.Net.ICredentials credentials)
        {
            // The credential is looked up for a placeholder localhost URI only to log its user and
            // domain; consumers receive the full ICredentials.
            var credential = credentials.GetCredential(new Uri("http://localhost/"), "");
            Logger.LogInfo("Setting proxy authentication credentials to " + credential.UserName +"@" + credential.Domain);
            foreach (var consumer in this._setAuth)
            {
                consumer.SetCredentials(credentials);
            }
        }

        public Task<System.Net.ICredentials> GetProxyCredentials()
        {
            return WhenAppHostReady().Select(_ =>
            {
                var c = _cacheCredentials;
                // Alternates between cache and prompt. With no cache it prompts; the next call
                // reuses the cache and marks it used; the call after that prompts again. A
                // cancelled dialog stores null, so the following call prompts too.
                if (_cacheCredentials == null || _usedCachedCredentials)
                {       
                    var details = _uiFactory.ShowHttpAuthDialog().WaitR();
                    c = details.ExitCode == AppDialogResult.OK
                        ? new System.Net.NetworkCredential(details.Username,
                            details.Password.GetDecryptedValue(), details.Domain)
                            : null;

                    _usedCachedCredentials = false;
                }
                else _usedCachedCredentials = true;

                _cacheCredentials = c;

                return c;
            }).ToTask();
        }

        private IObservable<Unit> WhenAppHostReady()
        {
            return Observable.Timer(TimeSpan.FromSeconds(1), ReplayToRemoteWorkflow.Scheduler).Select(_ => Unit.Default)
                .FirstOrDefaultAsync();
        }

        public void Dispose()
        {
            _handler?.Dispose();
        }
    }
}
