/*
 * Finds remote servers through SSDP discovery and opens connections by passing the host to the
 * remote service manager.
 */
namespace SelmeNex.Domain.Services.Application.Remote;

using SelmeNex.Domain.Interfaces.Remote;
using System;
using System.Reactive.Linq;

public class RemoteServiceClientFactory : IRemoteServiceClientFactory
{
    private readonly IRemoteServiceManager _ws;
    private readonly ISSDPFactory _ssdp;
    public RemoteServiceClientFactory(IRemoteServiceManager ws, ISSDPFactory ssdp)
    {
        _ws = ws;
        _ssdp = ssdp;
    }

    public IObservable<RemoteDeviceInfo> SearchForInstances()
    {
        // Each discovered device of this UPnP type becomes a RemoteDeviceInfo whose Address is its
        // description URL as a string.
        var ssdp = _ssdp.Discover("urn:schemas-upnp-org:device:RemoteServer:1");
        return ssdp.Select((device) => new RemoteDeviceInfo
        {
            Address = device.DescriptionLocation.ToString()
        });
    }

    public IObservable<IRemoteServiceClient> Connect(string host)
    {
        return _ws.Connect(host);
    }
}
