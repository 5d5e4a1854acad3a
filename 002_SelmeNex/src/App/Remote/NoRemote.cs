/*
 * Holds no remote configuration. Get returns a new default config on each call, and Modify ignores
 * the modifier, so changes are not kept.
 */
using SelmeNex.Domain.Interfaces.Remote;
using System;

namespace SelmeNex.App.Remote
{
    public class NoRemote : IRemoteClientConfigManager
    {
        public IRemoteConfig Get()
        {
            return new RemoteClientConfig();
        }

        public void Modify (Action<RemoteClientConfig> modifier)
        {
            
        }

        public string Fullname => "NA";
    }
}
