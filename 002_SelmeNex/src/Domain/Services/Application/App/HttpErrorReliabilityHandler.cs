/*
 * Delegating HTTP handler that, on a non-success response, asks the reliability manager whether to
 * retry; if so, it discards the response and sends the request again.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reactive;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SelmeNex.Domain.Interfaces.Remote;

namespace SelmeNex.Domain.Services.Application.App
{
    public class HttpErrorReliabilityHandler : DelegatingHandler
    {
        private readonly IAppReliabilityManager _reliability;

        public HttpErrorReliabilityHandler(IAppReliabilityManager reliability, HttpMessageHandler inner)
        {
            _reliability = reliability;
            InnerHandler = inner;
            if (inner is HttpClientHandler httpClientHandler)
            {
                // Defers to the process-wide ServicePointManager callback when one is set;
                // otherwise only certificates with no SSL policy errors pass.
                httpClientHandler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                    ServicePointManager.ServerCertificateValidationCallback?.Invoke(message, certificate, chain, errors)
                    ?? errors == SslPolicyErrors.None;
            }
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var result = await base.SendAsync(request, cancellationToken);
            if (!result.IsSuccessStatusCode)
            {
                if (await _reliability.ShouldRetryHttp(result.StatusCode))
                {
                    result.Dispose();
                    // Retries recurse with no count of their own, so they stop only when
                    // ShouldRetryHttp returns false or a response succeeds.
                    return await SendAsync(request, cancellationToken);
                }
            }
            
            return result;
        }
    }
}
