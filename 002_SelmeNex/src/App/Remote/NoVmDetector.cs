/*
 * Detects no virtual environment: DetectVirutalEnvironment always returns null.
 */
using SelmeNex.Domain.Interfaces;


namespace SelmeNex.App.Remote
{
    public class NoVmDetector : IVmDetector
    {
        public VirtualEnvironment? DetectVirutalEnvironment()
        {
            return null;
        }
    }
}
