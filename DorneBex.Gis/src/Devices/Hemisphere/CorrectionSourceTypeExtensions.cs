/*
 * Extension methods on CorrectionSourceType: one checks whether a source type meets a correction
 * option by looking it up in the source lists that JDiffXCommand holds, and the other maps a
 * source type to a localized label.
 */
using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Devices.Hemisphere;

public static class CorrectionSourceTypeExtensions
{
    public static bool SatisfiesCorrectionOption(this CorrectionSourceType type, CorrectionOption option)
    {
        // None and Auto accept any source. SBAS also accepts NTRIP sources. Any option without a
        // case here accepts nothing.
        return option switch
        {
            CorrectionOption.None => true,
            CorrectionOption.Auto => true,
            CorrectionOption.ATLAS => JDiffXCommand.AtlasSources.Contains(type),
            CorrectionOption.NTRIP => JDiffXCommand.NtripSources.Contains(type),
            CorrectionOption.SBAS => JDiffXCommand.SbasSources.Contains(type) || JDiffXCommand.NtripSources.Contains(type),
            _ => false
        };
    }

    public static string ToDisplayString(this CorrectionSourceType correctionSource)
    {
        // The three RTCM variants share one label. Any value without a case here shows its enum
        // member name.
        return correctionSource switch
        {
            CorrectionSourceType.RTCM2 => Resources.CorrectionSource_RTCM,
            CorrectionSourceType.RTCM3 => Resources.CorrectionSource_RTCM,
            CorrectionSourceType.RTCM_23 => Resources.CorrectionSource_RTCM,
            CorrectionSourceType.ARTK => Resources.CorrectionSource_RTK,
            CorrectionSourceType.ATLAS => Resources.CorrectionSource_Atlas,
            CorrectionSourceType.BEIDOU => Resources.CorrectionSource_BeiDou,
            CorrectionSourceType.ALL => Resources.CorrectionSource_Auto,
            _ => correctionSource.ToString()
        };
    }
}
