/*
 * Presents ReceiverUpdateRates values as a pick list, giving every known rate a localized label
 * while offering only some of them for selection.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using DorneBex.Gis.Devices.Ublox.ConfigurationInterface;

namespace DorneBex.Gis.Devices.Ublox;

public class ReceiverUpdateRateParameter(ReceiverConfiguration parent) : EnumPickListConfigurationParameter<ReceiverUpdateRates>(parent)
{
    protected override string GetDisplayValue(ReceiverUpdateRates type)
    {
        // An enum value outside the listed cases throws ArgumentOutOfRangeException rather than
        // falling back to a default label.
        return type switch
        {
            ReceiverUpdateRates.Zero => Resources.Off,
            ReceiverUpdateRates.One => Resources.Rate1Hz,
            ReceiverUpdateRates.Two => Resources.Rate2Hz,
            ReceiverUpdateRates.Four => Resources.Rate4Hz,
            ReceiverUpdateRates.Five => Resources.Rate5Hz,
            ReceiverUpdateRates.Ten => Resources.Rate10Hz,
            ReceiverUpdateRates.Twenty => Resources.Rate20Hz,
            ReceiverUpdateRates.FiveSeconds => Resources.Rate5Sec,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// Only One, Two, Five and Ten are offered. Zero, Four, Twenty and FiveSeconds still have
    /// labels here but are filtered out, and the PickListItem argument plays no part in the
    /// decision.
    /// </summary>
    protected override bool IsEligible(PickListItem value, ReceiverUpdateRates enumValue)
    {
        return enumValue switch
        {
            ReceiverUpdateRates.One or
            ReceiverUpdateRates.Two or
            ReceiverUpdateRates.Five or
            ReceiverUpdateRates.Ten => true,
            _ => false,
        };
    }
}
