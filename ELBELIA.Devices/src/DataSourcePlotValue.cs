/*
 * A plot value whose value and units are taken from one device property capture, with the capture
 * itself kept alongside the dependency values held by the base record. The WithoutDependencies
 * factories build one with an empty dependency map. Equality, hashing, printing, copying and
 * deconstruction each include Capture on top of the base members.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

public partial record DataSourcePlotValue : PlotValue, IEquatable<DataSourcePlotValue>
{
    /// <summary>
    /// Returning this exact type keeps an instance from comparing equal to a base PlotValue or to
    /// another derived type that has the same member values.
    /// </summary>
    protected override Type EqualityContract => typeof(DataSourcePlotValue);

    public DevicePropertyValueCapture Capture { get; init; }

    /// <summary>
    /// Value and units come from the capture itself.
    /// </summary>
    public DataSourcePlotValue(DevicePropertyValueCapture Capture, IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> DependencyValues)
        : base(Capture.Value, Capture.Units, DependencyValues)
    {
        // The base already received Capture.Value and Capture.Units, so at construction the base
        // value and units match the stored capture.
        this.Capture = Capture;
    }

    /// <summary>
    /// Builds the capture from the property and the given value through
    /// DevicePropertyExtensions.CaptureValue.
    /// </summary>
    public static DataSourcePlotValue WithoutDependencies(IDeviceProperty property, object value) =>
        new(DevicePropertyExtensions.CaptureValue(property, value), ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);

    public static DataSourcePlotValue WithoutDependencies(IDeviceProperty property) => 
        new(DevicePropertyExtensions.CaptureValue(property), ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);

    /// <summary>
    /// Wraps an existing capture as it is.
    /// </summary>
    public static DataSourcePlotValue WithoutDependencies(DevicePropertyValueCapture capture) => 
        new(capture, ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("DataSourcePlotValue");
        builder.Append(" { ");
        // This type's PrintMembers always returns true, so a space always comes before the closing
        // brace, giving output such as "DataSourcePlotValue { ..., Capture = ... }".
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        // The separator is written only when the base printed at least one member, so there is no
        // leading comma.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("Capture = ");
        builder.Append(Capture);
        return true;
    }

    /// <summary>
    /// Equal instances match in both the base members and Capture, so they produce the same
    /// combined hash.
    /// </summary>
    public override int GetHashCode() => base.GetHashCode() * -1521134295 + EqualityComparer<DevicePropertyValueCapture>.Default.GetHashCode(Capture);

    /// <summary>
    /// Capture is compared only after the reference check fails and the base comparison succeeds.
    /// </summary>
    public virtual bool Equals(DataSourcePlotValue? other) => ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<DevicePropertyValueCapture>.Default.Equals(Capture, other.Capture));

    /// <summary>
    /// Copy constructor used by with-expressions; the copy holds the same Capture reference.
    /// </summary>
    protected DataSourcePlotValue(DataSourcePlotValue original) : base(original)
    {
        Capture = original.Capture;
    }

    /// <summary>
    /// Outputs come in the same order as the constructor parameters, so positional patterns mirror
    /// construction.
    /// </summary>
    public void Deconstruct(out DevicePropertyValueCapture Capture, out IReadOnlyDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> DependencyValues)
    {
        Capture = this.Capture;
        DependencyValues = this.DependencyValues;
    }
}
