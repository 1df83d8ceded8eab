/*
 * Builds JFREQ commands. The bare form queries and maps reply fields 0 to 4 to Sent, Used, Baud,
 * Geo and AutoEnabled. The form with a message appends it verbatim and waits for $>.
 */
using System;
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
	public class JFreqCommand : HemisphereAsciiCommand
	{
		private const String commandIdBase = "JFREQ";

		public JFreqCommand(ILogger<JFreqCommand> logger) : base("JLBEAM", "$JFREQ\r\n", logger) { }

		public JFreqCommand(String message, ILogger<JFreqCommand> logger) : base($"{commandIdBase}{message}", $"${commandIdBase}{message}\r\n", logger)
		{
			FixedResponse = "$>\r\n";
		}

		public Boolean AutoEnabled { get; set; }
		public String? Baud { get; set; }
		public String? Geo { get; set; }
		public String? Sent { get; set; }
		public String? Used { get; set; }

		protected override Boolean OnFieldParsed(String fieldData, Int32 fieldIndex)
		{
			switch (fieldIndex)
			{
				case 0:
				{
					Sent = fieldData;
					return true;
				}
				case 1:
				{
					Used = fieldData;
					return true;
				}
				case 2:
				{
					Baud = fieldData;
					return true;
				}
				case 3:
				{
					Geo = fieldData;
					return true;
				}
				case 4:
				{
					// Only the exact text AUTO sets true; any other value, including lowercase,
					// gives false.
					AutoEnabled = fieldData == "AUTO";
					return true;
				}
				default:
					// Fields after index 4 are rejected.
					return false;
			}
		}
	}
}
