using System;

namespace SelmeNex.App.Messaging
{
    /// <summary>
    /// Resolves the message types allowed from the service and converts them to and from JSON.
    /// </summary>
    public interface IValidServiceMessageProvider
    {
        /// <summary>
        /// Returns the type registered under the name, or fails when none is.
        /// </summary>
        Type GetTypeIfValid(string messageType);
        byte[] ToJson<T>(T obj);
        T FromJson<T>(byte[] json);
    }

    public interface IValidServiceMessageProviderFactory
    {
        IValidServiceMessageProvider Create();
    }
}
