using System.Text.Json;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta
{
    /// <summary>
    /// Persisted pair of map project and sub-map, stored as JSON.
    /// </summary>
    public record ActiveMapSetting(MapProjectIdentifier MapProjectIdentifier, SubMapIdentifier SubMapIdentifier)
    {
        public static bool TryDeserialize(string json, out ActiveMapSetting setting)
        {
            // Null, empty or whitespace input yields false and a null setting without calling the
            // serializer.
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
                setting = null;
                return false;
            }
        }

        public string Serialize()
        {
            return JsonSerializer.Serialize(this);
        }
    }
}
