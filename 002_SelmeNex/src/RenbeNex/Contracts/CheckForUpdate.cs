/*
 * Update-check service messages: a request carrying a Url, and event arguments pairing that Url
 * with the config found.
 */
using System;
using SelmeNex;

// ReSharper disable once CheckNamespace
namespace RenbeNex.Contracts
{
    public class CheckForUpdate : IValidServiceMessage
    {
        public string Url { get; set; }
    }

    public class CheckForUpdateArgs : EventArgs, IValidServiceMessage
    {
        public string Url { get; set; }
        public SelmeNex.App.ReplayAppConfig UpdateFound { get; set; }
    }
}
