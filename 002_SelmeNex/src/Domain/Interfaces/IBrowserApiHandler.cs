using System;
using System.Threading.Tasks;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// One named API of the page, such as "battery"; handles its methods and raises its events.
    /// </summary>
    public interface IBrowserApiHandler
    {
        string Name { get; }
        bool CanHandle(string method);
        Task<string> HandleAsync(string methodName, string argsJson);
        IObservable<BrowApiEvent> EventsForBrowser { get; }
    }
}
