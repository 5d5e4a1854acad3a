using System;
using Rxns.Hosting.Communication;
using Rxns.DSLs;
using Rxns.Health;
using Rxns.Logging;
using Rxns;
using Rxns.Collections;

namespace SelmeNex.Domain.Interfaces.Remote
{
    /// <summary>
    /// Responsible for centralizing the remote server instances
    /// </summary>
    public interface IRemoteServiceManager
    {
        /// <summary>
        /// Returns the client for a host, kept in one place so callers can share it.
        /// </summary>
        IObservable<IRemoteServiceClient> Connect(string host);
    }
}
