namespace ELBELIA.Devices.DeviceProperties;
using System;
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Devices.Properties;

/// <summary>
/// Formats grain model values for display.
/// </summary>
internal class GrainModelValueFormatter : IDevicePropertyValueFormatter
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GrainModelValueFormatter"/> class.
    /// </summary>
    public GrainModelValueFormatter()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GrainModelValueFormatter"/> class.
    /// </summary>
    /// <param name="availableGrainTypeInformation">The available grain type information.</param>
    public GrainModelValueFormatter(IEnumerable<GrainTypeInformation>? availableGrainTypeInformation)
    {
        // The parameterless constructor leaves this null, and then every value formats as the
        // unknown text.
        this.AvailableGrainTypeInformation = availableGrainTypeInformation;
    }

    /// <summary>
    /// Gets or sets the available grain type information.
    /// </summary>
    /// <value>
    /// The available grain type information.
    /// </value>
    public IEnumerable<GrainTypeInformation>? AvailableGrainTypeInformation { get; set; }


    /// <summary>
    /// Gets the value as a string.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="unit">The unit.</param>
    /// <returns>The formatted value as a string.</returns>
    public string GetValueAsString(object? value, Units unit)
         => value is GrainModel model
            ? this.AvailableGrainTypeInformation?.FirstOrDefault(i => i.GrainModel == model)?.Name
              ?? Resource.CAN_NodeState_Unknown
            : Resource.CAN_NodeState_Unknown;

    /// <summary>
    /// Gets the value from string.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>A value object.</returns>
    public object? GetValueFromString(string value)
        => string.IsNullOrWhiteSpace(value)
               ? GrainModel.None
               : this.AvailableGrainTypeInformation?.FirstOrDefault(i => i.Name == value)?.GrainModel
                 ?? this.AvailableGrainTypeInformation?.FirstOrDefault(i => i.InvariantName == value)?.GrainModel
                 ?? (Enum.TryParse(value, true, out GrainModel model)
                         ? model
                         : GrainModel.Unknown);
}
