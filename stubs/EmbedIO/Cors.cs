// Replacement for the EmbedIO web server library (not served by any registry): written from this project's callers.
using System;
using System.Linq;
using System.Threading.Tasks;

namespace EmbedIO.Cors
{
    /// <summary>
    /// Adds CORS headers for the allowed origins ("*" or a comma-separated list) and answers
    /// preflight OPTIONS requests itself.
    /// </summary>
    public class CorsModule : WebModuleBase
    {
        private readonly string _origins;
        private readonly string _headers;
        private readonly string _methods;

        public CorsModule(string baseRoute, string origins, string headers, string methods)
            : base(baseRoute)
        {
            _origins = origins;
            _headers = headers;
            _methods = methods;
        }

        public override bool IsFinalHandler { get; } = false;

        protected override Task OnRequestAsync(IHttpContext context)
        {
            var origin = context.Request.Headers["Origin"];
            if (_origins == "*")
            {
                context.Response.Headers.Set("Access-Control-Allow-Origin", "*");
            }
            else if (origin != null && _origins.Split(',').Select(o => o.Trim()).Contains(origin, StringComparer.OrdinalIgnoreCase))
            {
                context.Response.Headers.Set("Access-Control-Allow-Origin", origin);
            }
            else
            {
                return Task.CompletedTask;
            }

            var requestedMethod = context.Request.Headers["Access-Control-Request-Method"];
            if (context.Request.HttpMethod == "OPTIONS" && requestedMethod != null)
            {
                var requestedHeaders = context.Request.Headers["Access-Control-Request-Headers"];
                context.Response.Headers.Set("Access-Control-Allow-Methods", _methods == "*" ? requestedMethod : _methods);
                if (requestedHeaders != null || _headers != "*")
                {
                    context.Response.Headers.Set("Access-Control-Allow-Headers", _headers == "*" ? requestedHeaders : _headers);
                }
                context.Response.StatusCode = 204;
                context.SetHandled();
            }
            return Task.CompletedTask;
        }
    }
}
