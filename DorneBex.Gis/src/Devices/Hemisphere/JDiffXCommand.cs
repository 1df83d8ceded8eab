/*
 * Builds JDIFFX commands that query or set correction-source lists, each identified as
 * "JDIFFX,{type}". Reply fields are parsed as CorrectionSourceType and routed by the command type
 * to a list or a single property. Query commands optionally take a fixed response. Set commands
 * send one source or a comma-joined list and wait up to 5 seconds for $>. The static lists define
 * preset source groups derived from the enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
	public class JDiffXCommand : HemisphereAsciiCommand
	{
		private const String commandIdBase = "JDIFFX";

		private readonly List<CorrectionSourceType> ExcludeDifferentialTypes = new List<CorrectionSourceType>();
		/// <summary>
		/// Read-only view over the same list, so it reflects each later parse of an EXCLUDE reply.
		/// </summary>
		public IReadOnlyList<CorrectionSourceType> ExcludedDifferentialTypes => ExcludeDifferentialTypes;
		public List<CorrectionSourceType> AvailableDifferentialTypes = new List<CorrectionSourceType>();
		public List<CorrectionSourceType> IncludeDifferentialTypes = new List<CorrectionSourceType>();

		public JDiffXCommand(JDiffXCommandTypes message, ILogger<JDiffXCommand> logger, String? fixedResponse = null)
			: base($"{commandIdBase},{message}", $"$JDIFFX,{message}\r\n", logger)
		{
			if (fixedResponse != null)
			{
				FixedResponse = fixedResponse;
			}

			_message = message;
		}

		public JDiffXCommand(JDiffXCommandTypes message, CorrectionSourceType correctionSourceType, ILogger<JDiffXCommand> logger) 
			: base($"{commandIdBase},{message}", $"$JDIFFX,{message},{correctionSourceType}\r\n", logger)
		{
			_message = message;
			FixedResponse = "$>\r\n";
			Timeout = new TimeSpan(0, 0, 5);
		}

		public JDiffXCommand(JDiffXCommandTypes message, List<CorrectionSourceType> correctionSourceTypes, ILogger<JDiffXCommand> logger) 
			: base($"{commandIdBase},{message}", $"$JDIFFX,{message},{String.Join(",", correctionSourceTypes)}\r\n", logger)
		{
			_message = message;
			FixedResponse = "$>\r\n";
			Timeout = new TimeSpan(0, 0, 5);
		}

		public CorrectionSourceType DifferentialSource { get; set; }
		public CorrectionSourceType DifferentialType { get; set; }

		private readonly JDiffXCommandTypes _message;

		/// <summary>
		/// Matches the id the constructors build, so callers can match replies without constructing
		/// a command.
		/// </summary>
		public static String CreateCommandId(JDiffXCommandTypes message)
		{
			return $"{commandIdBase},{message}";
		}

		protected override Boolean OnFieldParsed(String fieldData, Int32 fieldIndex)
		{
			// A field that is not a known source name is accepted and skipped, so it does not fail
			// the reply.
			if (!Enum.TryParse(fieldData, out CorrectionSourceType correctionSource))
			{
				return true;
			}

			Boolean parsed = _message switch
			{
				JDiffXCommandTypes.AVAILABLE => ParseAvailableData(correctionSource, fieldIndex),
				JDiffXCommandTypes.EXCLUDE => ParseExcludeData(correctionSource, fieldIndex),
				JDiffXCommandTypes.INCLUDE => ParseIncludeData(correctionSource, fieldIndex),
				JDiffXCommandTypes.SOURCE => ParseSourceData(correctionSource, fieldIndex),
				JDiffXCommandTypes.TYPE => ParseTypeData(correctionSource, fieldIndex),
				_ => throw new ArgumentOutOfRangeException()
			};

			return parsed;
		}

		private Boolean ParseAvailableData(CorrectionSourceType correctionSource, Int32 fieldIndex)
		{
			// Clearing on field 0 makes each reply replace the list instead of appending to the
			// last one. If field 0 does not parse, the clear is skipped and older entries remain.
			if (fieldIndex == 0)
			{
				AvailableDifferentialTypes.Clear();
			}

			AvailableDifferentialTypes.Add(correctionSource);

			return true;
		}

		private Boolean ParseExcludeData(CorrectionSourceType correctionSource, Int32 fieldIndex)
		{
			if (fieldIndex == 0)
			{
				ExcludeDifferentialTypes.Clear();
			}

			ExcludeDifferentialTypes.Add(correctionSource);

			return true;
		}

		private Boolean ParseIncludeData(CorrectionSourceType correctionSource, Int32 fieldIndex)
		{
			if (fieldIndex == 0)
			{
				IncludeDifferentialTypes.Clear();
			}

			IncludeDifferentialTypes.Add(correctionSource);

			return true;
		}

		private Boolean ParseSourceData(CorrectionSourceType correctionSource, Int32 fieldIndex)
		{
			if (fieldIndex == 0)
			{
				DifferentialSource = correctionSource;
				return true;
			}
			// SOURCE and TYPE replies carry one value; any later field is rejected.
			return false;
		}

		private Boolean ParseTypeData(CorrectionSourceType correctionSource, Int32 fieldIndex)
		{
			if (fieldIndex == 0)
			{
				DifferentialType = correctionSource;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Every enum value except None, NTRIP_CONNECTING, NTRIP and ALL.
		/// </summary>
		public static List<CorrectionSourceType> AllSources = Enum.GetValues(typeof(CorrectionSourceType))
			.Cast<CorrectionSourceType>()
			.Where(x =>
				x != CorrectionSourceType.None &&
				x != CorrectionSourceType.NTRIP_CONNECTING &&
				x != CorrectionSourceType.NTRIP &&
				x != CorrectionSourceType.ALL)
			.ToList();

		public static List<CorrectionSourceType> AtlasSources = new List<CorrectionSourceType>
		{
			CorrectionSourceType.ARTK,
			CorrectionSourceType.ATLAS,
		};

		/// <summary>
		/// Static initializers run in text order, so AllSources must stay above this line. Moving
		/// it below would make this Where run on null and throw.
		/// </summary>
		public static List<CorrectionSourceType> AutoSources = AllSources
			.Where(x =>
				x != CorrectionSourceType.QZSCLAS &&
				x != CorrectionSourceType.B2BPPP &&
				x != CorrectionSourceType.GALHAS &&
				x != CorrectionSourceType.SLAS)
			.ToList();

		public static List<CorrectionSourceType> NtripSources = new List<CorrectionSourceType>
		{
			CorrectionSourceType.RTCM2,
			CorrectionSourceType.RTCM3,
			CorrectionSourceType.CMR,
			CorrectionSourceType.ROX,
			CorrectionSourceType.RTCM_23,
			CorrectionSourceType.ARTK,
		};

		public static List<CorrectionSourceType> SbasSources = new List<CorrectionSourceType>
		{
			CorrectionSourceType.SBAS,
		};

		public static List<CorrectionSourceType> GalHasSources = new List<CorrectionSourceType>
		{
			CorrectionSourceType.GALHAS,
		};

		/// <summary>
		/// AutoSources already leaves out GALHAS, so the concatenation contains it exactly once;
		/// both source lists must be declared above this line.
		/// </summary>
		public static List<CorrectionSourceType> GalHasSourcesWithAuto = AutoSources.Concat(GalHasSources).ToList();
	}
}
