/*
 * Builds JDIFF commands. The bare form queries the correction source and stores reply field 0 as
 * RequestedCorrectionSource and field 1 as ActiveCorrectionSource. The form with a message appends
 * that text verbatim and waits for the $> acknowledgement.
 */
using System;
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
	public class JDiffCommand : HemisphereAsciiCommand
	{
		public const String Id = "JDIFF";

		public CorrectionSourceType ActiveCorrectionSource { get; private set; }
		public CorrectionSourceType RequestedCorrectionSource { get; private set; }

		private const Int32 SourceIndex = 0;
		private const Int32 TypeIndex = 1;

		public JDiffCommand(ILogger<JDiffCommand> logger) : base(Id, "$JDIFF\r\n", logger) { }

		public JDiffCommand(String message, ILogger<JDiffCommand> logger) : base($"{Id}{message}", $"$JDIFF{message}\r\n", logger)
		{
			FixedResponse = "$>\r\n";
		}

		private static CorrectionSourceType ParseFieldDataToCorrectionSourceType(String fieldData)
		{
			// Enum.TryParse is case-sensitive; text it cannot match falls to the mapping below.
			if (!Enum.TryParse(fieldData, out CorrectionSourceType parsed))
			{
				// LBAND maps to ATLAS; any other unknown text becomes None rather than failing the
				// parse.
				return fieldData switch
				{
					"LBAND" => CorrectionSourceType.ATLAS,
					_ => CorrectionSourceType.None
				};
			}

			return parsed;
		}

		protected override Boolean OnFieldParsed(String fieldData, Int32 fieldIndex)
		{
			switch (fieldIndex)
			{
				case SourceIndex:
				{
					RequestedCorrectionSource = ParseFieldDataToCorrectionSourceType(fieldData);
					return true;
				}
				case TypeIndex:
				{
					ActiveCorrectionSource = ParseFieldDataToCorrectionSourceType(fieldData);
					return true;
				}
				default:
					// Fields after index 1 are rejected.
					return false;
			}
		}
	}
}
