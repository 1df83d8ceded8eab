/*
 * Checkbox parameter bound to one SbasUsage flag, with its display name and description chosen
 * from that flag.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class SbasUsageParameter : CheckboxConfigurationParameter
{
	public SbasUsageParameter(SbasUsage usage) :
		base(null, false, "ON", "OFF", null)
	{
		Usage = usage;

		// None leaves name and description unset, and any value other than the four handled ones
		// throws ArgumentOutOfRangeException.
		switch (Usage)
		{
			case SbasUsage.Range:
				DisplayName = Resources.Ranging;
				Description = Resources.RangingDescription;
				break;
			case SbasUsage.DiffCorr:
				DisplayName = Resources.DifferentialCorrections;
				Description = Resources.DifferentialCorrectionsDescription;
				break;
			case SbasUsage.Integrity:
				DisplayName = Resources.SbasIntegrity;
				Description = Resources.SbasIntegrityDescription;
				break;
			case SbasUsage.None:
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	public SbasUsage Usage { get; }
}
