/*
 * Describes how one receiver update rate constrains NMEA output: which sentences to recommend,
 * which to block, and whether a cap applies. When capped, MaximumNmeaLimit equals the recommended
 * count; otherwise it is int.MaxValue.
 */
namespace DorneBex.Gis.Devices.Ublox;

public class SpireUpdateRateMapping
{
    public required ReceiverUpdateRates UpdateRate { get; init; }

    public required IReadOnlyList<UbloxNmeaSentence> RecommendedNmeaSentences { get; init; }

    public required IReadOnlyList<UbloxNmeaSentence> DisabledNmeaSentences { get; init; }

    public required bool HasMaximumNmeaLimit { get; init; }

    public int MaximumNmeaLimit
    {
        get
        {
            if (!HasMaximumNmeaLimit)
            {
                return int.MaxValue;
            }

            return RecommendedNmeaSentences.Count;
        }
    }
}
