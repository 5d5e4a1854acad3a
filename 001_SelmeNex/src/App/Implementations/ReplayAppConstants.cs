namespace SelmeNex.App.Implementations
{
    /// <summary>
    /// The app name shown in the macOS permission messages; it is the brand's name.
    /// </summary>
    public static class ReplayAppConstants
    {
        public static string ApplicationName => Brand.AppName;
    }
}
