/*
 * Marks a configuration type that carries a settable Sign string alongside its other values.
 */
namespace SelmeNex.Domain.Interfaces
{
    public interface ISignedConfig
    {
        string Sign { get; set; }
    }
}
