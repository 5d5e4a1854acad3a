using System;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The browser exam key that proves to the server which client it talks to.
    /// </summary>
    public interface IBrowserSecurityKey
    {
        IObservable<string> GenerateBEK(string platform = null, string appName = null, bool? lockdowns = null, string version = null, bool? sm = null);
        IObservable<string> GetSecureHeader();
    }
}
