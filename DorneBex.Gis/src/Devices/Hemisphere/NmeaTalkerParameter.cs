using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Nmea;

namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Talker ID parameter for NMEA Talker ID used by Hemisphere receivers
/// </summary>
public class NmeaTalkerParameter : EnumPickListConfigurationParameter<NmeaTalker>
{
    /// <summary>
    /// Creates a new Hemisphere Nmea Talker parameter
    /// </summary>
    public NmeaTalkerParameter(ReceiverConfiguration parent) : base(parent) { }

    /// <inheritdoc/>
    protected override string GetDisplayValue(NmeaTalker type)
    {
        return type.ToFullTalkerName();
    }

    /// <inheritdoc/>
    protected override bool IsEligible(PickListItem value, NmeaTalker enumValue)
    {
        // Only GN and GP can be picked; other talker IDs map to no signal configuration.
        return enumValue is NmeaTalker.Gn or NmeaTalker.Gp;
    }
}
