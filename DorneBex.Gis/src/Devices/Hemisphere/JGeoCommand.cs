/*
 * Builds JGEO queries, optionally with ",ALL", and strips a fixed-length prefix from each reply
 * field before storing it. Fields 4 and 5 are parsed as numbers and rounded to whole degrees.
 * Substring throws if a field is shorter than its prefix.
 */
using System;
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
	public class JGeoCommand : HemisphereAsciiCommand
	{
		private const String commandIdBase = "JGEO";

		public JGeoCommand(Boolean all, ILogger<JGeoCommand> logger) : base("JGEO", $"$JGEO{(all ? ",ALL" : String.Empty)}\r\n", logger)
		{ }

		public JGeoCommand(String message, ILogger<JGeoCommand> logger) : base($"{commandIdBase}{message}", $"${commandIdBase}{message}\r\n", logger)
		{ }

		public Int32 Azimuth { get; private set; }
		public Int32 Elevation { get; private set; }
		public String? FrequencyBaudRate { get; private set; }
		public String? FrequencySent { get; private set; }
		public String? FrequencyUsed { get; private set; }
		public String? Longitude { get; private set; }
		public String? WaasPrnNumber { get; private set; }

		protected override Boolean OnFieldParsed(String fieldData, Int32 fieldIndex)
		{
			if (fieldIndex == 0)
			{
				// Fields 0 and 1 drop their first five characters.
				FrequencySent = fieldData.Substring(5);
			}

			if (fieldIndex == 1)
			{
				FrequencyUsed = fieldData.Substring(5);
			}

			if (fieldIndex == 2)
			{
				// Field 2 holds either a baud rate after a 5-character Baud= prefix or a PRN
				// number after a 4-character prefix.
				if (fieldData.StartsWith("Baud=")) FrequencyBaudRate = fieldData.Substring(5);
				else WaasPrnNumber = fieldData.Substring(4);
			}

			if (fieldIndex == 3)
			{
				Longitude = fieldData.Substring(4);
			}

			if (fieldIndex == 4)
			{
				// On failure TryParse leaves 0. Decimal parsing uses the current culture, and
				// Math.Round rounds halves to even, so 37.5 gives 38 and 36.5 gives 36.
				Decimal.TryParse(fieldData.Substring(3), out var elevation);
				Elevation = (Int32)Math.Round(elevation);
			}

			if (fieldIndex == 5)
			{
				Decimal.TryParse(fieldData.Substring(3), out var azimuth);
				Azimuth = (Int32)Math.Round(azimuth);
			}

			// Every field is accepted, including indexes past 5, which are ignored.
			return true;
		}
	}
}
