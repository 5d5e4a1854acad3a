/*
 * Holds proxy credentials: they are set synchronously and read back asynchronously as an
 * ICredentials task.
 */
using System.Net;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IWebProxyProvider
    {
        void SetCredentials(ICredentials credentials);
        Task<ICredentials> GetProxyCredentials();
    }
}
