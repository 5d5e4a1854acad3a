using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace SelmeNex.Domain.Interfaces
{
    public static class LinkExt
    {
        public static NameValueCollection ParseQuery(this Uri uri)
        {
            return new UrlEncodingParser(uri.ToString());
        }

        /// <summary>
        /// new Uri throws UriFormatException for a string that is not an absolute URI, which is why
        /// FromString and FromArgs check IsValid first.
        /// </summary>
        public static ReplayLaunchLink ToReplayLaunchLink(this string launchLink) => ToReplayLaunchLink(new Uri(launchLink));

        public static ReplayLaunchLink ToReplayLaunchLink(this Uri launchLink)
        {
            var query = ParseQuery(launchLink);

            return new ReplayLaunchLink
            {
                TestUrl = query.GetValues("test")?.FirstOrDefault(),
                Session = query.GetValues("session")?.FirstOrDefault(),
                OTC = query.GetValues("otc")?.FirstOrDefault()
            };
        }
    }

    public class UrlEncodingParser : NameValueCollection
    {
        public UrlEncodingParser(string queryStringOrUrl = null)
        {
            Url = string.Empty;

            if (!string.IsNullOrEmpty(queryStringOrUrl))
                Parse(queryStringOrUrl);
        }

        public void SetValues(string key, IEnumerable<string> values)
        {
            foreach (var value in values)
            {
                Add(key, value);
            }
        }

        /// <summary>
        /// Adds to the existing entries rather than replacing them, except that an empty query
        /// clears everything. Values are stored raw, not URL-decoded, and duplicate keys keep every
        /// value. Pairs without = or with an empty key are skipped, so a=1&amp;b&amp;=2&amp;c=x=y
        /// yields a=1 and c=x=y.
        /// </summary>
        public NameValueCollection Parse(string query)
        {

            // Url is kept only for a well-formed absolute URI, so that ToString can put the
            // rebuilt query back after its path.
            if (Uri.IsWellFormedUriString(query, UriKind.Absolute))
            {
                Url = query;
            }
            if (string.IsNullOrEmpty(query))
                Clear();
            else
            {
                var startIndex = query.IndexOf('?');
                if (startIndex > -1 && query.Length >= startIndex + 1)
                    query = query.Substring(startIndex + 1);

                var pqs = query.Split('&');
                foreach (var pq in pqs)
                {
                    var ixFirstEqualSign = pq.IndexOf('=');
                    if (ixFirstEqualSign > 0)
                        Add(pq.Substring(0, ixFirstEqualSign), pq.Substring(ixFirstEqualSign + 1));
                }
            }
            return this;
        }

        private string Url { get; set; }

        /// <summary>
        /// Escapes values with Uri.EscapeUriString but leaves keys as they are and drops the
        /// trailing &amp;. It then prefixes the kept Url up to and including its ?, or the whole
        /// Url plus ? when it has none.
        /// </summary>
        public override string ToString()
        {
            string result = string.Empty;

            foreach (string key in Keys)
            {
                foreach (string value in GetValues(key))
                {
                    result += key + "=" + Uri.EscapeUriString(value) + "&";
                }
            }

            result = result.Trim('&');

            if (!string.IsNullOrEmpty(Url))
            {
                if (Url.Contains("?"))
                {
                    result = Url.Substring(0, Url.IndexOf('?') + 1) + result;
                }
                else result = Url + "?" + result;
            }

            return result;
        }

    }

    public class ReplayLaunchLink
    {
        public static string UrlScheme = "selmenex";

        public string TestUrl { get; set; }
        public string Session { get; set; }

        public string OTC { get; set; }

        public string StartUrl
        {
            get
            {
                // A ? is always appended, so with no OTC and no Session the result ends in a bare
                // ?. Example: TestUrl T, empty OTC and Session S give T?session=S.
                var url = TestUrl + "?";

                var hasOTC = false;

                if (!string.IsNullOrEmpty(OTC))
                {
                    hasOTC = true;
                    url += "otc=" + OTC;
                }

                if (!string.IsNullOrEmpty(Session))
                {
                    url += (hasOTC ? "&" : "") + "session=" + Session;
                }

                return url;

            }

        }

        public override string ToString()
        {
            return UrlScheme + "://assessment?test=" + TestUrl + "&session=" + Session + "&otc=" + OTC;
        }

        public static bool IsValid(string url) => url?.StartsWith($"{UrlScheme}://assessment", StringComparison.InvariantCultureIgnoreCase) ?? false;
        public static ReplayLaunchLink FromString(string launchLink)
             => !IsValid(launchLink) ? null : LinkExt.ToReplayLaunchLink(launchLink);

        public static ReplayLaunchLink FromArgs(string[] args)
        {
            // SkipWhile drops only the leading elements that BasicallyEquals --link, and then the
            // first remaining one is taken: [--link, x] gives x, but [y, --link, x] gives y. Empty
            // args give null and therefore a null result.
            var launchLink = args.SkipWhile(a => a.BasicallyEquals("--link")).Take(1).FirstOrDefault();
            return !IsValid(launchLink) ? null : LinkExt.ToReplayLaunchLink(launchLink);
        }
    }
}
