/*
 * Pairs the payload read by the importer with the parse errors for rows that could not be read, so
 * a caller gets both.
 */
using System.Collections.Generic;

namespace DorneBex.Core.Csv
{
    public class CsvExtraction
    {
        public CsvExtraction(CsvPayload csvPayload, IList<CsvParseError> parseErrors)
        {
            CsvPayload = csvPayload;
            ParseErrors = parseErrors;
        }

        public CsvPayload CsvPayload { get; }
        public IList<CsvParseError> ParseErrors { get; }
    }
}
