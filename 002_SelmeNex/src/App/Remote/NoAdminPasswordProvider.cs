/*
 * Supplies the same fixed password string for every admin action, so one shared value guards them
 * all.
 */
using SelmeNex.Domain.Interfaces;
using System.Reactive;
using System.Reactive.Linq;

namespace SelmeNex.App.Remote
{
    public class NoAdminPasswordProvider : IAdminPasswordProvider
    {
        /// <summary>
        /// Every property returns this one field, so changing it changes every action's password.
        /// </summary>
        private string _pass = "no";

        public string Exit => _pass;

        public string SafeExit => _pass;

        public string Config => _pass;
        public string Lock => _pass;

        public string UnLock => _pass;
        public string Extract => _pass;
        public string DebugLogs => _pass;

        public string DebugTaps => _pass;

        public string SelectServer => _pass;
        public string AppReview => _pass;

        public string BrowserKey => _pass;
        public string ResetBrowserData => _pass;
    }
}
