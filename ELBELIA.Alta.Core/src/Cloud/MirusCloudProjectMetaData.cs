using ELBELIA.Alta.Map;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ELBELIA.Alta.Cloud
{
    /// <summary>
    /// Alta Mirus metadata stored in the Cloud.
    /// </summary>
    /// <param name="MapType"></param>
    /// <param name="MapSize"></param>
    public sealed record MirusCloudProjectMetaData(MapType MapType, MapSize MapSize)
    {
        /// <summary>
        /// Despite its name, this options object is used only for serialization in this type.
        /// WriteIndented = false produces compact single-line JSON.
        /// </summary>
        private static readonly JsonSerializerOptions s_deserializeOptions = new()
        {
            WriteIndented = false
        };

        /// <summary>
        /// Serialize this as a Json String.
        /// </summary>
        /// <returns></returns>
        public string Serialize()
        {
            // The output is the bare record, not wrapped under a "mirus" key, so it is not the
            // format that TryExtractMirusCloudProjectMetaData reads.
            return JsonSerializer.Serialize(this, s_deserializeOptions);
        }

        /// <summary>
        /// Attempts to extract the mirus location metadata as an object from a
        /// JSON string that represents the metadata at the cloud level.
        /// </summary>
        /// <param name="metaDataString"> JSON string that represents metadata at the cloud level.
        /// </param>
        /// <param name="metaData"> Metadata object. Null if this fails. </param>
        /// <returns> True if successful. False otherwise. </returns>
        public static bool TryExtractMirusCloudProjectMetaData(string? metaDataString, out MirusCloudProjectMetaData? metaData)
        {
            //If the string provided is invalid, return early.
            if (string.IsNullOrWhiteSpace(metaDataString))
            {
                // Null, empty and whitespace-only input all give false without attempting any
                // parse.
                metaData = null;
                return false;
            }

            // Any parse failure in the outer JSON ends in the catch below, so this method never
            // throws for bad input.
            try
            {
                //Get the json object from the string, and validate it
                //is not empty.
                JsonObject? topLevelJsonObj = JsonSerializer.Deserialize<JsonObject>(metaDataString);

                // Deserialize returns null when the JSON text is the literal null.
                if (topLevelJsonObj is null)
                {
                    metaData = null;
                    return false;
                }

                //Search for the mirus key
                if (!topLevelJsonObj.TryGetPropertyValue("mirus", out JsonNode? node))
                {
                    //Mirus not found, so not a valid mirus project.
                    metaData = null;
                    // The key lookup is case-sensitive, so "Mirus" or "MIRUS" are not accepted.
                    return false;
                }

                //Get the mirus json data.
                string? jsonString = node?.ToJsonString();
                // A "mirus" key whose value is JSON null gives a null node, and so a null string,
                // which is rejected here.
                if (string.IsNullOrWhiteSpace(jsonString))
                {
                    metaData = null;
                    return false;
                }

                //convert the mirus json data into our strongly typed element.
                try
                {
                    // Uses default options, so property names must match MapType and MapSize
                    // exactly in case. A JSON null value under "mirus" would give null here while
                    // still returning true, though the check above prevents that case.
                    metaData = JsonSerializer.Deserialize<MirusCloudProjectMetaData>(jsonString);
                    return true;
                }
                catch
                {
                    // Shape or type mismatches inside the "mirus" value are reported as false, not
                    // thrown.
                    metaData = null;
                    return false;
                }
            }
            catch
            {
                metaData = null;
                // Catches everything, including malformed top-level JSON, so callers cannot tell a
                // missing key from a corrupt payload.
                return false;
            }
        }

        /// <summary>
        /// Get the project meta data Json string.
        /// </summary>
        /// <param name="mapInfo"></param>
        /// <returns> JSON string that can be used in in a cloud export. </returns>
        public static string GetSerializedCloudMapMetaData(MapInfo mapInfo)
        {
            //Build up the data.
            var cloudData = new MirusCloudProjectMetaData(mapInfo.MapType, mapInfo.MapSize);
            // Wrapping the record is what nests it under the key the reader looks for. Serialize()
            // alone omits this wrapper.
            var outputData = new CloudMetaDataWrapper<MirusCloudProjectMetaData>(cloudData);

            //Write as Json using system.text.json for symmetry with deserialization.
            return JsonSerializer.Serialize(outputData, s_deserializeOptions);
        }
    }
}
