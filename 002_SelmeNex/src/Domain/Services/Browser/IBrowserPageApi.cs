/*
 * Exposes a read-only Script string for a browser page.
 */
namespace SelmeNex.Domain.Services.Browser
{
    public interface IBrowserPageApi
    {
        string Script { get; }
    }
}
