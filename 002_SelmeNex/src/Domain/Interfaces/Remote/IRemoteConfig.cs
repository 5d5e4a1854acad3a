/*
 * Holds pairing state for a remote: the paired flag, primary and secondary URLs, a nullable
 * last-paired date, and preparation and startup settings.
 */
using System;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IRemoteConfig
    {
        bool IsParied { get; set; }
        string RemoteUrl { get; set; }
        string SecondaryRemoteUrl { get; set; }
        DateTime? LastPairedDate { get; set; }
        string PreparedWith { get; set; }
        string StartUrl { get; set; }
        string StartupPath {get;set;}
    }
}
