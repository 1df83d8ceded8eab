/*
 * A DisplayText-type configuration parameter that holds text for display and lets its owner notify
 * listeners after changing that text.
 */
using DorneBex.Gis.Devices.Configurations;

namespace DorneBex.Gis.Devices.Hemisphere;

public class DisplayTextConfigurationParameter : ConfigurationParameter
{
    public event EventHandler DisplayTextUpdated;

    public DisplayTextConfigurationParameter(string displayName) : base(ConfigurationParameterType.DisplayText)
    {
        DisplayName = displayName;
    }

    public string DisplayText { get; set; }

    /// <summary>
    /// Setting DisplayText raises no event, so callers call this afterwards.
    /// </summary>
    public void TriggerDisplayTextUpdated()
    {
        DisplayTextUpdated?.Invoke(this, EventArgs.Empty);
    }
}
