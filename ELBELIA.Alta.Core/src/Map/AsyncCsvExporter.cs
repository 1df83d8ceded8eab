using System.Globalization;
using System.IO;
using System.Security;
using DorneBex.Core;

namespace ELBELIA.Alta.Map;

/// <summary>
/// Provides methods for exporting CSV data.
/// </summary>
public class AsyncCsvExporter
{
    private const string DOUBLE_DOUBLE_QUOTE = "\"\"";
    private const string DOUBLE_QUOTE = "\"";
    private const string QUOTED_FIELD_FORMAT = "\"{0}\"";

    private readonly object _lock = new();
    private readonly StreamWriter _outputStream;
    private ManualResetEvent? _cancelEvent;
    private bool _exporting;

    /// <summary>
    /// Initializes with the specified output stream.
    /// </summary>
    /// <param name="outputStream"> The required output stream.</param>
    public AsyncCsvExporter(StreamWriter outputStream)
        : this(outputStream, CultureInfo.CurrentCulture.TextInfo.ListSeparator)
    {
    }

    /// <summary>
    /// Initializes with the specified output stream and list separator.
    /// </summary>
    /// <param name="outputStream"> The required output stream.</param>
    /// <param name="separatorCharacter"> The required list separator.</param>
    public AsyncCsvExporter(StreamWriter outputStream, string separatorCharacter)
    {
        ArgumentException.ThrowIfNullOrEmpty(separatorCharacter);

        _outputStream = outputStream ?? throw new ArgumentNullException(nameof(outputStream));

        ListSeparator = separatorCharacter;
    }

    public string ListSeparator { get; }

    /// <summary>
    /// Returns a CSV-safe field value.
    /// </summary>
    /// <param name="field"> The field value to be cleaned.</param>
    /// <returns> The CSV-safe field value.</returns>
    public static string GetCleanCsvField(string field)
    {
        // The current culture's list separator varies by culture, so the output can differ between
        // machines.
        return GetCleanCsvField(field, CultureInfo.CurrentCulture.TextInfo.ListSeparator);
    }

    /// <summary>
    /// Returns a CSV-safe field value.
    /// </summary>
    /// <param name="field"> The field value to be cleaned.</param>
    /// <param name="separator"> The list separator not to be contained in the field value.</param>
    /// <returns> The CSV-safe field value.</returns>
    public static string GetCleanCsvField(string? field, string separator)
    {
        field ??= string.Empty;

        if (field.Length == 0)
        {
            // An empty or null field is written as two double quotes rather than as nothing
            // between separators.
            return DOUBLE_DOUBLE_QUOTE;
        }

        string cleanField = field;

        bool encloseInDoubleQuotesRequired;
        // A field containing a double quote is always enclosed, so the separator, newline and
        // space checks are skipped. For example, a"b becomes "a""b".
        if (cleanField.Contains(DOUBLE_QUOTE))
        {
            // Escape existing double quotes for enclosing.
            cleanField = cleanField.Replace(DOUBLE_QUOTE, DOUBLE_DOUBLE_QUOTE);
            encloseInDoubleQuotesRequired = true;
        }
        else
        {
            // Fields with a leading or trailing space are enclosed so readers that trim unquoted
            // fields keep the spaces. For example, " x" becomes "" x"" with the outer quotes
            // added.
            encloseInDoubleQuotesRequired = cleanField.Contains(separator)
                || cleanField.Contains(Environment.NewLine)
                || cleanField.Contains('\n')
                || cleanField.Contains('\r')
                || cleanField[0] == ' '
                || cleanField[cleanField.Length - 1] == ' ';
        }

        // Enclose in double quotes if required by escaping or containing separator, or leading or trailing space.
        if (encloseInDoubleQuotesRequired)
        {
            cleanField = string.Format(QUOTED_FIELD_FORMAT, cleanField);
        }

        return cleanField;
    }

    /// <summary>
    /// Returns a CSV-safe delimited row from the specified field array.
    /// </summary>
    /// <param name="data"> The field array to be converted to a CSV-safe delimited row.</param>
    /// <returns> The CSV-safe delimited row.</returns>
    public static string GetDelimitedCsvRow(IReadOnlyList<string> data)
    {
        return GetDelimitedCsvRow(data, CultureInfo.CurrentCulture.TextInfo.ListSeparator);
    }

