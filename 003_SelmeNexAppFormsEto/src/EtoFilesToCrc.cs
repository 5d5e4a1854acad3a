/*
 * Supplies this assembly's list of files to checksum: each read of the property returns a new
 * one-element array naming the Eto forms DLL.
 */
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.AppForms.Eto
{
    public class EtoFilesToCrc : IFilesToCrcProvider
	{
        public string[] FileToCrc
        {
            get
            {
                var files = new[] {
                    "SelmeNex.AppForms.Eto.dll"
                };

                return files;
            }
        }
    }
}
