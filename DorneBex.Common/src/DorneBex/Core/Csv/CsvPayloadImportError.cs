/*
 * Records one failure while mapping a CSV row onto other data. It keeps the row, the header, the
 * index of the column with the error, a message and a flag marking the error fatal for the row.
 * ToString prints them on one line.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace DorneBex.Core.Csv
{
    /// <summary>
    /// This class is used to represent errors encountered when mapping csv payload data back into some other data definition
    /// </summary>
    public class CsvPayloadImportError
    {
        public CsvPayloadImportError(IList<string> csvRow, IList<string> header, int columnWithError, string errorMessage, bool fatalForRow)
        {
            // Row and header are wrapped, not copied, so later changes to those lists show
            // through; a null list makes the ReadOnlyCollection constructor throw
            // ArgumentNullException.
            CsvRow = new ReadOnlyCollection<string>(csvRow);
            CsvHeader = new ReadOnlyCollection<string>(header);
            ColumnWithError = columnWithError;
            ErrorMessage = errorMessage;
            FatalForRow = fatalForRow;
        }

        public int ColumnWithError { get; }

        public ReadOnlyCollection<string> CsvHeader { get; }

        public ReadOnlyCollection<string> CsvRow { get; }

        public string ErrorMessage { get; }

        public bool FatalForRow { get; }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("Row With Error: ");
            if (CsvRow != null && CsvRow.Count > 0)
            {
                // Fields are joined with tabs and the last is followed by two spaces; an empty row
                // prints no fields.
                for (var i = 0; i < CsvRow.Count - 1; i++)
                {
                    builder.Append(CsvRow[i] + "\t");
                }
                builder.Append(CsvRow[CsvRow.Count - 1] + "  ");
            }

            builder.AppendFormat("Column With Error: {0}  ", ColumnWithError);
            builder.AppendFormat("Message: {0}  ", ErrorMessage);
            return builder.ToString();
        }
    }
}
