using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.App;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// The core's reliability policy (retries, timeouts, the proxy 407 prompt) for the Mac head.
    /// </summary>
    public class MacReliabilityManager : AppReliabilityManager
    {
        public MacReliabilityManager(IReplayUIFormFactory uiFactory, IRequireProxyCredentials[] setAuth) : base(uiFactory, setAuth)
        {
        }
    }
}
