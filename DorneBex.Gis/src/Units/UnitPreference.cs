/*
 * Pairs the distance and area display preferences and round-trips them as JSON through
 * Newtonsoft.Json; GetDefault sets both to Dynamic.
 */
using Newtonsoft.Json;

namespace DorneBex.Gis.Units;

public record UnitPreference(UnitPreferenceDistance UnitPreferenceDistance, UnitPreferenceArea UnitPreferenceArea)
{
    public static UnitPreference Deserialize(string serialized)
    {
        // A null or empty string returns default, which is null for this record type, not the
        // Dynamic pair from GetDefault.
        return !string.IsNullOrEmpty(serialized) ? JsonConvert.DeserializeObject<UnitPreference>(serialized) : default;
    }

    public string Serialize() => JsonConvert.SerializeObject(this);

    public static UnitPreference GetDefault() => new UnitPreference(UnitPreferenceDistance.Dynamic, UnitPreferenceArea.Dynamic);
}
