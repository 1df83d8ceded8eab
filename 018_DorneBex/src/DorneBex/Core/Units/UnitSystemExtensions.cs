using System.Collections.Concurrent;

namespace DorneBex.Core.Units
{
    public static class UnitSystemExtensions
    {
        public static Unit GetLengthUnit(this UnitSystem unitSystem)
        {
            // Anything other than US falls back to metric.
            return unitSystem == UnitSystem.US ? Unit.Feet : Unit.Meter;
        }

        public static Unit GetSpeedUnit(this UnitSystem unitSystem)
        {
            // Anything other than US falls back to metric.
            return unitSystem == UnitSystem.US ? Unit.FeetPerSecond : Unit.MetersPerSecond;
        }
    }
}
