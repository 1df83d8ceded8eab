/*
 * Holds a central set of grouping keys and prebuilt DevicePropertyGrouping instances.
 * Category-level groupings take one key and one number; two-level groupings take a category key, a
 * group key and two numbers. Display names come from the Resource strings and are assigned once,
 * when the class is first initialized, so they are not refreshed afterwards.
 */
using ELBELIA.Devices.Properties;

namespace ELBELIA.Devices.DeviceProperties;

public static class ReservedPropertyGroupings
{
    /// <summary>
    /// These are compile-time constants, so their text is copied into every assembly that uses
    /// them, and a change here requires rebuilding those assemblies.
    /// </summary>
    public const string ActuatorGroupingKey = "Actuator";
    public const string DigitalInputsGroupingKey = "DigitalInputs";
    public const string CalibrationGroupingKey = "Calibration";
    public const string ErrorHandlingGroupingKey = "ErrorHandling";
    public const string InfoGroupingKey = "Info";
    public const string LevelDetectGroupingKey = "LevelDetect";
    public const string MoistureGroupingKey = "Moisture";
    public const string OpenStateTimeKey = "OpenStateTime";
    public const string PrinterEnabledKey = "PrinterEnabled";
    public const string PrinterGroupingKey = "Printer";
    public const string SensorsGroupingKey = "Sensors";
    public const string SystemGroupingKey = "System";
    public const string TestWeightGroupingKey = "TestWeight";
    public const string TestWeightVolumeGroupingKey = "TestWeightVolume";
    public const string WeightGroupingKey = "Weight";

    /// <summary>
    /// All System groupings pass 1 as the first number; error handling and printing also share the
    /// second number, so they differ only in group key and group display name.
    /// </summary>
    public static readonly DevicePropertyGrouping ErrorHandlingCategory
        = new(SystemGroupingKey, ErrorHandlingGroupingKey, 1, 1)
        {
            CategoryDisplayName = Resource.System,
            GroupDisplayName = Resource.ErrorHandling
        };

    public static readonly DevicePropertyGrouping SystemPrintingCategory
        = new(SystemGroupingKey, PrinterGroupingKey, 1, 1)
        {
            CategoryDisplayName = Resource.System,
            GroupDisplayName = Resource.Printer
        };

    /// <summary>
    /// This holds only a display string, not a grouping, so it carries no key or numbers.
    /// </summary>
    public static readonly string HealthCategoryName = Resource.ReservedPropertyGroupings_HealthCategoryName_Health;

    /// <summary>
    /// Single-key categories: level detect takes 4 here, moisture 2, test weight 3 and weight 1.
    /// </summary>
    public static readonly DevicePropertyGrouping LevelCategory
        = new(LevelDetectGroupingKey, 4)
        {
            CategoryDisplayName = Resource.LevelDetect
        };

    /// <summary>
    /// All Sensors groupings pass 2 as the first number, with 1 for weight, 2 for moisture, 2 for
    /// test weight and 4 for level detect as the second.
    /// </summary>
    public static readonly DevicePropertyGrouping LevelSensorGrouping
        = new(SensorsGroupingKey, LevelDetectGroupingKey, 2, 4)
        {
            CategoryDisplayName = Resource.Sensors,
            GroupDisplayName = Resource.LevelDetect
        };

    public static readonly DevicePropertyGrouping MoistureCategory
        = new(MoistureGroupingKey, 2)
        {
            CategoryDisplayName = Resource.Sensor_Info
        };

    /// <summary>
    /// Each of these arrays holds the instance declared above it; static fields initialize in
    /// textual order, so the array must stay below its element or it would hold null.
    /// </summary>
    public static readonly DevicePropertyGrouping[] MoistureGroupings =
        [MoistureCategory
        ];

    public static readonly DevicePropertyGrouping MoistureSensorGrouping
        = new(SensorsGroupingKey, MoistureGroupingKey, 2, 2)
        {
            CategoryDisplayName = Resource.Sensors,
            GroupDisplayName = Resource.Moisture
        };

    public static readonly DevicePropertyGrouping SystemActuatorCategory

        = new(SystemGroupingKey, ActuatorGroupingKey, 1, 2)
        {
            CategoryDisplayName = Resource.System,
            GroupDisplayName = Resource.Actuator
        };


    public static readonly DevicePropertyGrouping TestWeightCategory
        = new(TestWeightGroupingKey, 3)
        {
            CategoryDisplayName = Resource.TestWeight
        };

    public static readonly DevicePropertyGrouping[] TestWeightGroupings =
        [TestWeightCategory
        ];

    public static readonly DevicePropertyGrouping TestWeightSensorGrouping
        = new(SensorsGroupingKey, TestWeightGroupingKey, 2, 2)
        {
            CategoryDisplayName = Resource.Sensors,
            GroupDisplayName = Resource.TestWeight
        };

    public static readonly DevicePropertyGrouping WeightCategory
        = new(WeightGroupingKey, 1)
        {
            CategoryDisplayName = Resource.Weight
        };

    public static readonly DevicePropertyGrouping[] WeightGroupings =
        [WeightCategory
        ];

    public static readonly DevicePropertyGrouping WeightSensorGrouping
        = new(SensorsGroupingKey, WeightGroupingKey, 2, 1)
        {
            CategoryDisplayName = Resource.Sensors,
            GroupDisplayName = Resource.Weight
        };

    /// <summary>
    /// The Info groupings pass 0 as the first number and 0, 1 and 2 as the second; two of them use
    /// literal group keys that have no constant here.
    /// </summary>
    public static readonly DevicePropertyGrouping ChamberInfoGrouping
        = new(InfoGroupingKey, "Calibrations", 0,0 )
        {
            CategoryDisplayName = Resource.Info,
            GroupDisplayName = Resource.Chamber_Info
        };

    public static readonly DevicePropertyGrouping GatewayInfoGrouping
        = new(InfoGroupingKey, "VirtualGatewayModule", 0, 1)
        {
            CategoryDisplayName = Resource.Info,
            GroupDisplayName = Resource.Module_Info
        };

    public static readonly DevicePropertyGrouping SensorInfo
        = new(InfoGroupingKey, SensorsGroupingKey, 0, 2)
        {
            CategoryDisplayName = Resource.Info,
            GroupDisplayName = Resource.Sensor_Info
        };
}
