/*
 * Chooses which signal lists a Hemisphere receiver should track: a GPS-only list picked from the
 * receiver model alone, and a combined list that also depends on the active subscription. Model
 * checks run in the order 3S, 3M, 3H, with the legacy lists as the fallback. Each combined list is
 * built once, at type initialization, by appending a model's multi-GNSS array to its GPS array, so
 * GPS entries always come first. The methods return these shared static arrays themselves, so
 * changing an element changes it for every later caller.
 */
namespace DorneBex.Gis.Devices.Hemisphere;

public static class JSignalConfigurations
{
    /// <summary>
    /// These signal profiles only include GPS signals.
    /// </summary>
    public static JSignalCommand.JSignals[] GetGpsSignalsForReceiver(IGnssReceiver receiver)
    {
        if (GeodeModelNames.IsGns3S(receiver.ReceiverModel))
        {
            return GNS3SGpsSignals;
        }

        if (GeodeModelNames.IsGns3M(receiver.ReceiverModel))
        {
            return GNS3MGpsSignals;
        }

        if (GeodeModelNames.IsGns3H(receiver.ReceiverModel))
        {
            return GNS3HGpsSignals;
        }

        // Any model not recognised as 3S, 3M or 3H gets the single-entry legacy list.
        return GNSLegacyGpsSignals;
    }
    
    /// <summary>
    /// A missing subscription, or one without the MultiFrequency flag, makes the comparison with
    /// true fail, so the 3S list is chosen before the model is checked further; for example, a 3M
    /// receiver with no subscription gets the 8-entry 3S list instead of the 24-entry 3M list.
    /// </summary>
    public static JSignalCommand.JSignals[] GetCombinedSignalsForReceiver(HemisphereReceiver receiver) =>
        GeodeModelNames.IsGns3S(receiver.ReceiverModel) || receiver.ActiveSubscription?.GetFeatureSubscriptions().HasFlag(SubscriptionFeatures.MultiFrequency) != true
            ? GNS3SCombinedSignals
            : GeodeModelNames.IsGns3M(receiver.ReceiverModel)
                ? GNS3MCombinedSignals
                : GeodeModelNames.IsGns3H(receiver.ReceiverModel)
                    ? GNS3HCombinedSignals
                    : GNSLegacyCombinedSignals;

    public static JSignalCommand.JSignals[] GNSLegacyGpsSignals { get; } = [ JSignalCommand.JSignals.L1Ca ];

    public static JSignalCommand.JSignals[] GNSLegacyMultiGnssSignals { get; } = [
        JSignalCommand.JSignals.G1,
        JSignalCommand.JSignals.E1Bc,
        JSignalCommand.JSignals.B1,
    ];

    /// <summary>
    /// Static initializers run in textual order, so each Combined member must stay below the two
    /// arrays it concatenates; if it were moved above them, Concat would see null and type
    /// initialization would fail.
    /// </summary>
    public static JSignalCommand.JSignals[] GNSLegacyCombinedSignals { get; } = GNSLegacyGpsSignals
        .Concat(GNSLegacyMultiGnssSignals)
        .ToArray();

    public static JSignalCommand.JSignals[] GNS3SGpsSignals { get; } = [
        JSignalCommand.JSignals.L1C,
        JSignalCommand.JSignals.L1Ca,
        JSignalCommand.JSignals.L1P,
    ];

    /// <summary>
    /// Only the field reference is fixed here; the array's elements can still be reassigned.
    /// </summary>
    public static readonly JSignalCommand.JSignals[] GNS3SMultiGnssSignals = [
        JSignalCommand.JSignals.G1,
        JSignalCommand.JSignals.E1Bc,
        JSignalCommand.JSignals.B1,
        JSignalCommand.JSignals.B1C,
        JSignalCommand.JSignals.QZSL1CA,
    ];

    /// <summary>
    /// 3 GPS entries followed by 5 multi-GNSS entries, 8 in all.
    /// </summary>
    public static JSignalCommand.JSignals[] GNS3SCombinedSignals { get; } = GNS3SGpsSignals
        .Concat(GNS3SMultiGnssSignals)
        .ToArray();

    public static readonly JSignalCommand.JSignals[] GNS3MMultiGnssSignals = [
        JSignalCommand.JSignals.G1,
        JSignalCommand.JSignals.G2,
        JSignalCommand.JSignals.G3OC,
        JSignalCommand.JSignals.E1Bc,
        JSignalCommand.JSignals.E5A,
        JSignalCommand.JSignals.E5B,
        JSignalCommand.JSignals.E5ALT,
        JSignalCommand.JSignals.B1,
        JSignalCommand.JSignals.B1C,
        JSignalCommand.JSignals.B2,
        JSignalCommand.JSignals.B3,
        JSignalCommand.JSignals.B2A,
        JSignalCommand.JSignals.B2B,
        JSignalCommand.JSignals.B2ACE,
        JSignalCommand.JSignals.QZSL1CA,
        JSignalCommand.JSignals.QZSL2C,
        JSignalCommand.JSignals.QZSL5,
        JSignalCommand.JSignals.IRNL5,
    ];


    public static readonly JSignalCommand.JSignals[] GNS3MGpsSignals = [
        JSignalCommand.JSignals.L1C,
        JSignalCommand.JSignals.L1Ca,
        JSignalCommand.JSignals.L1P,
        JSignalCommand.JSignals.L2P,
        JSignalCommand.JSignals.L2C,
        JSignalCommand.JSignals.L5,
    ];

    public static JSignalCommand.JSignals[] GNS3MCombinedSignals { get; } = GNS3MGpsSignals
        .Concat(GNS3MMultiGnssSignals)
        .ToArray();

    /// <summary>
    /// Same 18 entries, in the same order, as the 3M list, but a separate array instance.
    /// </summary>
    public static readonly JSignalCommand.JSignals[] GNS3HMultiGnssSignals = [
        JSignalCommand.JSignals.G1,
        JSignalCommand.JSignals.G2,
        JSignalCommand.JSignals.G3OC,
        JSignalCommand.JSignals.E1Bc,
        JSignalCommand.JSignals.E5A,
        JSignalCommand.JSignals.E5B,
        JSignalCommand.JSignals.E5ALT,
        JSignalCommand.JSignals.B1,
        JSignalCommand.JSignals.B1C,
        JSignalCommand.JSignals.B2,
        JSignalCommand.JSignals.B3,
        JSignalCommand.JSignals.B2A,
        JSignalCommand.JSignals.B2B,
        JSignalCommand.JSignals.B2ACE,
        JSignalCommand.JSignals.QZSL1CA,
        JSignalCommand.JSignals.QZSL2C,
        JSignalCommand.JSignals.QZSL5,
        JSignalCommand.JSignals.IRNL5,
    ];


    public static readonly JSignalCommand.JSignals[] GNS3HGpsSignals = [
        JSignalCommand.JSignals.L1C,
        JSignalCommand.JSignals.L1Ca,
        JSignalCommand.JSignals.L1P,
        JSignalCommand.JSignals.L2P,
        JSignalCommand.JSignals.L2C,
        JSignalCommand.JSignals.L5,
    ];

    public static JSignalCommand.JSignals[] GNS3HCombinedSignals { get; } = GNS3HGpsSignals
        .Concat(GNS3HMultiGnssSignals)
        .ToArray();
}
