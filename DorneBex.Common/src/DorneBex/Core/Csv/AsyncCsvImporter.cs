using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace DorneBex.Core.Csv;

/// <summary>
/// Asynchronous CSV import class. To be used with "await foreach" or <see cref="System.Linq.AsyncEnumerable" /> extension methods.
/// </summary>
public static class AsyncCsvImporter {

    /// <summary>
    /// Reads the header (i.e. the first record) from a delimited (e.g. CSV) file.
    /// </summary>
    /// <param name="filePath">File path of input.</param>
    /// <param name="delimiter">Optional separator between each field. Default: CurrentCulture.TextInfo.ListSeparator</param>
    public static async IAsyncEnumerable<string> ReadHeaderAsync(string filePath, string? delimiter = null) {
        // FileShare.Read lets other readers open the file concurrently while writers are refused.
        using var reader = new FileStream(
            filePath
            , FileMode.Open // Opens the file if it exists; otherwise, throws exception
            , FileAccess.Read
            , FileShare.Read
        );

        using var streamReader = new StreamReader(reader);

        // Enumerator header fields asynchronously
        await using IAsyncEnumerator<string> fieldEnumerator = ReadCsvLine(
            streamReader
            , delimiter ?? CultureInfo.CurrentCulture.TextInfo.ListSeparator
        ).GetAsyncEnumerator();

        // Get each header field
        while (await fieldEnumerator.MoveNextAsync()) {
            // Only the first record is read. The rest of the file is left unread.
            yield return fieldEnumerator.Current;
        }
    }

    /// <summary>
    /// Reads the header (i.e. the first record) from a delimited (e.g. CSV) file.
    /// </summary>
    /// <param name="stream">Input stream.</param>
    /// <param name="delimiter">Optional separator between each field. Default: CurrentCulture.TextInfo.ListSeparator</param>
    public static async IAsyncEnumerable<string> ReadHeaderAsync(Stream stream, string? delimiter = null) {
        using var reader = new StreamReader(
            stream
        );

        // Enumerator header fields asynchronously
        await using IAsyncEnumerator<string> fieldEnumerator = ReadCsvLine(
            reader
            , delimiter ?? CultureInfo.CurrentCulture.TextInfo.ListSeparator
        ).GetAsyncEnumerator();

        // Get each header field
        while (await fieldEnumerator.MoveNextAsync()) {
            yield return fieldEnumerator.Current;
        }
    }

    /// <summary>
    /// Enumerates a delimited (e.g. CSV) file record-by-record, yielding each field.
    /// </summary>
    /// <param name="stream">Input file.</param>
    /// <param name="delimiter">Optional field delimiter. Default: CurrentCulture.TextInfo.ListSeparator</param>
    public static async IAsyncEnumerable<IAsyncEnumerable<string>> ReadRecordsAsync(Stream stream, string? delimiter = null) {

        // The reader is disposed when enumeration ends, which also disposes the caller's stream.
        using var reader = new StreamReader(
            stream
        );

        await foreach (var record in ReadRecordsAsync(reader, delimiter ?? CultureInfo.CurrentCulture.TextInfo.ListSeparator)) {
            yield return record;
        }

    }

    /// <summary>
    /// Enumerates a delimited (e.g. CSV) file record-by-record, yielding each field.
    /// </summary>
    /// <param name="filePath">Input file.</param>
    /// <param name="delimiter">Optional field delimiter. Default: CurrentCulture.TextInfo.ListSeparator</param>
    public static async IAsyncEnumerable<IAsyncEnumerable<string>> ReadRecordsAsync(string filePath, string? delimiter = null) {

        using var reader = new FileStream(
            filePath
            , FileMode.Open // Opens the file if it exists; otherwise, throws exception
            , FileAccess.Read
            , FileShare.Read
        );

        using var streamReader = new StreamReader(reader);

        await foreach (var record in ReadRecordsAsync(streamReader, delimiter ?? CultureInfo.CurrentCulture.TextInfo.ListSeparator)) {
            yield return record;
        }
    }

