/*
 * Builds one on/off configuration parameter for a single Hemisphere NMEA sentence type. The
 * constructor maps the enum value to a short sentence label and a localized description. It passes
 * "ON" and "OFF" as the base checkbox's two states. It keeps the chosen value in Message.
 */
using DorneBex.Gis.Devices.Configurations;
using JetBrains.Annotations;

namespace DorneBex.Gis.Devices.Hemisphere;

public class HemisphereNmeaSentenceParameter : CheckboxConfigurationParameter
{
	public HemisphereNmeaSentenceParameter(ReceiverConfiguration parent, HemisphereNmeaSentences value)
		: base(null, false, "ON", "OFF")
	{
		// Message records which sentence this checkbox toggles, because DisplayName and
		// Description are only text for the user.
		Message = value;

		// Each handled case sets both DisplayName and Description, so a parameter is never left
		// with one of them unset.
		switch(value)
		{
			case HemisphereNmeaSentences.Dtm:
				DisplayName = "DTM";
				Description = Properties.Resources.DatumReferenceNmeaMessage;
				break;
			case HemisphereNmeaSentences.Gbs:
				DisplayName = "GBS";
				Description = Properties.Resources.GBSNMMEADescription;
				break;
			case HemisphereNmeaSentences.Gga:
				DisplayName = "GGA";
				Description = Properties.Resources.GGANmeaDescription;
				break;
			case HemisphereNmeaSentences.Gll:
				DisplayName = "GLL";
				Description = Properties.Resources.GllNmeaDescription;
				break;
			case HemisphereNmeaSentences.Gns:
				DisplayName = "GNS";
				Description = Properties.Resources.GnsNmeaDescription;
				break;
			case HemisphereNmeaSentences.Grs:
				DisplayName = "GRS";
				Description = Properties.Resources.GrsNmeaDescription;
				break;
			case HemisphereNmeaSentences.Gsa:
				DisplayName = "GSA";
				Description = Properties.Resources.GSANmeaDescription;
				break;
			case HemisphereNmeaSentences.Gst:
				DisplayName = "GST";
				Description = Properties.Resources.GSTNmeaDescription;
				break;
			case HemisphereNmeaSentences.Gsv:
				DisplayName = "GSV";
				Description = Properties.Resources.GSVNmeaDescription;
				break;
			// The enum member is D1, but the label shown to the user is "RD1".
			case HemisphereNmeaSentences.D1:
				DisplayName = "RD1";
				Description = Properties.Resources.RD1NmeaDescription;
				break;
			case HemisphereNmeaSentences.Rmc:
				DisplayName = "RMC";
				Description = Properties.Resources.RMCNmeaDescription;
				break;
			case HemisphereNmeaSentences.Rre:
				DisplayName = "RRE";
				Description = Properties.Resources.RRENmeaDescription;
				break;
			case HemisphereNmeaSentences.Vtg:
				DisplayName = "VTG";
				Description = Properties.Resources.VTGNmeaDescription;
				break;
			case HemisphereNmeaSentences.Zda:
				DisplayName = "ZDA";
				Description = Properties.Resources.ZDANmeaDescription;
				break;
			default:
				// Any value without a case, including an integer cast to an undefined member,
				// throws here, so no parameter is ever created without a label.
				throw new ArgumentOutOfRangeException(nameof(value), value, null);
		}
	}

	[PublicAPI]
	public HemisphereNmeaSentences Message { get; }
}
