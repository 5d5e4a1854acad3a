/*
 * Classifies how a component relates to the browser or the app UI; None comes last, with value 3.
 */
namespace SelmeNex.Domain.Interfaces
{
    public enum ReplayComponentType
    {
        UsesBrowser,
        IsTheBrowser,
        AppUI,
        None
    }
}
