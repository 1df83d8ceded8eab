namespace ELBELIA.Devices.DeviceProperties;
using System.Collections.Generic;
using JetBrains.Annotations;

/// <summary>
/// Contains data related to device property value receive events.
/// </summary>
public class DevicePropertyValueReceivedEventArgs : AsyncEventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DevicePropertyValueReceivedEventArgs"/> class.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="diagnostic">If the value was diagnostic in nature, true.</param>
    public DevicePropertyValueReceivedEventArgs([CanBeNull] object? value, bool diagnostic)
        : this(value, diagnostic, null)
    {
    }

    /// <summary> Initializes a new instance of the <see cref="DevicePropertyValueReceivedEventArgs" /> class. </summary>
    /// <param name="value">The value.</param>
    /// <param name="diagnostic">If the value was diagnostic in nature, true.</param>
    /// <param name="previousValue">The previous value.</param>
    public DevicePropertyValueReceivedEventArgs([CanBeNull] object? value, bool diagnostic, [CanBeNull] object? previousValue)
    {
        // The dictionary starts empty and is never filled here; handlers read whatever the raiser
        // adds after construction, keyed by identifier.
        DependencyValues = new Dictionary<DevicePropertyIdentifier, object?>();
        // Value and Previous may both be null, so handlers cannot treat null as meaning "no
        // change".
        Value = value;
        // Diagnostic is fixed at construction so every handler of the same event sees the same
        // flag.
        Diagnostic = diagnostic;
        Previous = previousValue;
    }

    /// <summary> Gets a collection of dependency values at the time of the notified value change. </summary>
    public Dictionary<DevicePropertyIdentifier, object?> DependencyValues { get; }

    /// <summary> Gets a value indicating whether or not this value is diagnostic in nature. </summary>
    public bool Diagnostic { get; }

    /// <summary> Gets the previous value. </summary>
    [CanBeNull]
    public object? Previous { get; }

    /// <summary>Gets the new value.</summary>
    [CanBeNull]
    public object? Value { get; }
}
