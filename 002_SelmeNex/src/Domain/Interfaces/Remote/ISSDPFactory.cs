/*
 * Discovers SSDP devices through Rssdp and emits each device matching the filter as a
 * DiscoveredSsdpDevice.
 */
using Rssdp;
using System;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface ISSDPFactory
    {
        IObservable<DiscoveredSsdpDevice> Discover(string filter);
    }
}