    /// <summary>
    /// Returns a CSV-safe delimited row from the specified field array and list separator.
    /// </summary>
    /// <param name="data"> The field array to be converted to a CSV-safe delimited row.</param>
    /// <param name="separator"> The list separator not to be contained in a field value.</param>
    /// <returns> The CSV-safe delimited row.</returns>
    public static string GetDelimitedCsvRow(IReadOnlyList<string> data, string separator)
    {
        // Every field is cleaned against the same separator that joins them, so a field holding
        // the separator is enclosed rather than split.
        return string.Join(separator, data.Select((string d) => GetCleanCsvField(d, separator)));
    }

    /// <summary>
    /// Requests cancellation of export processing.
    /// </summary>
    /// <returns> <c>true</c> if cancellation has been requested; otherwise <c>false</c>.</returns>
    public bool Cancel(int timeout = 5_000)
    {
        // When no export is running there is nothing to wait for.
        if (!_exporting)
        {
            return false;
        }

        // Clearing the flag is what the export loop checks before each row. The loop then sets the
        // event and stops.
        _exporting = false;

        // This blocks until the loop observes cancellation on its next row, or the timeout
        // elapses. When the timeout elapses, the result is false.
        bool ret = _cancelEvent!.WaitOne(timeout);

        lock (_lock)
        {
            _cancelEvent!.Dispose();
            _cancelEvent = null;
        }

        return ret;
    }

    /// <summary>
    /// Export the data from <seealso cref="AsyncCsvPayload"/>
    /// </summary>
    /// <param name="csvPayload"> Payload item to be exported.</param>
    public Task ExportCsvPayload(AsyncCsvPayload csvPayload)
    {
        return ExportCsvPayload(csvPayload, includeHeader: true);
    }

    /// <summary>
    /// Export the data from <seealso cref="AsyncCsvPayload"/>
    /// </summary>
    /// <param name="csvPayload"> Payload item to be exported.</param>
    /// <param name="includeHeader"> Indicates whether to include header value.</param>
    public async Task ExportCsvPayload(AsyncCsvPayload csvPayload, bool includeHeader)
    {
        ArgumentNullException.ThrowIfNull(csvPayload);

        lock (_lock)
        {
            _exporting = true;
            // This releases an event left from an earlier export before a new one replaces it.
            _cancelEvent?.Dispose();
            _cancelEvent = new ManualResetEvent(false);
        }

        try
        {
            // Header
            if (includeHeader)
            {
                await _outputStream.WriteLineAsync(GetDelimitedCsvRow(csvPayload.Header, ListSeparator));
            }

            // Data
            int numRowsProcessed = default;

            IAsyncEnumerable<IReadOnlyList<string>> csvData = csvPayload.GetDataEnumerable();
            // The total is known only when the enumerable is also a collection. Otherwise progress
            // reports a total of 0.
            int total = (csvData as ICollection<IReadOnlyList<string>>)?.Count ?? 0;

            await foreach (IReadOnlyList<string>? dataRow in csvData)
            {
                lock (_lock)
                {
                    // Cancellation is checked between rows only, before a row is counted or
                    // written, so the row in hand is dropped. A row being awaited is not
                    // interrupted.
                    if (!_exporting)
                    {
                        _cancelEvent?.Set();
                        break;
                    }
                }

                // The count is raised before the null check, so a null row still counts toward
                // progress but writes nothing.
                NotifyProgressChanged(++numRowsProcessed, total);

                if (dataRow is null)
                {
                    continue;
                }

                string data = GetDelimitedCsvRow(dataRow, ListSeparator);
                await _outputStream.WriteLineAsync(data);
            }

            // This flush also runs after a cancelled loop, so the rows already written reach the
            // stream. It is skipped if an exception is thrown.
            await _outputStream.FlushAsync();
        }
        finally
        {
            // The flag is cleared even on failure, so a later Cancel returns false instead of
            // waiting. The event is set, not disposed, so a Cancel that raced the end of the
            // export returns at once; Cancel and the next export dispose it.
            lock (_lock)
            {
                _exporting = false;
                _cancelEvent?.Set();
            }
        }
    }

    public event EventHandler<ProgressEventArgs>? ProgressChanged;

    private void NotifyProgressChanged(int completed, int total)
    {
        // Handlers run on the exporting thread, once per row, before that row is written.
        ProgressChanged?.Invoke(this, new ProgressEventArgs(completed, total));
    }
}