    /// <summary>
    /// Yields a single CSV line
    /// </summary>
    private static async IAsyncEnumerable<string> ReadCsvLine(StreamReader reader, string delimiter) {
        string? line = null;

        // Throws if input ends inside a quoted value.
        Func<Task<string>> extendLine = async () => {
            var next = await reader.ReadLineAsync();
            if (next == null) {
                throw new FormatException("Unexpected end of file while parsing quoted value.");
            }
            // Append the next line to the current content
            line = line + Environment.NewLine + next;
            return line;
        };

        // line is always null at this point, so this reads exactly one physical line. Quoted
        // values may pull in more lines through extendLine.
        line ??= await reader.ReadLineAsync().ConfigureAwait(false);

        // At end of input, no fields are yielded.
        if (line == null) {
            yield break;
        }

        // If a line ends with a delimiter, the index reaches the end and the loop breaks, so no
        // trailing empty field is yielded.
        for (var i = 0; i < line.Length; i += delimiter.Length) {
            i = SkipWhitespace(line, i);

            if (i >= line.Length) {
                break;
            }

            string value;

            if (line[i] == '"') {
                (value, i) = await ReadQuotedValue(line, i, extendLine);
            } else {
                (value, i) = ReadUnquotedValue(line, i, delimiter);
            }

            // Doubled quotes are kept through scanning and collapsed only here, so `"x""y"` yields
            // x"y.
            string result = value.Replace("\"\"", "\"");
            yield return result;
        }
    }

    /// <summary>
    /// The line parameter is rebound to what extendLine returns, which is also the captured line in
    /// ReadCsvLine, so both stay equal and later indexes agree. For `"a` followed by `b",c` on the
    /// next line, the value is "a", NewLine, "b".
    /// </summary>
    private static async Task<(string, int)> ReadQuotedValue(string line, int i, Func<Task<string>> extendLine) {
        // Move "i" to the next char
        i += 1;

        // Value start
        var startIndex = i;

        while (true) {

            // Find closing quote
            var quoteIndex = line.IndexOf('\"', i);

            if (quoteIndex == -1) {
                // No closing quote was found,
                i = line.Length;
                line = await extendLine();
                continue;
            }

            // A quote not followed by another quote closes the value. The returned index is just
            // past it, and the caller's loop step then skips delimiter.Length characters.
            if (quoteIndex == line.Length - 1 || line[quoteIndex + 1] != '\"') {
                // End of line or this is the final closing quote
                var value = line.Substring(startIndex, quoteIndex - startIndex);
                return (value, quoteIndex + 1);
            }

            // This is an embeded quote, skip over it and look for another
            i = quoteIndex + 2;
        }
    }

    /// <summary>
    /// Reads the records following the header record from a CSV stream asynchronously.
    /// </summary>
    /// <param name="delimiter">Optional field delimiter. Default: CurrentCulture.TextInfo.ListSeparator</param>
    private static async IAsyncEnumerable<IAsyncEnumerable<string>> ReadRecordsAsync(StreamReader reader, string? delimiter = null) {
        // The public overloads always pass a delimiter. The default applies only to direct calls.
        delimiter ??= CultureInfo.CurrentCulture.TextInfo.ListSeparator;

        // Skip the header record
        await foreach (var _ in ReadCsvLine(reader, delimiter)) {
        }

        while (true) {
            // Each record's enumerator is disposed when the outer loop advances, so a record must
            // be fully consumed before the next one is requested. All records share one reader.
            await using var enumerator = ReadCsvLine(reader, delimiter).GetAsyncEnumerator();
            // A blank line yields no fields and therefore ends record enumeration, as end of input
            // does.
            if ((await enumerator.MoveNextAsync()) is false) {
                break;
            }
            // The first field was already fetched by the MoveNextAsync above.
            yield return YieldRecord(enumerator);
        }
    }

    private static async IAsyncEnumerable<string> YieldRecord(IAsyncEnumerator<string> enumerator) {
        // do-while because Current is already positioned on the first field.
        do {
            yield return enumerator.Current;
        } while (await enumerator.MoveNextAsync());
    }

    private static (string, int) ReadUnquotedValue(string line, int i, string delimiter) {


        // Culture-sensitive matching is used to find the delimiter.
        var nextDelimiterIndex = line.IndexOf(delimiter, i, StringComparison.CurrentCulture);

        if (nextDelimiterIndex == -1) {
            // All remaining content goes into the current field
            nextDelimiterIndex = line.Length;
        }

        var value = line.Substring(i, nextDelimiterIndex - i);
        // The index advances by the untrimmed length so it lands on the delimiter. For "ab  ,c"
        // from 0 the value is "ab" and the index is 4.
        return (value.TrimEnd(), i + value.Length);
    }
    private static int SkipWhitespace(string line, int i) {
        while (i < line.Length && char.IsWhiteSpace(line[i])) {
            i += 1;
        }
        return i;
    }
}
