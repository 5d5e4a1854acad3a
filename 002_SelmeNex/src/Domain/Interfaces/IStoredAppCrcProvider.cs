/*
 * Returns a stored CRC value as a string through a single call.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface IStoredAppCrcProvider
    {
        string GetCrc();
    }
}
