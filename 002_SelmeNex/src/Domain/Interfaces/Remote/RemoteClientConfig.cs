/*
 * Configuration record for a remote connection: a signature, a pairing flag and last paired date,
 * primary and secondary remote URLs, what it was prepared with, and the start URL and startup
 * path.
 */
using System;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public class RemoteClientConfig : IRemoteConfig, IMapToExternalDependency, ISignedConfig
    {
        public string Sign { get; set; }

        public bool IsParied { get; set; }
        public string RemoteUrl { get; set; }
        public string SecondaryRemoteUrl { get; set; }
        public DateTime? LastPairedDate { get; set; }
        public string PreparedWith { get; set; }
        public string StartUrl { get; set; }
        public string StartupPath { get; set; }
    }
}
