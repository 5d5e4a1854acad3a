// Replacement for the EmbedIO web server library (not served by any registry): written from this project's callers.
using System;

namespace EmbedIO.Routing
{
    public class RouteMatch
    {
        public RouteMatch(string path, string subPath)
        {
            Path = path;
            SubPath = subPath;
        }

        public string Path { get; }

        /// <summary>
        /// The part of the path after a base route, starting with "/".
        /// </summary>
        public string SubPath { get; }
    }

    /// <summary>
    /// A plain route such as "/common/error". A base route matches the route itself and every
    /// path below it; any other route matches only itself (a trailing "/" is ignored).
    /// </summary>
    public class RouteMatcher
    {
        private readonly string _route;
        private readonly bool _isBaseRoute;

        private RouteMatcher(string route, bool isBaseRoute)
        {
            _route = Trim(route);
            _isBaseRoute = isBaseRoute;
        }

        public static RouteMatcher Parse(string route, bool isBaseRoute)
        {
            return new RouteMatcher(route, isBaseRoute);
        }

        public RouteMatch Match(string path)
        {
            var trimmed = Trim(path);
            if (trimmed == _route)
            {
                return new RouteMatch(path, "/");
            }
            if (!_isBaseRoute)
            {
                return null;
            }
            if (_route.Length == 0)
            {
                return new RouteMatch(path, path.StartsWith("/") ? path : "/" + path);
            }
            var prefix = _route + "/";
            var withSlash = path.StartsWith("/") ? path : "/" + path;
            if (withSlash.StartsWith(prefix, StringComparison.Ordinal))
            {
                return new RouteMatch(path, withSlash.Substring(_route.Length));
            }
            return null;
        }

        private static string Trim(string route)
        {
            var result = (route ?? "").TrimEnd('/');
            if (result.Length > 0 && !result.StartsWith("/"))
            {
                result = "/" + result;
            }
            return result;
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(HttpVerbs verb, string route)
        {
            Verb = verb;
            Route = route;
        }

        public HttpVerbs Verb { get; }

        public string Route { get; }
    }
}
