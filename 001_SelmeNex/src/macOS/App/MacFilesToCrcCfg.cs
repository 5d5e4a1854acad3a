/*
 * Supplies the macOS settings for file checksumming: a single Mac provider and a root path two
 * directory levels up from the folder holding the app's OS path.
 */
using Autofac;
using SelmeNex.App.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;
using System.IO.Pipes;

namespace SelmeNex.macOS.App
{
    public class MacFilesToCrcCfg : IFilesToCrcCfg
    {
        public string RootPath { get; set; }

        /// <summary>
        /// Each read of this property builds a new array with a new provider.
        /// </summary>
        public IFilesToCrcProvider[] CrcProviders => [new ReplayMacFilesToCrc()];

        public MacFilesToCrcCfg()
        {
            // Path.Join only concatenates, so the stored path keeps the literal "/../../" segment
            // rather than resolving it.
            this.RootPath = Path.Join(new FileInfo(ReplayApp.OsPath).DirectoryName, "/../../");
        }
    }
}
