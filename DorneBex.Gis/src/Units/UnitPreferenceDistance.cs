namespace DorneBex.Gis.Units;

[Flags]
public enum UnitPreferenceDistance
{
    /// <summary>
    /// Dynamic lets the display choose a unit; both option sets include it.
    /// </summary>
    Dynamic = 1, //
    Feet = 2, // foot | feet
    Yard = 4, // yard | yards
    Mile = 8, // mile | miles
    Meter = 16, // meter | meters
    Kilometer = 32, // kilometer | kilometers

    ImperialOptions = Feet | Yard | Mile | Dynamic,
    MetricOptions = Meter | Kilometer | Dynamic
}
