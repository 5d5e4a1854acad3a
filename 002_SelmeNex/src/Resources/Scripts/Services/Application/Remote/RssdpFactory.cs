using System;
using System.Reactive.Linq;
using Rssdp;
using SelmeNex.Domain.Interfaces.Remote;

namespace SelmeNex.Resources.Scripts.Services.Application.Remote
{
    /// <summary>
    /// Finds remotes with one SSDP M-SEARCH per subscription. SearchAddress is the app setting
    /// SsdpSearchAddress (the multicast group by default), e.g. a single host such as 127.0.0.1.
    /// </summary>
    public class RssdpFactory : ISSDPFactory
    {
        public static string SearchAddress { get; set; } = SsdpDeviceLocator.DefaultAddress;
        public static int SearchPort { get; set; } = SsdpDeviceLocator.DefaultPort;
        public static TimeSpan SearchWait { get; set; } = TimeSpan.FromSeconds(3);

        public IObservable<DiscoveredSsdpDevice> Discover(string filter)
        {
            return Observable.Create<DiscoveredSsdpDevice>(async (o, cancel) =>
            {
                await new SsdpDeviceLocator(SearchAddress, SearchPort).SearchAsync(filter, SearchWait, o.OnNext, cancel);
                o.OnCompleted();
            });
        }
    }
}
