/*
 * Keeps every replay config in one "replay.json" file, stored as an array of entries keyed by page
 * URL, with "global" as the fallback key. Save reads the whole array, replaces the entry for the
 * URL and writes the array back. It then publishes the config on a replay subject, which
 * OnCfgUpdated exposes. Lookups fall back to a default config when no entry matches.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Timers;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using Newtonsoft.Json;
using Rxns;
using Rxns.Hosting;
using Rxns.Playback;

namespace SelmeNex.App
{
    public class ReplaySupportServer : IReplaySupportServiceClient
    {
        private readonly IReplaySupportServiceApi _api;

        public IObservable<ReplayAppConfig> OnCfgUpdated()
        {
            return _onUpdate;
        }

        /// <summary>
        /// A ReplaySubject replays every earlier value to late subscribers, so they also see
        /// configs saved before they subscribed.
        /// </summary>
        private readonly ISubject<ReplayAppConfig> _onUpdate = new ReplaySubject<ReplayAppConfig>();

        public ReplaySupportServer(IReplaySupportServiceApi api)
        {
            _api = api;
        }

        public IObservable<DeployedReplayAppConfig[]> GetCfg()
        {
            return _api
                .GetFile("replay.json")
                .Select(file =>
                {
                    // An empty or blank file, such as one GetFile has just created, yields null
                    // rather than a parse error. Callers treat null as an empty array.
                    if(!(file.IsNullOrWhitespace()))
                        return file.FromJson<DeployedReplayAppConfig[]>();
                    return null;
                });
                  
        }

        public IObservable<Unit> Save(string url, ReplayAppConfig cfg)
        {
            // An empty string, the texts "null" and "undefined", or null all map to the "global"
            // entry.
            url = url.BasicallyEquals("") || url.BasicallyEquals("null") || url.BasicallyEquals("undefined") || url == null ? "global" : url;

            return GetCfg().SelectMany(cfgs => {
                // Drops any existing entry for this URL so the appended one replaces it. With
                // entries "global" and "a", saving "a" keeps "global", removes the old "a" and
                // adds the new "a" last.
                var all = (cfgs ?? new DeployedReplayAppConfig[0]).Where(c => !(c.Url.BasicallyEquals(url))).ToArray();

                // The serialised array is logged and passed on as the file content. Finally runs
                // on completion or error, so OnCfgUpdated subscribers receive cfg even if the
                // write fails.
                return _api.SaveFile("replay.json", Logger.LogDebug(all.Concat(new[] { new DeployedReplayAppConfig { Url = url, Cfg = cfg } }).ToArray().ToJson(), "CDFFG"))
                    .Finally(() => _onUpdate.OnNext(cfg));
            }).Select(_ => Unit.Default);
        }

        public IObservable<ReplayAppConfig> GetCfgForUrl(string url)
        {
            // Only an empty string or null map to "global" here.
            url = url.BasicallyEquals("") || url == null ? "global" : url;
            
            // The array is flattened into single entries, and FirstOrDefaultAsync takes the first
            // entry whose URL matches, or null. A missing entry therefore gives a new default
            // config rather than no value.
            return GetCfg().SelectMany(s => s??new DeployedReplayAppConfig[0])
                .FirstOrDefaultAsync(cfg => cfg.Url.BasicallyEquals(url))
                .Select(cfg => cfg?.Cfg ?? new ReplayAppConfig());
        }
    }
}
