/*
 * A checkbox parameter tied to one u-blox NMEA message type. The constructor sets fixed ON/OFF
 * labels through the base, then picks a short sentence label and a localized description for the
 * given type. The chosen type is kept in Message so callers can tell which sentence the checkbox
 * controls. Any value without a case in the switch throws ArgumentOutOfRangeException, so a new
 * UbloxNmeaMessages member needs a matching case here.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using System;

namespace DorneBex.Gis.Devices.Ublox.Legacy
{
	/// <summary>
	/// Configuration parameter representing a checkbox option for a specific ublox NMEA message type.
	/// </summary>
	internal class UbloxNmeaMessageParameter : CheckboxConfigurationParameter
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="value">The NMEA message type this parameter represents.</param>
		/// <exception cref="ArgumentOutOfRangeException">Thrown if the message type is not supported.</exception>
		public UbloxNmeaMessageParameter(UbloxNmeaMessages value)
			: base(null, false, "ON", "OFF", null)
		{
			// Message is stored before the switch, but if the switch throws, construction fails
			// and no instance is returned.
			Message = value;
			// Each case sets both DisplayName and Description, so every accepted message type gets
			// a label and a description.
			switch (value)
			{
				case UbloxNmeaMessages.Dtm:
					DisplayName = "DTM";
					Description = Resources.DatumReferenceNmeaMessage;
					break;
				case UbloxNmeaMessages.Gbs:
					DisplayName = "GBS";
					Description = Resources.GBSNMMEADescription;
					break;
				case UbloxNmeaMessages.Gga:
					DisplayName = "GGA";
					Description = Resources.GGANmeaDescription;
					break;
				case UbloxNmeaMessages.Gll:
					DisplayName = "GLL";
					Description = Resources.GllNmeaDescription;
					break;
				case UbloxNmeaMessages.Gns:
					DisplayName = "GNS";
					Description = Resources.GnsNmeaDescription;
					break;
				case UbloxNmeaMessages.Grs:
					DisplayName = "GRS";
					Description = Resources.GrsNmeaDescription;
					break;
				case UbloxNmeaMessages.Gsa:
					DisplayName = "GSA";
					Description = Resources.GSANmeaDescription;
					break;
				case UbloxNmeaMessages.Gst:
					DisplayName = "GST";
					Description = Resources.GSTNmeaDescription;
					break;
				case UbloxNmeaMessages.Gsv:
					DisplayName = "GSV";
					Description = Resources.GSVNmeaDescription;
					break;
				case UbloxNmeaMessages.Rmc:
					DisplayName = "RMC";
					Description = Resources.RMCNmeaDescription;
					break;
				case UbloxNmeaMessages.Vtg:
					DisplayName = "VTG";
					Description = Resources.VTGNmeaDescription;
					break;
				case UbloxNmeaMessages.Zda:
					DisplayName = "ZDA";
					Description = Resources.ZDANmeaDescription;
					break;
				case UbloxNmeaMessages.Txt:
					DisplayName = "TXT";
					Description = Resources.TXTNmeaDescription;
					break;
				case UbloxNmeaMessages.Vlw:
					DisplayName = "VLW";
					Description = Resources.VLWNmeaDescription;
					break;
				// This is reached for values with no case above, such as an integer cast to the
				// enum. The error appears at construction, before the parameter is ever shown.
				default:
					throw new ArgumentOutOfRangeException(nameof(value), value, null);
			}
		}

		/// <summary>
		/// The type of NMEA message this parameter controls.
		/// </summary>
		public UbloxNmeaMessages Message { get; }
	}
}
