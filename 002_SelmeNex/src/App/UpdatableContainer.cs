/*
 * Declares an internal class with no members or behavior.
 */
namespace SelmeNex.App
{
    class UpdatableContainer
    {
    }
}
