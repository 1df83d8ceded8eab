/*
 * Describes stacked-plot settings: whether plots are stacked, how many plots go in each stack, and
 * the alley length, which is also offered converted for display.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using Newtonsoft.Json;

namespace ELBELIA.Gnss.Plugin;

public struct StackedPlotsConfiguration
{
    [JsonIgnore]
    private static DevicePropertyUnits? _alleyUnits;

    public StackedPlotsConfiguration(bool hasStackedPlots, int plotsPerStack, double stackAlleyLength)
    {
        // These checks run only here. The property setters and default(StackedPlotsConfiguration)
        // skip them, and the default leaves PlotsPerStack at 0.
        if (plotsPerStack <= 0)
        {
            throw new ArgumentException("Plots per stack must be greater than 0.", nameof(plotsPerStack));
        }

        if (stackAlleyLength < 0)
        {
            throw new ArgumentException("Stack alley length must be equal to or greater than 0.", nameof(stackAlleyLength));
        }

        HasStackedPlots = hasStackedPlots;
        PlotsPerStack = plotsPerStack;
        StackAlleyLength = stackAlleyLength;
    }

    public bool HasStackedPlots { get; set; }

    public int PlotsPerStack { get; set; }

    public double StackAlleyLength { get; set; }

    /// <summary>
    /// Created once on first access and shared by every instance, since the backing field is
    /// static.
    /// </summary>
    public static DevicePropertyUnits StackAlleyLengthUnits => _alleyUnits ??= new DevicePropertyUnits(DorneBex.Core.Units.Unit.Meter, Alta.Map.MapUnits.AlleyLength.MetricUnit, Alta.Map.MapUnits.AlleyLength.EnglishUnit);

    public double DisplayStackAlleyLength
    {
        get => DevicePropertyFormatter.GetConvertedValueInDisplayUnits(StackAlleyLengthUnits, StackAlleyLength);
    }
}
