/*
 * Returns a nullable VirtualEnvironment, so callers must handle the case where no value comes
 * back.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IVmDetector
    {
        VirtualEnvironment? DetectVirutalEnvironment();
    }
}
