/*
 * Exposes an object's data as a CSV payload.
 */
namespace DorneBex.Core.Csv
{
	public interface IPayloadable
	{
		CsvPayload GetCsvPayload();
	}
}
