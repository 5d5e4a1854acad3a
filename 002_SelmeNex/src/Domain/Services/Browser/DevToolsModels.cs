/*
 * Plain data holders. DevToolsResult carries a DevTools call result with a message id, a success
 * flag and a result object. DevToolsEvent carries a method name and string parameters, and
 * BrowserAndApi pairs a replay browser with its browser API host.
 */
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Browser
{
    public class DevToolsResult
    {
        public int MessageId { get; set; }
        public bool WasSuccessfull { get; set; }
        public object Result { get; set; }
    }

    public class DevToolsEvent
    {
        public string Method { get; set; }

        public string[] Params { get; set; }
    }

    public class BrowserAndApi
    {
        public IReplayBrowser Browser
        {
            get;
            set;
        }

        public IBrowserApiHost Api
        {
            get;
            set;
        }
    }
}
