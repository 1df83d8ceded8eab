/*
 * Fixed names reserved for the moisture, test weight and weight data sources.
 */
namespace ELBELIA.Devices.DeviceProperties;

public static class ReservedDataSources
{
    public const string Moisture = "Moisture";
    public const string TestWeight = "TestWeight";
    public const string Weight = "Weight";
}
