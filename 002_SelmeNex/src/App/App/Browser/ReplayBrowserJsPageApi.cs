/*
 * Exposes the shared replay bridge script as a page script.
 */
using SelmeNex.Domain.Services.Browser;

namespace SelmeNex.App.App.Browser
{
    public class ReplayBrowserJsPageApi : IBrowserPageApi
    {
        public string Script => ReplayBrowserJsApiBridge.JsReplayApiBridge;
    }
}
