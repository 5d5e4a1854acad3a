/*
 * Lets a component accept proxy credentials given as a System.Net ICredentials.
 */
using System.Net;

namespace SelmeNex.Domain.Interfaces
{
    public interface IRequireProxyCredentials
    {
        void SetCredentials(ICredentials credentials);
    }
}
