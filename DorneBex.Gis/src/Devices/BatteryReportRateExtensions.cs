/*
 * Converts battery report rates to and from a frequency in hertz, and to a localized label.
 * AsHzString and FromHz form a pair: each string AsHzString returns, read back as a double, maps
 * to the same rate through FromHz's descending thresholds.
 */
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Geometry.Geodesy;
using System;
using Object = System.Object;

namespace DorneBex.Gis.Devices;

public static class BatteryReportRateExtensions
{
    /// <summary>
    /// Returns one over the period in seconds as text, with no leading zero; an enum value outside
    /// the listed cases throws.
    /// </summary>
    public static string AsHzString(this BatteryReportRate rate)
    {
        switch (rate)
        {
            case BatteryReportRate.Disabled:
                return "0";
            case BatteryReportRate.OneSecond:
                return "1";
            case BatteryReportRate.TwoSecond:
                return ".5";
            case BatteryReportRate.FiveSecond:
                return ".2";
            case BatteryReportRate.TenSecond:
                return ".1";
            case BatteryReportRate.ThirtySecond:
                return ".033333";
            case BatteryReportRate.Minute:
                return ".01666";
            default:
                throw new ArgumentOutOfRangeException(nameof(rate), rate, null);
        }
    }

    /// <summary>
    /// Checks thresholds from fastest to slowest and returns the rate for the first one the input
    /// exceeds, so any value above 1 Hz gives OneSecond. For example, 0.5 passes .4999 and gives
    /// TwoSecond, and 0.033333 passes .03 and gives ThirtySecond. Zero, negative values, or
    /// anything at or below .01 give Disabled.
    /// </summary>
    public static BatteryReportRate FromHz(double hz)
    {
        if (hz > .9999)
        {
            return BatteryReportRate.OneSecond;
        }

        if (hz > .4999)
        {
            return BatteryReportRate.TwoSecond;
        }

        if (hz > .1999)
        {
            return BatteryReportRate.FiveSecond;
        }

        if (hz > .0999)
        {
            return BatteryReportRate.TenSecond;
        }

        if (hz > .03)
        {
            return BatteryReportRate.ThirtySecond;
        }

        if (hz > .01)
        {
            return BatteryReportRate.Minute;
        }

        return BatteryReportRate.Disabled;
    }

    /// <summary>
    /// Reads each label from the resource strings; unknown values throw as in AsHzString.
    /// </summary>
    public static string ToDisplayString(this BatteryReportRate rate)
    {
        switch (rate)
        {
            case BatteryReportRate.Disabled:
                return Properties.Resources.BatteryReportRate_Disabled;
            case BatteryReportRate.OneSecond:
                return Properties.Resources.BatteryReportRate_OneSecond;
            case BatteryReportRate.TwoSecond:
                return Properties.Resources.BatteryReportRate_TwoSeconds;
            case BatteryReportRate.FiveSecond:
                return Properties.Resources.BatteryReportRate_FiveSeconds;
            case BatteryReportRate.TenSecond:
                return Properties.Resources.BatteryReportRate_TenSeconds;
            case BatteryReportRate.ThirtySecond:
                return Properties.Resources.BatteryReportRate_ThirtySeconds;
            case BatteryReportRate.Minute:
                return Properties.Resources.BatteryReportRate_OneMinute;
            default:
                throw new ArgumentOutOfRangeException(nameof(rate), rate, null);
        }
    }
}
