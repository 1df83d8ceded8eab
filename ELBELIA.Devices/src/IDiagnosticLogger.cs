/*
 * Diagnostic logger contract: header names, header writing and logging of string-keyed value rows.
 */
using System.Collections.Generic;

namespace ELBELIA.Devices;

public interface IDiagnosticLogger
{
	DiagnosticLoggerStyle Style { get; }
	void AddDiagnosticNameToHeader(string name);
	void WriteHeader();
	void LogData(Dictionary<string, string> data);
}
