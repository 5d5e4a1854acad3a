/*
 * Describes an available update. ToString joins the fields as Version@DownloadUrl/t Notes, where
 * /t is a literal slash and t, so 2.0, u and n give 2.0@u/t n.
 */
using SelmeNex.Domain.Interfaces.Remote;
using System;
using System.Net.Http;

namespace SelmeNex.Domain.Interfaces
{
    public class AppUpdateVersionInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public ReplayPlatform Platform { get; set; }
        public string Notes { get; set; }
        public override string ToString()
        {
            return Version + "@" + DownloadUrl + "/t " + Notes;
        }
    }
}
