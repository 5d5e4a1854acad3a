/*
 * Newtonsoft contract resolver that leaves one named property out of serialization.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace SelmeNex.Domain.Services.Application.App
{
    public class IgnoresPropertyResolver<T> : DefaultContractResolver
    {
        private readonly string _propertyName;

        public IgnoresPropertyResolver(string propertyName)
        {
            _propertyName = propertyName;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            // Matches on the JSON property name, and only when T itself declares the property, so
            // one inherited from a base type is still written.
            if (property.DeclaringType == typeof(T) && property.PropertyName == _propertyName)
                property.ShouldSerialize = instance =>
                {
                    return false;
                };

            return property;
        }
    }
}
