/*
 * Uses the enum member name as the display text.
 */
namespace DorneBex.Gis.Devices;

public static class CorrectionOptionExtensions
{
    public static string ToDisplayString(this CorrectionOption option)
    {
        return option.ToString();
    }
}
