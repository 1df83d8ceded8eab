/*
 * A checkbox for a single correction source. Its display name is the enum member's name, and its
 * description comes from the resources for ATLAS, GALHAS and SBAS.
 */
namespace DorneBex.Gis.Devices.Hemisphere;

using Devices.Configurations;
using Properties;

/// <summary>
/// Class for a Checkbox that enables/disables a correction source in the <see cref="CorrectionConfiguration"/>.
/// </summary>
internal class CorrectionsParameter : CheckboxConfigurationParameter
{
    public CorrectionsParameter(CorrectionSourceType correctionOption) : base(null, false)
    {
        this.CorrectionOption = correctionOption;
        this.DisplayName = correctionOption.ToString();
        this.Description = GetDescription(correctionOption);
    }

    public CorrectionSourceType CorrectionOption { get; }

    /// <summary>
    /// Any other source type gets an empty description instead of an exception.
    /// </summary>
    private static string GetDescription(CorrectionSourceType value)
    {
        return value switch
        {
            CorrectionSourceType.ATLAS => Resources.Configuration_AtlasCorrectionOptionDescription,
            CorrectionSourceType.GALHAS => Resources.Configuration_GalhasCorrectionOptionDescription,
            CorrectionSourceType.SBAS => Resources.SbasCorrectionOptionDescription,
            _ => string.Empty
        };
    }
}
