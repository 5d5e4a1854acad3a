/*
 * Stands in for a replay support service when none is used. Saving succeeds at once without
 * storing anything, lookups return Rxn.Empty instead of a config, and the update stream never
 * emits.
 */
using System;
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
    public class NoReplaySupportServer : IReplaySupportServiceClient
    {
        public IObservable<Unit> Save(string url, ReplayAppConfig cfg)
        {
            // Emits one Unit so callers that wait on Save still continue.
            return Unit.Default.ToObservable();
        }

        public IObservable<ReplayAppConfig> GetCfgForUrl(string url)
        {
            return Rxn.Empty<ReplayAppConfig>();
        }

        public IObservable<ReplayAppConfig> OnCfgUpdated()
        {
            // The subject is not held, so nothing is ever pushed to it.
            return new Subject<ReplayAppConfig>();
        }
    }
}
