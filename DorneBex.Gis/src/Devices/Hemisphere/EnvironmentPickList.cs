/*
 * Supplies the text for the receiver-environment picklist: a resource description and a resource
 * display label for each of OpenSky, Forest, Fast and Custom. Both mappings are exhaustive switch
 * expressions, so adding a new environment value requires a new arm in each.
 */
using System;

namespace DorneBex.Gis.Devices.Hemisphere;

using Devices.Configurations;
using Properties;

/// <summary>
/// Class for the Environment picklist in <see cref="MiscellaneousConfiguration"/>.
/// </summary>
public class EnvironmentPickList : EnumPickListConfigurationParameter<ReceiverEnvironment>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EnvironmentPickList"/> class.
    /// </summary>
    /// <param name="parent">The parent <see cref="ReceiverConfiguration"/>.</param>
    public EnvironmentPickList(ReceiverConfiguration parent) : base(parent)
    {
    }

    /// <inheritdoc/>
    protected override string GetDescription(ReceiverEnvironment value)
    {
        // A value not listed here throws ArgumentOutOfRangeException, naming the argument and the
        // value it was given.
        return value switch
        {
            ReceiverEnvironment.OpenSky => Resources.OpenSkyDescription,
            ReceiverEnvironment.Forest => Resources.ForestEnvironmentDescription,
            ReceiverEnvironment.Fast => Resources.FastDescription,
            ReceiverEnvironment.Custom => Resources.CustomEnvironmentDescription,
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
        };
    }

    /// <inheritdoc/>
    protected override string GetDisplayValue(ReceiverEnvironment type)
    {
        // The display labels follow the same four cases as the descriptions, and any other value
        // throws in the same way.
        return type switch
        {
            ReceiverEnvironment.OpenSky => Resources.OpenSky,
            ReceiverEnvironment.Forest => Resources.Forest,
            ReceiverEnvironment.Fast => Resources.Fast,
            ReceiverEnvironment.Custom => Resources.Custom,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }
}
