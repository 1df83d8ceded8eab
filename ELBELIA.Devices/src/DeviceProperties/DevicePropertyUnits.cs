/*
 * Bundles a property's device unit with the units it is shown in under metric and English display.
 * It converts values from the device unit into either of those, or into any given unit, through
 * UnitConverter, with overloads for object, double, decimal and int. Name and Abbreviation are
 * taken from DefaultUnit once, at construction. Two instances are equal when all three units are
 * equal.
 */
namespace ELBELIA.Devices.DeviceProperties;

public class DevicePropertyUnits
{
    /// <summary>
    /// Uses the same unit for all three roles, so every conversion goes from a unit to itself.
    /// </summary>
    public DevicePropertyUnits(DorneBex.Core.Units.Unit commonUnit)
        : this(commonUnit, commonUnit, commonUnit)
    {
    }

    public DevicePropertyUnits(DorneBex.Core.Units.Unit defaultUnit, DorneBex.Core.Units.Unit metricUnit, DorneBex.Core.Units.Unit englishUnit)
    {
        DefaultUnit = defaultUnit;
        MetricUnit = metricUnit;
        EnglishUnit = englishUnit;
        Name = DefaultUnit.ToLongString();
        Abbreviation = DefaultUnit.ToShortString();
    }

    public string Abbreviation { get; }
    public DorneBex.Core.Units.Unit DefaultUnit { get; }
    public DorneBex.Core.Units.Unit EnglishUnit { get; }
    public DorneBex.Core.Units.Unit MetricUnit { get; }
    public string Name { get; }



    /// <summary>
    /// None and Unitless both build a new instance on every read, so callers should compare them
    /// with Equals rather than by reference.
    /// </summary>
    public static DevicePropertyUnits None => new(DorneBex.Core.Units.Unit.None);

    public static DevicePropertyUnits Unitless => new DevicePropertyUnits(DorneBex.Core.Units.Unit.None);

    public object ConvertToEnglish(object value)
    {
        return DorneBex.Core.Units.UnitConverter.ConvertValue(value, DefaultUnit, EnglishUnit);
    }

    public double ConvertToEnglish(double value)
    {
        return DorneBex.Core.Units.UnitConverter.ConvertValue(value, DefaultUnit, EnglishUnit);
    }

    public decimal ConvertToEnglish(decimal value)
    {
        return DorneBex.Core.Units.UnitConverter.ConvertValue(value, DefaultUnit, EnglishUnit);
    }

    public int ConvertToEnglish(int value)
    {
        return DorneBex.Core.Units.UnitConverter.ConvertValue(value, DefaultUnit, EnglishUnit);
    }

    public object ConvertToMetric(object value)
    {
        return DorneBex.Core.Units.UnitConverter.ConvertValue(value, DefaultUnit, MetricUnit);
    }

    public double ConvertToMetric(double value)
    {
        return DorneBex.Core.Units.UnitConverter.ConvertValue(value, DefaultUnit, MetricUnit);
    }

    public int ConvertToMetric(int value)
    {
        return DorneBex.Core.Units.UnitConverter.ConvertValue(value, DefaultUnit, MetricUnit);
    }

    public decimal ConvertToMetric(decimal value)
    {
        return DorneBex.Core.Units.UnitConverter.ConvertValue(value, DefaultUnit, MetricUnit);
    }

    /// <summary>
    /// Every conversion here starts from DefaultUnit; conversion from a display unit back to
    /// DefaultUnit is done in DevicePropertyFormatter.ConvertBackToDeviceUnits, directly through
    /// UnitConverter.
    /// </summary>
    public object ConvertValue(object value, DorneBex.Core.Units.Unit toUnit)
    {
        return DorneBex.Core.Units.UnitConverter.ConvertValue(value, DefaultUnit, toUnit);
    }

    public double ConvertValue(double value, DorneBex.Core.Units.Unit toUnit)
    {
        return DorneBex.Core.Units.UnitConverter.ConvertValue(value, DefaultUnit, toUnit);
    }

    public decimal ConvertValue(decimal value, DorneBex.Core.Units.Unit toUnit)
    {
        return DorneBex.Core.Units.UnitConverter.ConvertValue(value, DefaultUnit, toUnit);
    }

    public int ConvertValue(int value, DorneBex.Core.Units.Unit toUnit)
    {
        return DorneBex.Core.Units.UnitConverter.ConvertValue(value, DefaultUnit, toUnit);
    }

    public bool Equals(DevicePropertyUnits other)
    {
        if (other == null)
            return false;

        if (ReferenceEquals(this, other))
            return true;
        return Equals(other.DefaultUnit, this.DefaultUnit)
            && Equals(other.EnglishUnit, this.EnglishUnit)
            && Equals(other.MetricUnit, this.MetricUnit);
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        if (ReferenceEquals(this, obj))
            return true;

        // Requires an exact type match, so an instance of a derived type never equals a
        // DevicePropertyUnits.
        if (obj.GetType() != typeof(DevicePropertyUnits))
            return false;

        return Equals((DevicePropertyUnits)obj);
    }

    public DorneBex.Core.Units.Unit GetDefaultUnitOfMeasure()
    {
        return DefaultUnit;
    }

    public override int GetHashCode()
    {
        // Multiply-and-xor mix of the three unit hashes. For example, hashes 1, 2 and 3 give
        // 1*397^2 = 399, then 399*397^3 = 158403^3 = 158400. Overflow wraps in the default
        // unchecked context.
        var result = DefaultUnit.GetHashCode();
        result = (result*397) ^ EnglishUnit.GetHashCode();
        result = (result*397) ^ MetricUnit.GetHashCode();
        return result;
    }
}
