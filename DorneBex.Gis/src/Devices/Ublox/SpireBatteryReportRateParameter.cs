using DorneBex.Gis.Devices.Configurations;

namespace DorneBex.Gis.Devices.Ublox;

/// <summary>
/// Defines the battery report rate parameter.
/// </summary>
/// <seealso href="EnumPickListConfigurationParameter" />
public class SpireBatteryReportRateParameter(ReceiverConfiguration parent) : EnumPickListConfigurationParameter<BatteryReportRate>(parent)
{
    /// <summary>
    /// Gets the display value.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <returns>The display value.</returns>
    protected override string GetDisplayValue(BatteryReportRate type)
    {
        // The display string is also the key Refresh uses to re-select an item, so it must stay
        // unique per rate.
        return type.ToDisplayString();
    }

    /// <summary>
    /// Determines whether the specified value is eligible.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="enumValue">The enum value.</param>
    /// <returns><c>true</c> if the specified value is eligible; otherwise, <c>false</c>.</returns>
    protected override bool IsEligible(PickListItem value, BatteryReportRate enumValue)
    {
        // Filters out numeric values that have no named member, so only declared rates are
        // offered.
        return Enum.IsDefined(enumValue);
    }
}
