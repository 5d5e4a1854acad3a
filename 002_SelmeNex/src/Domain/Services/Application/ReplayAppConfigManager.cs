/*
 * Configuration manager for the replay app that hands everything to AppConfigManager, supplying
 * either a config file name (by default "config.json") or a factory that produces the
 * configuration object.
 */
using System;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.Domain.Services.Application
{
    public class ReplayAppConfigManager : AppConfigManager<AppConfig, IReadOnlyAppConfig>, IReplayAppConfigManager
    {
        /// <summary>
        /// A one-argument call binds here, since C# prefers an overload that needs no default
        /// values over one that would.
        /// </summary>
        public ReplayAppConfigManager(IReplayAppConsts appConsts) : base(appConsts, "config.json")
        {

        }

        public ReplayAppConfigManager(IReplayAppConsts appConsts, string config = "config.json") : base(appConsts, config)
        {

        }

        public ReplayAppConfigManager(IReplayAppConsts appConsts, Func<object> cfgFactory = null) : base(appConsts, cfgFactory)
        {

        }
    }
}
