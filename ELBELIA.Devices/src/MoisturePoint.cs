using System;
using System.Text;
using System.Xml.Serialization;

namespace ELBELIA.Devices;

[Serializable]
[XmlRoot("MoisturePoint", Namespace = "urn:juniper:alta:moisturepoint", IsNullable = false)]
public class MoisturePoint
{
    private double _moisture;
    private double _voltage;

    /// <summary>
    /// Parameterless constructor is required by XmlSerializer to rebuild points when reading XML.
    /// </summary>
    public MoisturePoint() { }

    public MoisturePoint(double moisture, double voltage)
    {
        Moisture = moisture;
        Voltage = voltage;
    }

    /// <summary>
    ///     Gets or sets the points moisture content
    /// </summary>
    /// <value>
    ///     A <see cref="System.Double" /> that represents the value of the moisture
    ///     at the corresponding voltage
    /// </value>
    public double Moisture
    {
        get => _moisture;
        set => _moisture = value;
    }

    /// <summary>
    ///     Gets or sets the point voltage output level
    /// </summary>
    /// <value>
    ///     A <see cref="System.Double" /> that represents the value of the moisture output
    ///     level at the corresponding moisture content
    /// </value>
    public double Voltage
    {
        get => _voltage;
        set => _voltage = value;
    }

    public static bool operator ==(MoisturePoint left, MoisturePoint right)
    {
        // Routes through static object.Equals, so two null operands compare equal and a single
        // null compares unequal without a null check here.
        return Equals(left, right);
    }

    public static bool operator !=(MoisturePoint left, MoisturePoint right)
    {
        return !Equals(left, right);
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        // Exact type match, so an instance of a derived type never equals a MoisturePoint, which
        // keeps the comparison symmetric.
        if (obj.GetType() != typeof(MoisturePoint))
            return false;
        return Equals((MoisturePoint)obj);
    }

    public bool Equals(MoisturePoint other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        // Both values must differ by less than 0.0005 (the float literal widens to double, so
        // roughly but not exactly that), e.g. 12.3000 and 12.3004 compare equal.
        if (Math.Abs(other.Moisture - Moisture) < 0.0005f && Math.Abs(other.Voltage - Voltage) < 0.0005f)
            return true;
        return false;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Equals compares within a tolerance, which is not transitive, so any value-derived hash
        // could differ for points that compare equal; a constant keeps the two consistent.
        return 0;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder builder = new();
        // The line ends with a newline, so points appended one after another print on separate
        // lines.
        builder.AppendFormat("Moisture: {0}; Voltage: {1}{2}", Moisture, Voltage, Environment.NewLine);
        return builder.ToString();
    }
}
