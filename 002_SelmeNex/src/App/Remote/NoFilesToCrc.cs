/*
 * Lists no files to checksum: the root path is "NA" and each read returns a new empty provider
 * array.
 */
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.App.Remote
{
    public class NoFilesToCrc : IFilesToCrcCfg
    {
        public string RootPath => "NA";

        public IFilesToCrcProvider[] CrcProviders => new IFilesToCrcProvider[0];
    }
}
