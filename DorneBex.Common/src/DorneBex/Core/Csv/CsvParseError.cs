/*
 * Holds the line numbers, raw text and message for one CSV row that failed to parse, and ToString
 * formats them as a single line.
 */
using System.Collections.Generic;
using System.Text;

namespace DorneBex.Core.Csv
{
    /// <summary>
    /// This class is used to represent any issues with parsing csv fields from a row of data
    /// </summary>
    public class CsvParseError
    {
        public CsvParseError(IList<int> lineNumbers, string data, string message)
        {
            LineNumbers = lineNumbers;
            Data = data;
            Message = message;
        }

        public string Data { get; set; }
        public IList<int> LineNumbers { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("Line Number(s): ");
            if (LineNumbers != null && LineNumbers.Count >= 1)
            {
                for (var i = 0; i < LineNumbers.Count - 1; i++)
                {
                    builder.Append(LineNumbers[i].ToString() + ",");
                }
                builder.Append(LineNumbers[LineNumbers.Count - 1].ToString() + "  ");
            }

            builder.AppendFormat("Data: {0}  ", Data);
            builder.AppendFormat("Message: {0}  ", Message);
            return builder.ToString();
        }
    }
}
