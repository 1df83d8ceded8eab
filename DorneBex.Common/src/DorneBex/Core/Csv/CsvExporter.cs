/*
 * Writes CSV text to a StreamWriter. Static helpers quote and escape single fields and join them
 * into rows, and an instance exports a whole CsvPayload row by row, reporting progress for each
 * row. The separator defaults to the current culture's list separator. Another thread can stop a
 * running export with Cancel, which clears _exporting. The export loop notices this at its next
 * row, sets the ManualResetEvent and stops, while Cancel waits on that event up to a timeout. Both
 * sides take lock(this) around the flag and the event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DorneBex.Core.Csv
{
    public class CsvExporter
    {
        /// <summary>
        /// An empty or null field is written as these two quote characters.
        /// </summary>
        private const string DOUBLE_DOUBLE_QUOTE = "\"\"";
        private const string DOUBLE_QUOTE = "\"";
        private const string QUOTED_FIELD_FORMAT = "\"{0}\"";
        private readonly StreamWriter _outputStream;

        /// <summary>
        /// Created fresh for each export and set when the export ends or stops; Cancel waits on it
        /// and then disposes it.
        /// </summary>
        private ManualResetEvent _cancelEvent;
        private bool _exporting;

        public CsvExporter(StreamWriter outputStream)
            : this(
                outputStream, CultureInfo.CurrentCulture.TextInfo.ListSeparator)
        { }

        public CsvExporter(StreamWriter outputStream, string separatorCharacter)
        {
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            if (string.IsNullOrEmpty(separatorCharacter))
            {
                throw new ArgumentNullException("separatorCharacter");
            }

            _outputStream = outputStream;
            ListSeperator = separatorCharacter;
        }

        public static string GetCleanCsvField(string field)
        {
            return GetCleanCsvField(field, CultureInfo.CurrentCulture.TextInfo.ListSeparator);
        }

        /// <summary>
        /// Quotes a field only when needed. Embedded quotes are doubled and force quoting;
        /// otherwise the separator, any line break, or a leading or trailing space does. With a
        /// comma separator: abc stays abc, a,b becomes "a,b", and a"b becomes "a""b".
        /// </summary>
        public static string GetCleanCsvField(string field, string seperator)
        {
            if (field == null)
            {
                field = string.Empty;
            }

            if (field.Length == 0)
            {
                // Returning here keeps the column in the row and makes the first- and
                // last-character checks below safe.
                return DOUBLE_DOUBLE_QUOTE;
            }

            var cleanField = field;
            var modified = false;
            if (cleanField.Contains(DOUBLE_QUOTE))
            {
                cleanField = cleanField.Replace(DOUBLE_QUOTE, DOUBLE_DOUBLE_QUOTE);
                modified = true;
            }

            if (!modified)
            {
                modified = (cleanField.Contains(seperator) ||
                            cleanField.Contains(Environment.NewLine) ||
                            cleanField.Contains('\n') ||
                            cleanField.Contains('\r') ||
                            cleanField[0] == ' ' ||
                            cleanField[cleanField.Length - 1] == ' ');
            }

            if (modified)
            {
                cleanField = string.Format(QUOTED_FIELD_FORMAT, cleanField);
            }

            return cleanField;
        }

        public static string GetDelimitedCsvRow(IList<string> data)
        {
            return GetDelimitedCsvRow(data, CultureInfo.CurrentCulture.TextInfo.ListSeparator);
        }

        public static string GetDelimitedCsvRow(IList<string> data, string seperator)
        {
            StringBuilder csvString = new StringBuilder();
            // Every field but the last is followed by the separator, and the last is appended
            // alone; an empty list makes the index below -1, which throws.
            for (var i = 0; i < data.Count - 1; ++i)
            {
                var cleanField = GetCleanCsvField(data[i], seperator);
                csvString.Append(cleanField);
                csvString.Append(seperator);
            }

            var cleanData = GetCleanCsvField(data[data.Count - 1], seperator);
            csvString.Append(cleanData);

            return csvString.ToString();
        }

        /// <summary>
        /// Returns true if the export signalled within timeout milliseconds, and false on timeout
        /// or when no export is running.
        /// </summary>
        public bool Cancel(int timeout = 5000)
        {
            if (_exporting)
            {
                // Signal the export thread to cancel
                _exporting = false;
                // Waits for the export loop, or its finally block, to set the event.
                var canceled = _cancelEvent.WaitOne(timeout);
                lock (this)
                {
                    // Disposed and cleared, so the next export creates a new event.
                    _cancelEvent.Dispose();
                    _cancelEvent = null;
                }

                return canceled;
            }

            return false;
        }

        public string ListSeperator { get; }

        public event EventHandler<ProgressEventArgs> ProgressChanged;

        public void ExportCsvPayload(CsvPayload csvPayload)
        {
            ExportCsvPayload(csvPayload, true);
        }

        public void ExportCsvPayload(CsvPayload csvPayload, bool includeHeader)
        {
            if (csvPayload == null)
            {
                throw new ArgumentNullException("csvPayload");
            }

            lock (this)
            {
                // Any event left from a previous export is disposed before a new, unsignalled one
                // replaces it.
                _exporting = true;
                _cancelEvent?.Dispose();
                _cancelEvent = new ManualResetEvent(false);
            }

            try
            {
                if (includeHeader)
                {
                    var header = GetDelimitedCsvRow(csvPayload.Header, ListSeperator);
                    _outputStream.WriteLine(header);
                }

                var rowsCompleted = 0;
                // A list or non-generic collection gives its count directly; any other sequence is
                // enumerated once by Count() and then again by the loop.
                var totalRows = csvPayload.Data is IList<IList<string>> typedData
                    ? typedData.Count
                    : csvPayload.Data is ICollection sizeArray
                        ? sizeArray.Count
                        : csvPayload.Data.Count();
                foreach (var data in csvPayload.Data)
                {
                    // Terminate the export, if requested
                    lock (this)
                    {
                        if (!_exporting)
                        {
                            _cancelEvent?.Set();
                            break;
                        }
                    }

                    // Progress is reported before the row is written and counts null rows too, so
                    // with 3 rows the events carry 1/3, 2/3 and 3/3.
                    rowsCompleted++;
                    NotifyProgressChanged(rowsCompleted, totalRows);
                    // A null row writes no line at all.
                    if (data != null)
                    {
                        var row = GetDelimitedCsvRow(data, ListSeperator);
                        _outputStream.WriteLine(row);
                    }
                }

                // This still runs after a cancel, since break only leaves the loop.
                _outputStream.Flush();
            }
            finally
            {
                // The event is set, not disposed, so a Cancel that raced the end of the export
                // returns at once; Cancel and the next export dispose it.
                lock (this)
                {
                    _exporting = false;
                    _cancelEvent?.Set();
                }
            }
        }

        private void NotifyProgressChanged(int completed, int total)
        {
            // Raised on the thread that runs the export.
            ProgressChanged?.Invoke(this, new ProgressEventArgs(completed, total));
        }
    }
}
