/*
 * CRC file-check defaults: the root is the process's current directory at construction time, and
 * the provider list starts empty, not null.
 */
using System.Security.Cryptography;

namespace SelmeNex.Domain.Interfaces
{
    public class FilesToCrcCfg : IFilesToCrcCfg
    {
        public string RootPath { get; set; }

        public IFilesToCrcProvider[] CrcProviders { get; set; }

        public FilesToCrcCfg()
        {
            this.RootPath = System.IO.Directory.GetCurrentDirectory();
            this.CrcProviders = new IFilesToCrcProvider[0];
        }

    }
}
