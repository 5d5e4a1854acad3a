namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Offers a start URL (null or empty when it has none) and may rewrite requested URLs.
    /// </summary>
    public interface IAppUrlHandler
    {
        string StartupUrl { get; }
        string Intercept(string url);
    }
}
