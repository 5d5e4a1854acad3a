/*
 * Supplies the startup URL from the replay constants' IndexHtml, normalized through UriBuilder,
 * and returns intercepted URLs unchanged.
 */
using SelmeNex.Domain.Interfaces;
using System;
using System.Reactive;

namespace SelmeNex.Domain.Services.Application
{
    public class UsesReplayAppIndexForUrlHandler : IAppUrlHandler
    {
        readonly IReplayAppConsts _replay;
        readonly IReadOnlyAppConfig _config;

        public UsesReplayAppIndexForUrlHandler(IReplayAppConfigManager config, IReplayAppConsts replay)
        {
            _replay = replay;
            _config = config.Get();
        }

        /// <summary>
        /// Rebuilt from IndexHtml on every read.
        /// </summary>
        public string StartupUrl => GetUrl();

        public string Intercept(string url) => url;

        string GetUrl()
        {
            var uriBuilder = new UriBuilder(_replay.IndexHtml);

            return uriBuilder.Uri.ToString();
        }
    }
}
