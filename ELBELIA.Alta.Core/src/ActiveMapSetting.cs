/*
 * Holds the selected map project and sub-map and converts them to and from JSON. TryDeserialize
 * turns blank text or any thrown exception into false with a null setting. Serialize is its
 * counterpart, and the nested converter stores the sub-map as a plain string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta
{
    public record ActiveMapSetting(MapProjectIdentifier MapProjectIdentifier, [property: JsonConverter(typeof(ActiveMapSetting.SubMapConverter))] SubMapIdentifier SubMapIdentifier)
    {
        public static bool TryDeserialize(string json, out ActiveMapSetting setting)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                setting = null;
                return false;
            }

            try
            {
                setting = JsonSerializer.Deserialize<ActiveMapSetting>(json);
                return true;
            }
            catch
            {
                // Any parse or conversion failure ends here, including one from the sub-map
                // converter.
                setting = null;
                return false;
            }
        }

        public string Serialize()
        {
            return JsonSerializer.Serialize(this);
        }

        /// <summary>
        /// The sub-map is stored as its text, None as null, and read back through its explicit
        /// string operator.
        /// </summary>
        private sealed class SubMapConverter : JsonConverter<SubMapIdentifier>
        {
            /// <summary>
            /// With HandleNull set, Read and Write also run for null. A null sub-map is written
            /// through value?.Value as JSON null, and a null token goes through the string
            /// operator.
            /// </summary>
            public override bool HandleNull => true;

            public override SubMapIdentifier Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => (SubMapIdentifier)reader.GetString();

            public override void Write(Utf8JsonWriter writer, SubMapIdentifier value, JsonSerializerOptions options) => writer.WriteStringValue(value?.Value);
        }
    }
}
