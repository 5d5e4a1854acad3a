// Replacement for the Rxns library (not served by any registry): written from this project's callers.
using System;
using Newtonsoft.Json;
using Rxns.Playback;

namespace Rxns.NewtonsoftJson
{
    public static class NewtonsoftJsonExtensions
    {
        public static object FromJson(this string json, Type type)
        {
            return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject(json, type);
        }
    }

    /// <summary>
    /// Encodes tape items with the serialise and deserialise hooks set on RxnExtensions.
    /// </summary>
    public class UseDeserialiseCodec : IStringCodec
    {
        public string Encode(object item)
        {
            return RxnExtensions.SerialiseImpl(item);
        }

        public object Decode(Type type, string text)
        {
            return RxnExtensions.DeserialiseImpl(type, text);
        }
    }
}
