using Newtonsoft.Json;
using System.Collections.Generic;

namespace DorneBex.DataSync.Model.MetaData
{
    /// <summary>
    ///  The base class for all MetaData classes to add static methods for serialization.
    /// </summary>
    public record MetaDataBase
    {
        /// <summary>
        /// Converts to dictionary.
        /// </summary>
        /// <returns></returns>
        public virtual IReadOnlyDictionary<string, object?> ToDictionary()
        {
            // The dictionary is built by a JSON round trip, so its keys are the JSON property
            // names, not the C# member names, and nested values come back as Json.NET tokens.
            return JsonConvert.DeserializeObject<Dictionary<string, object?>>(this.Serialize(), Helpers.JsonSerializeHelper.SerializerSettings)!;
        }

        /// <summary>
        /// Serializes this meta data to json using
        /// default settings.
        /// </summary>
        /// <returns>Serialized JSON as a String.</returns>
        public string Serialize()
        {
            return Serialize(this);
        }

        /// <summary>
        /// Serializes object to json using default settings.
        /// </summary>
        /// <returns>Serialized JSON as a String.</returns>
        public static string Serialize(object toSerialize)
        {
            // Serialization uses the runtime type of the argument, so properties declared on
            // derived records are written too.
            return JsonConvert.SerializeObject(toSerialize, Helpers.JsonSerializeHelper.MetaDataSerializerSettings);
        }

        /// <summary>
        /// Deserializes string as meta data using default settings.
        /// </summary>
        /// <returns></returns>
        public static T Deserialize<T>(string serialized) where T : MetaDataBase
        {
            // The input "null" returns null despite the non-nullable return type.
            return JsonConvert.DeserializeObject<T>(serialized, Helpers.JsonSerializeHelper.SerializerSettings)!;
        }
    }
}
