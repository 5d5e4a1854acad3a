using System.Diagnostics;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The current process and starting new ones, used to restart the app.
    /// </summary>
    public interface IOsServices
    {
        Process GetCurerntProcess();
        Process Run(ProcessStartInfo startInfo);
        string[] GetCurrentProcessCommandLineArgs();
    }
}
