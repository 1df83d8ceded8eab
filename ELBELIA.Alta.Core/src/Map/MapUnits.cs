/*
 * Supplies the unit sets for alley length, plot length and plot width, each created on first
 * access and cached in a static field.
 */
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core.Units;

namespace ELBELIA.Alta.Map
{
    public static class MapUnits
    {
        private static DevicePropertyUnits _alleyLength;
        private static DevicePropertyUnits _plotLength;
        private static DevicePropertyUnits _plotWidth;

        /// <summary>
        /// The ??= assignment builds the instance on the first read, and later reads return that
        /// same instance.
        /// </summary>
        public static DevicePropertyUnits AlleyLength => _alleyLength ??= new DevicePropertyUnits(Unit.Millimeter, Unit.Meter, Unit.Feet);

        public static DevicePropertyUnits PlotLength => _plotLength ??= new DevicePropertyUnits(Unit.Meter, Unit.Meter, Unit.Feet);

        public static DevicePropertyUnits PlotWidth => _plotWidth ??= new DevicePropertyUnits(Unit.Centimeters, Unit.Centimeters, Unit.Inches);
    }
}
