/*
 * Signed device identity whose Id and Name are fixed at construction and serialized by Json.NET as
 * id and name; Sign stays settable.
 */
using Newtonsoft.Json;

namespace SelmeNex.Domain.Interfaces
{
    public class DeviceRecord : ISignedConfig
    {
        public DeviceRecord(string id, string name)
        {
            Id = id;
            Name = name;
        }

        [JsonProperty("id")] public string Id { get; }

        [JsonProperty("name")] public string Name { get; }

        public string Sign { get; set; }
    }



}
