using System;
using Rxns;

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
