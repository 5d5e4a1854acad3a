using System;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Browser
{
    /// <summary>
    /// Creates the browser for the url together with the API host the page talks to.
    /// </summary>
    public interface IBrowserApiHostFactory
    {
        IObservable<IBrowserApiHost> Create(string url);
    }
}
