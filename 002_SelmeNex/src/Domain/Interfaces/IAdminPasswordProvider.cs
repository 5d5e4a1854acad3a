/*
 * Twelve read-only properties, one per admin action. The core registers NoAdminPasswordProvider as
 * the default, and a platform module that registers its own provider replaces it.
 */
namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The hashed password of each admin action.
    /// </summary>
    public interface IAdminPasswordProvider
    {
        string Exit { get; }
        string SafeExit { get; }
        string Config { get; }
        string Lock { get; }
        string UnLock { get; }
        string Extract { get; }
        string DebugLogs { get; }
        string DebugTaps { get; }
        string SelectServer { get; }
        string AppReview { get; }
        string BrowserKey { get; }
        string ResetBrowserData { get; }
    }
}
