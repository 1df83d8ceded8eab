using System.Collections.Concurrent;

namespace DorneBex.Core.Units
{
    public static class UnitSystemExtensions
    {
        public static Unit GetLengthUnit(this UnitSystem unitSystem)
        {
            // Anything other than Imperial (US) falls back to metric.
            return unitSystem == UnitSystem.Imperial ? Unit.Feet : Unit.Meter;
        }

        public static Unit GetSpeedUnit(this UnitSystem unitSystem)
        {
            // Anything other than Imperial (US) falls back to metric.
            return unitSystem == UnitSystem.Imperial ? Unit.FeetPerSecond : Unit.MetersPerSecond;
        }
    }
}
