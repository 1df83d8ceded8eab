using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DorneBex.Core.Csv
{
        /// <summary>
        /// Reads a delimited stream back into a CsvPayload. Quoted fields may span several lines,
        /// and rows that cannot be closed are collected as CsvParseError entries with their line
        /// numbers.
        /// </summary>
        public class CsvImporter
    {
        /// <summary>
        /// Matches the separator only where it is followed by an even number of quotes, so
        /// separators inside quoted fields do not split.
        /// </summary>
        private const string CSV_REGEX_FORMAT = "{0}(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))";
        private const string DOUBLE_DOUBLE_QUOTE = "\"\"";
        private const char DOUBLE_QUOTE = '"';
        private const string FIELD_CLOSER_FORMAT = "\"{0}";
        private const string FIELD_OPENER_FORMAT = "{0}\"";

        private readonly StreamReader _inputStreamReader;
        private readonly Regex _splitterRegex;

        private string _fieldCloser;
        private string _fieldOpener;

        public CsvImporter(StreamReader inputStreamReader)
            : this(inputStreamReader, CultureInfo.CurrentCulture.TextInfo.ListSeparator)
        { }

        public CsvImporter(StreamReader inputStreamReader, string listSeperator)
        {
            if (inputStreamReader == null)
            {
                throw new ArgumentNullException("inputStreamReader");
            }

            if (string.IsNullOrEmpty(listSeperator))
            {
                throw new ArgumentException("The list seperator cannot be an empty string.", "listSeperator");
            }

            _inputStreamReader = inputStreamReader;
            ListSeperator = listSeperator;
            _splitterRegex = new Regex(string.Format(CSV_REGEX_FORMAT, Regex.Escape(ListSeperator)), RegexOptions.Compiled);
        }

        public string ListSeperator { get; }

        public event EventHandler<ProgressEventArgs> ProgressChanged;

        /// <summary>
        /// Throws CsvParseException if any row failed to parse. The reader, and with it the given
        /// stream, is disposed before this returns.
        /// </summary>
        public static CsvPayload GetPayload(Stream stream)
        {
            using (var inputStreamReader = new StreamReader(stream))
            {
                var csvImporter = new CsvImporter(inputStreamReader);

                //Retrieves our payload
                var extraction = csvImporter.ExtractCsvPayload();
                if (extraction != null && extraction.ParseErrors.Any())
                {
                    throw new CsvParseException(extraction.ParseErrors.ToArray());
                }

                return extraction?.CsvPayload;
            }
        }

        /// <summary>
        /// Line numbers in errors and progress are 1-based physical lines, and leading blank lines
        /// are counted too. Returns null when the stream holds nothing but blank lines.
        /// </summary>
        public CsvExtraction ExtractCsvPayload()
        {
            //Gets our total number of lines in the file
            var totalRows = GetLineCount(_inputStreamReader);

            var rowsRead = 0; //current line number
            string row;

            //Reads the first line of the file which is the header information
            while (string.IsNullOrEmpty(row = _inputStreamReader.ReadLine()))
            {
                rowsRead++;
                if (_inputStreamReader.EndOfStream)
                {
                    return null;
                }
            }

            rowsRead++;
            // Header fields are split but not unquoted, so a quoted header name keeps its quotes.
            var header = _splitterRegex.Split(row).ToList();
            NotifyProgressChanged(rowsRead, totalRows);

            var payload = new CsvPayload(header);

            var parseErrors = new List<CsvParseError>();

            var linesForRow = new StringBuilder();
            var lineNumbers = new List<int>();
            var hasPartialRow = false;

            //Extracts all the remaining lines in this file
            while ((row = _inputStreamReader.ReadLine()) != null)
            {
                rowsRead++;

                //Blank lines between rows are skipped
                if (row.Length == 0 && !hasPartialRow)
                {
                    continue;
                }

                //If our row is a continuation of the last row
                string currentLine;
                if (hasPartialRow)
                {
                    if (IsContinuation(row))
                    {
                        linesForRow.AppendLine();
                        linesForRow.Append(row);
                        lineNumbers.Add(rowsRead);
                        currentLine = linesForRow.ToString();
                    }
                    else
                    {
                        //Our field had a parsing error
                        parseErrors.Add(new CsvParseError(
                            lineNumbers,
                            linesForRow.ToString(),
                            "The row is not a valid csv row"
                            ));

                        //Reset our line numbers and line data so we have a fresh start
                        linesForRow.Length = 0;
                        lineNumbers = new List<int>();
                        hasPartialRow = false;

                        currentLine = row;

                        NotifyProgressChanged(rowsRead, totalRows);
                    }
                }
                else
                {
                    currentLine = row;
                }

                //Determines if all the fields terminate on this row
                if (AllFieldsTerminate(currentLine))
                {
                    var fields = _splitterRegex.Split(currentLine);

                    var extractedFields = new List<string>();
                    Array.ForEach(fields, field =>
                    {
                        string extractedContents;
                        // Only a field with a quote at both ends is unwrapped. Doubled quotes are
                        // collapsed in every field, e.g. "a""b" becomes a"b.
                        if (field.Length > 0 && field[0] == DOUBLE_QUOTE && field[field.Length - 1] == DOUBLE_QUOTE)
                        {
                            extractedContents = field.Substring(1, field.Length - 2); //1 to length -1 will remove the quotes
                        }
                        else
                        {
                            extractedContents = field;
                        }
                        extractedContents = extractedContents.Replace(DOUBLE_DOUBLE_QUOTE, DOUBLE_QUOTE.ToString());

                        extractedFields.Add(extractedContents);
                    });

                    payload.AddData(extractedFields);

                    if (hasPartialRow)
                    {
                        linesForRow.Length = 0;
                        lineNumbers = new List<int>();
                        hasPartialRow = false;
                    }

                    NotifyProgressChanged(rowsRead, totalRows);
                }
                else if (!hasPartialRow)
                {
                    //The row doesn't terminate...lets note that
                    //this is a partial row so we can keep track
                    //and build our current csv row
                    linesForRow.Append(row);
                    lineNumbers.Add(rowsRead);
                    hasPartialRow = true;
                }
            }

            //Checks to ensure that we aren't sitting in a continuation row
            if (hasPartialRow)
            {
                parseErrors.Add(new CsvParseError(
                    lineNumbers,
                    linesForRow.ToString(),
                    "The row is not a valid csv row"
                    ));

                //Reset our line data so we have a fresh start
                linesForRow.Length = 0;
            }

            return new CsvExtraction(payload, parseErrors);
        }

        /// <summary>
        /// Decides from the last quote alone. The row counts as complete if it has no quote, ends
        /// in a quote, or the character after that quote equals the separator. A separator longer
        /// than one character never matches that last test.
        /// </summary>
        private bool AllFieldsTerminate(string row)
        {
            var lastDoubleQuote = row.LastIndexOf(DOUBLE_QUOTE);
            if (lastDoubleQuote == -1)
            {
                return true;
            }

            if (lastDoubleQuote == row.Length - 1)
            {
                //The last character is a double quote, so we know
                //that we are at the end of the row
                return true;
            }

            //If we are not at the end of the row and the string following
            //the quote is not the seperator, we haven't finished the row
            if (row.Length - 1 == lastDoubleQuote || row[lastDoubleQuote + 1].ToString() != ListSeperator)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts lines by reading to the end, so progress totals include blank lines and lines
        /// inside quoted fields. A stream that cannot seek is read only once, and its total is 0.
        /// </summary>
        private int GetLineCount(StreamReader streamReader)
        {
            if (!streamReader.BaseStream.CanSeek)
            {
                return 0;
            }

            streamReader.BaseStream.Seek(0, SeekOrigin.Begin);
            var totalRows = 0;
            while (!_inputStreamReader.EndOfStream)
            {
                _inputStreamReader.ReadLine();
                totalRows++;
            }

            streamReader.BaseStream.Seek(0, SeekOrigin.Begin);
            streamReader.DiscardBufferedData();

            // The reader skips a byte-order mark on its first read only, so the re-read skips it
            // here.
            if (streamReader.Peek() == '\uFEFF')
            {
                streamReader.Read();
            }

            return totalRows;
        }

        /// <summary>
        /// A line continues an open quoted field when no separator-then-quote opener comes before
        /// its closer: a quote-then-separator, else a final quote, else the line end. E.g. with
        /// ",": abc",x continues.
        /// </summary>
        private bool IsContinuation(string row)
        {
            if (string.IsNullOrEmpty(_fieldCloser))
            {
                _fieldCloser = string.Format(FIELD_CLOSER_FORMAT, ListSeperator);
            }
            var fieldCloser = row.IndexOf(_fieldCloser);

            if (fieldCloser == -1)
            {
                fieldCloser = row.Length > 0 && row[row.Length - 1] == DOUBLE_QUOTE ? row.Length - 1 : row.Length;
            }

            if (string.IsNullOrEmpty(_fieldOpener))
            {
                _fieldOpener = string.Format(FIELD_OPENER_FORMAT, ListSeperator);
            }
            var fieldOpener = row.IndexOf(_fieldOpener);

            if (fieldOpener == -1)
            {
                return true;
            }

            //If the field opener is greater than the closer…that means the opener
            //is after the closer and this is a continuation…
            //Otherwise it’s the beginning of a field
            return fieldOpener > fieldCloser;
        }

        private void NotifyProgressChanged(int rowsRead, int totalRows)
        {
            ProgressChanged?.Invoke(this, new ProgressEventArgs(rowsRead, totalRows));
        }
    }
}
