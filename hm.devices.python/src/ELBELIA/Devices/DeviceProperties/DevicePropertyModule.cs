/*
 * Factories for the grain gage's moisture, test weight and weight properties. Each builds a new
 * DeviceProperty from an identifier string and a localized resource name, with null as the third
 * argument. The validator, formatter and units for each come from the matching GrainGageDataUnits
 * members.
 */
namespace ELBELIA.Devices.DeviceProperties;

public static class DevicePropertyModule
{
    /// <summary>
    /// Each call constructs a new object, so callers don't get a shared instance.
    /// </summary>
    public static DeviceProperty get_moisture_property()
    {
        // The first argument is a fixed identifier, separate from the localized display name in
        // the second.
        return new DeviceProperty(
            "Moisture",
            ELBELIA.Devices.Properties.Resource.Moisture,
            null,
            GrainGageDataUnits.MoistureDataSourceValidator,
            GrainGageDataUnits.MoistureDataSourceFormatter,
            GrainGageDataUnits.MoistureDataSourceUnits);
    }

    public static DeviceProperty get_test_weight_property()
    {
        // Same argument pattern as the moisture property, using the TestWeight set of
        // GrainGageDataUnits members.
        return new DeviceProperty(
            "TestWeight",
            ELBELIA.Devices.Properties.Resource.TestWeight,
            null,
            GrainGageDataUnits.TestWeightDataSourceValidator,
            GrainGageDataUnits.TestWeightDataSourceFormatter,
            GrainGageDataUnits.TestWeightDataSourceUnits);
    }

    public static DeviceProperty get_weight_property()
    {
        // Same argument pattern, using the Weight set of GrainGageDataUnits members.
        return new DeviceProperty(
            "Weight",
            ELBELIA.Devices.Properties.Resource.Weight,
            null,
            GrainGageDataUnits.WeightDataSourceValidator,
            GrainGageDataUnits.WeightDataSourceFormatter,
            GrainGageDataUnits.WeightDataSourceUnits);
    }
}
