/*
 * An exception carrying the parse errors gathered from one CSV import; its message is the base
 * default.
 */
using System;

namespace DorneBex.Core.Csv
{
    public class CsvParseException : Exception
    {
        public CsvParseException(CsvParseError[] errors)
        {
            Errors = errors;
        }

        public CsvParseError[] Errors { get; }
    }
}
