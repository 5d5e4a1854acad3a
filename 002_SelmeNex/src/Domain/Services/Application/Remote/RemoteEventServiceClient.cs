/*
 * Wraps an event service as the client side of a remote pairing session. Outgoing requests for
 * pair, unpair and prepared are sent with Ask, using device details from app config, and each
 * reply is mapped to a typed result. Incoming events are taken from the same service by event
 * name. They are parsed from JSON into typed messages that carry a callback to acknowledge the
 * original event. Malformed payloads are logged, acknowledged with an error text and dropped. The
 * connection status is passed in and exposed as is, and Messages exposes the same event service.
 */
namespace SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

public class RemoteEventServiceClient : IRemoteServiceClient
{
    public static bool EnableAutomation = false;
    private readonly IEventService _ws;
    private readonly IReplayAppConfigManager _cfg;
    public IObservable<bool> IsConnected { get; }

    public IEventService Messages { get; }

    public RemoteEventServiceClient(IEventService ws, IReplayAppConfigManager cfg, IObservable<bool> connectionStatus)
    {
        IsConnected = connectionStatus;
        _ws = ws;
        _cfg = cfg;

        Messages = ws;
    }

    /// <summary>
    /// The config is read when this method is called, not when the result is subscribed. The first
    /// reply element is parsed as the paired flag and the last as the name, so ["true","Lab"] gives
    /// IsPaired true and Name "Lab". A one-element reply uses that element for both. Any text other
    /// than true or false makes bool.Parse throw, and the observable then errors.
    /// </summary>
    public IObservable<PairResult> TryToPair()
    {
        var config = _cfg.Get();

        return _ws.Ask(RemoteApiEvents.AdvertiseForPairing, new PairRequest
        {
            deviceId = config.DeviceId,
            deviceName = config.DeviceName,
            testPackageFormat = "web"
        }.SetDebug(ReplayApp.DEBUG_EnableDEBUGMODE))
        .Select((t) => new PairResult
        {
            IsPaired = bool.Parse(t.First().ToString()),
            Name = t.Last().ToString()
        });


    }

    public IObservable<Unit> Unpair()
    {
        var config = _cfg.Get();
        return _ws.Ask(RemoteApiEvents.Unpair, new PairRequest
        {
            deviceId = config.DeviceId
        })
        .Select((_) => Unit.Default);
    }

    /// <summary>
    /// Only the first reply element is read and parsed as a bool. An empty reply throws an index
    /// error.
    /// </summary>
    public IObservable<bool> CompletePreparation(string testPackageId)
    {
        var config = _cfg.Get();
        return _ws.Ask(RemoteApiEvents.Prepared, new PrepareResult
        {
            deviceId = config.DeviceId,
            testPackageId = testPackageId
        })
        .Select((p) => bool.Parse(p[0].ToString()));
    }

    /// <summary>
    /// Each Prepare event becomes a TestPackage whose callback acknowledges that event, so the
    /// consumer sends the ack once preparation finishes.
    /// </summary>
    public IObservable<TestPackage> PrepareForTestRequested()
    {
        return _ws.Where(RemoteApiEvents.Prepare)
            .Select((prepare) =>
            {
                try
                {
                    // JObject.FromObject throws if Data does not serialise to a JSON object. That
                    // exception lands in the catch below.
                    var js = Newtonsoft.Json.Linq.JObject.FromObject(prepare.Data);


                    // A missing id becomes "no id from remote", and a missing shouldClean becomes
                    // false. A missing testPackageUrl, password or startUrl throws a null
                    // reference, which is caught, acked with the exception message and filtered
                    // out as null.
                    return new TestPackage(
                                                    js["id"]?.ToString() ?? "no id from remote",
                                                    js["testPackageUrl"].ToString(),
                                                    js["password"].ToString(),
                                                    js["startUrl"].ToString(),
                                                    bool.Parse(js["shouldClean"]?.ToString() ?? false.ToString()),
                                                    (msg) =>
                                                    {
                                                        prepare.Ack(msg);
                                                    });

                }
                catch (Exception e)
                {
                    Logger.LogError("Invalid testpackage received from remote: " + prepare.ToJson(), e);
                    prepare.Ack(e.Message);
                    return null;
                }
            })
            .Where((t) => t != null);
    }

    /// <summary>
    /// Remote unpair and pairing-rejected events are handled the same way. Each one is acked with
    /// "Unpaired" inside the projection, so the ack is sent only while something is subscribed.
    /// </summary>
    public IObservable<Unit> PairingRejected()
    {
        var unpairEvents = _ws.Where(RemoteApiEvents.Unpair);
        var rejectEvents = _ws.Where(RemoteApiEvents.PairingRejected);
        return unpairEvents.Merge(rejectEvents)
                 .Select((a) =>
                 {
                     a.Ack("Unpaired");
                     return Unit.Default;
                 });
    }

    public IObservable<IEvent> PairingAccepted()
    {
        return _ws.Where(RemoteApiEvents.PairingAccepted);
    }

    /// <summary>
    /// The whole payload is deserialised into the message, and its Ack is wired to the original
    /// event so the handler can reply later.
    /// </summary>
    public IObservable<SecondaryRemoteInfoMsg> BackupDeviceReady()
    {
        var msgs = _ws.Where(RemoteApiEvents.SecondaryRemoteInfo);
        var parsed = msgs.Select(
            (msg) =>
            {
                try
                {
                    var js = Newtonsoft.Json.Linq.JObject.FromObject(msg.Data);
                    var parsed = js.ToObject<SecondaryRemoteInfoMsg>();
                    parsed.Ack = (o) => msg.Ack(o);
                    return parsed;
                }
                catch (Exception e)
                {
                    Logger.LogError("Invalid message received from remote: " + msg.ToJson(), e);
                    msg.Ack("Invalid message received");
                    return null;
                }
            })
            .Where((msg) => msg != null);
        return parsed;
    }

    public IObservable<LockDownBrowserMsg> LockDownBrowser()
    {
        var msgs = _ws.Where(RemoteApiEvents.LockDownBrowser);
        var parsed = msgs.Select(
            (msg) =>
            {
                try
                {
                    var js = Newtonsoft.Json.Linq.JObject.FromObject(msg.Data);
                    // Unlike BackupDeviceReady, the message is read from the nested "data"
                    // property. If that property is absent, a null reference is thrown, and it is
                    // caught below.
                    var parsed = js["data"].ToObject<LockDownBrowserMsg>();
                    parsed.Ack = (o) => msg.Ack(o);
                    return parsed;
                }
                catch (Exception e)
                {
                    Logger.LogError("Invalid message received from remote: " + msg.ToJson(), e);
                    msg.Ack("Invalid message received");
                    return null;
                }
            })
            .Where((msg) => msg != null);
        return parsed;
    }
}
