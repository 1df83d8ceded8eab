/*
 * Imports a CSV payload and returns the errors found while importing it.
 */
namespace DorneBex.Core.Csv
{
	using System.Collections.Generic;

	public interface IPayloadImportable
	{
		IList<CsvPayloadImportError> ImportCsvPayload(CsvPayload csvPayload);
	}
}
