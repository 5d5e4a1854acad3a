// Replacement for the Rssdp SSDP library (not served by any registry): written from this project's callers.
using System;
using System.Collections.Generic;

namespace Rssdp
{
    /// <summary>
    /// A device that answered an M-SEARCH, built from the headers of its response.
    /// </summary>
    public class DiscoveredSsdpDevice
    {
        public Uri DescriptionLocation { get; set; }
        public string Usn { get; set; }
        public string NotificationType { get; set; }
        public TimeSpan CacheLifetime { get; set; }
        public IDictionary<string, string> ResponseHeaders { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public override string ToString() => $"{Usn} @ {DescriptionLocation}";
    }
}
