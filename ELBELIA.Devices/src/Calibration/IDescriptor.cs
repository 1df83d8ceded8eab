using System.Collections.Generic;

namespace ELBELIA.Devices.Calibration;

/// <summary>
/// Represents a descriptor of a calibration state.
/// </summary>
public interface IDescriptor
{
    /// <summary>
    /// Gets a description of the calibration state.
    /// </summary>
    string? Description { get; }

    /// <summary>
    /// Gets a collection of named descriptors.
    /// </summary>
    IDictionary<string, object>? Descriptors { get; }

    /// <summary>
    /// Gets the display name of the calibration state.
    /// </summary>
    string? DisplayName { get; }

    /// <summary>
    /// Gets the name of the calibration state.
    /// </summary>
    string Name { get; }
}
