/*
 * Talks to a remote replay support service over HTTP. Each call builds a route from the base URL,
 * an action name and the escaped page URL as a query value, then wraps the async HTTP task as an
 * observable. Save posts a config and GetCfgForUrl fetches one. This client never pushes config
 * updates.
 */
using System;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Timers;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using Newtonsoft.Json;
using Rxns;
using Rxns.Hosting;
using Rxns.Playback;

namespace SelmeNex.App
{
    public class HttpReplaySupportServiceClient : IReplaySupportServiceClient
    {
        private readonly HttpClient _client;
        private readonly string _replaySupportServiceUrl;

        public HttpReplaySupportServiceClient(HttpClient client, string replaySupportServiceUrl)
        {
            _client = client;
            _replaySupportServiceUrl = replaySupportServiceUrl;
        }

        public string WithUrl(string path)
        {
            return _replaySupportServiceUrl + "/" + path;
        }

        public string GetRouteForUrl(string path, string url)
        {
            return WithUrl(path) + "?url=" + Uri.EscapeDataString(url ?? "");
        }

        public IObservable<Unit> Save(string url, ReplayAppConfig cfg)
        {
            // The response body is discarded and mapped to a single Unit, so callers only learn
            // that the request completed.
            return _client.PostAsJsonAsync(GetRouteForUrl("save", url), cfg, true)
                    .ToObservable()
                    .Select(_ => Unit.Default);
        }
    
        public IObservable<ReplayAppConfig> GetCfgForUrl(string url)
        {
            // GetStringAsync faults the observable on a non-success status, so a failed fetch
            // surfaces as an error rather than an empty config.
            return _client.GetStringAsync(GetRouteForUrl("get", url))
                .ToObservable()
                .Select(r =>
                {
                    Logger.LogDebug("Got cfg from url:\r\n " + r);
                    return r.FromJson<ReplayAppConfig>(); 
                });
        }

        public IObservable<ReplayAppConfig> OnCfgUpdated()
        {
            // A fresh subject is created on each call and kept nowhere, so subscribers never
            // receive anything from it.
            return new Subject<ReplayAppConfig>();
        }
    }
}
