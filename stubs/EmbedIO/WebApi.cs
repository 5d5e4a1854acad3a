// Replacement for the EmbedIO web server library (not served by any registry): written from this project's callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using EmbedIO.Routing;

namespace EmbedIO.WebApi
{
    public abstract class WebApiController
    {
        /// <summary>
        /// Controllers in this stub get only HttpContext, while EmbedIO's WebApiController also
        /// exposes Request, Response and Route.
        /// </summary>
        public IHttpContext HttpContext { get; internal set; }
    }

    /// <summary>
    /// Calls the controller method whose [Route] matches the verb and the path below the base
    /// route. A returned value (also from Task&lt;T&gt;) is written by the serializer.
    /// </summary>
    public class WebApiModule : WebModuleBase
    {
        private readonly ResponseSerializerCallback _serializer;
        private readonly List<Endpoint> _endpoints = new List<Endpoint>();

        public WebApiModule(string baseRoute, ResponseSerializerCallback serializer)
            : base(baseRoute)
        {
            _serializer = serializer;
        }

        public override bool IsFinalHandler { get; } = true;

        public WebApiModule WithController<TController>(Func<TController> factory)
            where TController : WebApiController
        {
            foreach (var method in typeof(TController).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                foreach (var route in method.GetCustomAttributes<RouteAttribute>())
                {
                    _endpoints.Add(new Endpoint
                    {
                        Verb = route.Verb,
                        Matcher = RouteMatcher.Parse(route.Route, false),
                        Method = method,
                        Factory = () => factory()
                    });
                }
            }
            return this;
        }

        protected override async Task OnRequestAsync(IHttpContext context)
        {
            foreach (var endpoint in _endpoints)
            {
                if (!endpoint.Verb.ToString().Equals(context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase)
                    || endpoint.Matcher.Match(context.RequestedPath) == null)
                {
                    continue;
                }

                var controller = endpoint.Factory();
                controller.HttpContext = context;
                // Methods are invoked with no arguments in this stub, so only parameterless
                // controller methods work; EmbedIO binds parameters from the route, query string
                // and body.
                var returned = endpoint.Method.Invoke(controller, BindingFlags.DoNotWrapExceptions, null, null, null);
                var returnType = endpoint.Method.ReturnType;
                object data = returned;
                if (returned is Task task)
                {
                    await task.ConfigureAwait(false);
                    data = returnType.IsGenericType ? returnType.GetProperty("Result").GetValue(task) : null;
                }
                if (returnType != typeof(void) && returnType != typeof(Task))
                {
                    if (context.Response.ContentType == null)
                    {
                        context.Response.ContentType = "application/json";
                    }
                    await _serializer(context, data).ConfigureAwait(false);
                }
                (controller as IDisposable)?.Dispose();
                return;
            }
            throw HttpException.NotFound();
        }

        private class Endpoint
        {
            public HttpVerbs Verb;
            public RouteMatcher Matcher;
            public MethodInfo Method;
            public Func<WebApiController> Factory;
        }
    }
}
