/*
 * Negates a bool as an extension method, so a check reads value.IsNot().
 */
namespace SelmeNex.Domain.Extensions
{
    public static class BoolExtensions
    {
        public static bool IsNot(this bool value) => !value;
    }
}
