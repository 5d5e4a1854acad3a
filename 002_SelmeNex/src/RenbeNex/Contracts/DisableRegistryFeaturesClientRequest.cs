/*
 * Empty service message; its type alone carries the request.
 */
using SelmeNex;

namespace RenbeNex.Contracts
{
    public class DisableRegistryFeaturesClientRequest : IValidServiceMessage
    {
    }
}
