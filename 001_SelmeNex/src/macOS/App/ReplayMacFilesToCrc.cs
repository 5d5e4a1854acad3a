using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Maui.App;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// Lists the assembly files of the Mac head, the core and the web-view part that have their CRC
    /// checked (the Eto part's are listed by EtoFilesToCrc).
    /// </summary>
    public class ReplayMacFilesToCrc : IFilesToCrcProvider
    {
        public string[] FileToCrc => new[] { typeof(MacModule), typeof(ReplayApp), typeof(MobileBrowserModule) }
                                     .Select(t => Path.GetFileName(t.Assembly.Location))
                                     .ToArray();
    }
}
