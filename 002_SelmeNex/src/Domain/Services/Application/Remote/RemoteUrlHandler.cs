/*
 * Builds a startup URL from the remote config only when the app config has none. Once such a URL
 * exists, every intercepted URL gets a "__R" query marker. Both configs are read again on each
 * access.
 */
namespace SelmeNex.Domain.Services.Application.Remote;

using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using System;

public class RemoteUrlHandler : IAppUrlHandler
{
    private readonly IRemoteClientConfigManager _remoteCfg;
    private readonly IReplayAppConfigManager _replayCfg;

    public RemoteUrlHandler(IRemoteClientConfigManager remoteCfg, IReplayAppConfigManager replayCfg)
    {
        _remoteCfg = remoteCfg;
        _replayCfg = replayCfg;
    }

    public string StartupUrl
    {
        get
        {
            var replayCfg = _replayCfg.Get();
            var remoteCfg = _remoteCfg.Get();
            if (replayCfg.StartUrl.IsNullOrWhiteSpace() && remoteCfg.StartUrl.IsNotNullOrWhiteSpace() && remoteCfg.StartupPath.IsNotNullOrWhiteSpace())
            {
                return $"{remoteCfg.StartUrl.TrimEnd('/')}/{remoteCfg.StartupPath.TrimStart('/')}";
            }
            return null;
        }
    }

    public string Intercept(string url)
    {
        if (StartupUrl.IsNotNullOrWhiteSpace())
        {
            // Uses "&" when a query already exists, so "a?x=1" becomes "a?x=1&__R" and "a" becomes
            // "a?__R".
            return $"{url}{(url.Contains("?") ? "&" : "?")}__R";
        }
        return url;
    }
}
