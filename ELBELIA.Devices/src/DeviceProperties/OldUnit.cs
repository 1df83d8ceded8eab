/*
 * Flat list of measurement units with implicit values numbered from zero in declaration order, so
 * inserting or reordering a member renumbers every later one.
 */
namespace ELBELIA.Devices.DeviceProperties;

/// <summary>
///     Represents a unit of measure.
/// </summary>
public enum OldUnit
{
    None,
    Packets,
    Bytes,
    Celcius,
    CubicCentimeters,
    CubicInches,
    Farenheit,
    Grams,
    GramsPerHectoliter,
    Kilograms,
    KilogramsPerHectoliter,
    Microseconds,
    Milliseconds,
    Millivolts,
    Microvolts,
    Percent,
    Pounds,
    PoundsPerBushel,
    DeviceQValue,
    QValue,
    Volts,
    Megahertz,
    Count,
    BushelsPerAcre,
    HectoliterPerHectare,
    Meter,
    Feet,
    KilogramsPerHectare,
    MetricTonsPerHectare,
    PoundsPerAcre,
    TonsPerAcre
}
