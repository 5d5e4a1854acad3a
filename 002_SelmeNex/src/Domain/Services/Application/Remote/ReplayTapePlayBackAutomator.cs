/*
 * Replays a recorded tape by sending each recorded request again through the event service and
 * taking its reply. The constructor listens for debug.otc events, keeps the payload as OTCHashed
 * and acknowledges with ok. While OTCHashed is set, Playback rewrites the first oneTimeCodeHashed
 * field of each request's first argument to that value before sending it.
 */
using SelmeNex.Domain.Interfaces.Remote;
using Newtonsoft.Json.Linq;
using Rxns;
using Rxns.Playback;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public class ReplayTapePlayBackAutomator
    {
        private readonly IEventService _eventService;
        private readonly ITapeRepository _tapeRepo;

        public string OTCHashed { get; set; }

        public ReplayTapePlayBackAutomator(IEventService eventService, ITapeRepository tapeRepo)
        {
            _eventService = eventService;
            _tapeRepo = tapeRepo;
            Logger.CatchAndLogErrors(_eventService
                .Where("debug.otc")
                .Do(ack =>
            {
                OTCHashed = ack.Data.ToString();
                ack.Ack("ok");
            }));
        }

        public IDisposable Playback(string tapeName)
        {
            var tape = _tapeRepo.GetOrCreate(tapeName);
            return Logger.CatchAndLogErrors(tape.Source.Contents.Do(msg =>
            {
                // Every recorded message must be a ReplayAsk. Any other type makes ask null, and the
                // ask.e access below throws.
                var ask = msg.Recorded as ReplayAsk;
                if (!OTCHashed.IsNullOrWhiteSpace())
                {
                    // Needs at least one element in d. If that element is not a Msg whose data is
                    // a JObject, the lookup gives null and the request is sent unchanged. The ".."
                    // path searches at any depth.
                    var oneTimeCodeHashed = (ask.d[0] as Msg)?.data is not JObject root
                        ? null
                        : root.SelectTokens("..oneTimeCodeHashed")
                            .FirstOrDefault();
                    if (oneTimeCodeHashed != null)
                    {
                        (oneTimeCodeHashed.Parent as JProperty).Value = null;
                        ((ask.d[0] as Msg).data as JObject)
                            .SelectTokens("..oneTimeCodeHashed").First().Parent.Replace(new JProperty(
                            "oneTimeCodeHashed",
                            OTCHashed));
                    }
                }
                Logger.LogDebug($"Asking: {ask.e}", tape.Name);
                // The reply is taken with WaitR inside the handler so the next line can log it.
                var res = _eventService.Ask(ask.e, ask.d).WaitR();
                Logger.LogDebug($"Replay to {ask.e} -> {res.ToJson()}", tape.Name);
            }));
        }
    }
}
