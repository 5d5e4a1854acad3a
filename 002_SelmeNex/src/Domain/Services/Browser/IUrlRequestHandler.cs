namespace SelmeNex.Domain.Services.Browser
{
    /// <summary>
    /// Handed to the browser factory for the page's requests; no members are called on it.
    /// </summary>
    public interface IUrlRequestHandler
    {
    }
}
