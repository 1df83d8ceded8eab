/*
 * Supplies the VCG device property groupings. Two internal groupings are created lazily on first
 * read and cached in private fields, while two public ones are created once at type
 * initialization. Three of them share the key "System" and differ in display text and numeric
 * arguments.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG.Properties;

namespace ELBELIA.Devices.VCG.DeviceProperties
{
    public static class VCGPropertyGroups
    {
        /// <summary>
        /// The ??= operator assigns the backing field only while it is null, so later reads return
        /// the same cached instance.
        /// </summary>
        internal static DevicePropertyGrouping GrainGageSystemDiagnostics =>
            _grainGageSystemGroup ??= new DevicePropertyGrouping("System", "System", 5)
            {
                CategoryDisplayName = "VCG",
                GroupDisplayName = "VCG"
            };

        internal static DevicePropertyGrouping SystemDiagnosticsGroup =>
            _systemGrouping ??= new DevicePropertyGrouping("System", Resources.VCGPropertyGroups_SystemDiagnosticsGroup_Health, 5)
            {
                CategoryDisplayName = Resource.Health,
                GroupDisplayName = Resource.Health,
            };

        public static DevicePropertyGrouping SystemSettings { get; } = new DevicePropertyGrouping("System", "System", -1, -1)
        {
            GroupDisplayName = Resource.System
        };

        public static DevicePropertyGrouping DigitalInputsGrouping { get; } = new DevicePropertyGrouping("DigitalInputs", "DigitalInputs", 0, 0)
        {
            GroupDisplayName = Resource.DigitalInputsGroupingName
        };

        private static DevicePropertyGrouping? _grainGageSystemGroup;
        private static DevicePropertyGrouping? _systemGrouping;
    }
}
