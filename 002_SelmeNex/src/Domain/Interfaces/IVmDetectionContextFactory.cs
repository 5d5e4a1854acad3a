/*
 * Produces an EnvironmentDetectionContext from one Detect call that takes no inputs.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IVmDetectionContextFactory
    {
        EnvironmentDetectionContext Detect();
    }
}
