/*
 * Lists the current IPv4 addresses as IPInfo values; the sequence can hold several entries.
 */
using Rxns.Interfaces;
using System.Collections.Generic;
using System.Reactive.Linq;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IIPAddressProvider
    {
        IEnumerable<IPInfo> CurrentIpV4 { get; }
    }
}
