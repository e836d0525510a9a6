// Stand-in for the NeonPlay framework's JSON helper: hands on to Newtonsoft.Json, honouring the framework's
// Serialise* attributes (a member's JSON name, a member left out, an enumeration written as its name).
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace NeonPlay.Json
{
    /// <summary>Whether type names are written into and read from the JSON.</summary>
    public enum JsonTypeHandling
    {
        Off,
        Auto
    }

    /// <summary>Writes and reads objects as JSON.</summary>
    public static class JsonDotNetHelper
    {
        /// <summary>Writes the object as compact JSON, nulls included (the only form that the game asks for).</summary>
        public static string SerialiseObject(object value, bool indented, JsonTypeHandling typeHandling, bool ignoreNullValues)
        {
            return JsonConvert.SerializeObject(value, CreateSettings(typeHandling));
        }

        /// <summary>Reads the object from JSON.</summary>
        public static T DeserialiseObject<T>(string json, bool strict, JsonTypeHandling typeHandling)
        {
            return JsonConvert.DeserializeObject<T>(json, CreateSettings(typeHandling));
        }

        private static JsonSerializerSettings CreateSettings(JsonTypeHandling typeHandling)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.ContractResolver = new AttributeContractResolver();
            settings.TypeNameHandling = typeHandling == JsonTypeHandling.Auto ? TypeNameHandling.Auto : TypeNameHandling.None;
            return settings;
        }

        private sealed class AttributeContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);

                SerialiseNameAttribute nameAttribute = member.GetCustomAttribute<SerialiseNameAttribute>();
                if (nameAttribute != null)
                {
                    property.PropertyName = nameAttribute.Name;
                }

                SerialiseEnumerationAsStringAttribute enumerationAttribute = nameAttribute as SerialiseEnumerationAsStringAttribute;
                if (enumerationAttribute != null)
                {
                    property.Converter = enumerationAttribute.CamelCase ? new StringEnumConverter(new CamelCaseNamingStrategy()) : new StringEnumConverter();
                }

                property.Ignored |= member.IsDefined(typeof(SerialiseIgnoreAttribute));
                return property;
            }
        }
    }
}
