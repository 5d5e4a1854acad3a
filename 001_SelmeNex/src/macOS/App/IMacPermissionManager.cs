namespace SelmeNex.macOS.App
{
    /// <summary>
    /// The macOS permission checks run at start-up (see MacPermissionManager).
    /// </summary>
    public interface IMacPermissionManager
    {
    }
}
