/*
 * Appends diagnostic values as delimited rows to a size-rolled file in the application logs
 * folder. _header holds the column order: it starts with Date and Time and grows as new keys
 * arrive. Whenever LogData adds a column, it writes the header row again before the data row, so
 * each row sits below the header that describes it. AddDiagnosticNameToHeader adds columns without
 * writing anything, which leaves WriteHeader to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ELBELIA.Alta;
using ELBELIA.Devices;
using DorneBex.Core.Csv;
using DorneBex.Core.IO;
using Serilog;

namespace ELBELIA.Plugins
{
    public class DiagnosticLogger : IDiagnosticLogger, IDisposable
    {
        private const string DATE_HEADER = "Date";
        private const string TIME_HEADER = "Time";

        private readonly Serilog.Core.Logger _logger;
        /// <summary>
        /// Null until the first LogData or AddDiagnosticNameToHeader call; it then holds the
        /// columns in write order, without duplicates.
        /// </summary>
        private List<string>? _header;

        public DiagnosticLogger(string fileName)
        {
            FilePath filePath = MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.ApplicationLogs)
                .CombineWithFilePath(fileName);
            // Each message is written as a bare line. Files roll at 5242880 bytes (5 MiB) with 4
            // kept, may be shared with other processes, and a full async queue blocks the caller
            // instead of dropping lines.
            _logger = new LoggerConfiguration().WriteTo.Async(c => c
                    .File((string)filePath, outputTemplate: "{Message}{NewLine}", fileSizeLimitBytes: 5242880,
                        shared: true, rollOnFileSizeLimit: true, retainedFileCountLimit: 4)
                , blockWhenFull: true).CreateLogger();
        }

        public void LogData(Dictionary<string, string> data)
        {
            bool headerChanged = false;
            if (_header is null)
            {
                _header = GetDefaultHeader();
            }

            foreach (string key in data.Keys)
            {
                if (_header.Contains(key))
                    continue;
                _header.Add(key);
                headerChanged = true;
            }

            if (headerChanged)
            {
                WriteHeader();
            }

            List<string> outputRow = new();

            foreach (string? headerItem in _header)
            {
                // A data key named Date or Time falls on an existing column, so the current
                // timestamp replaces its value.
                if (headerItem == DATE_HEADER)
                {
                    outputRow.Add(DateTime.Now.ToShortDateString());
                }
                else if (headerItem == TIME_HEADER)
                {
                    outputRow.Add(DateTime.Now.ToString("HH:mm:ss.ff", CultureInfo.CurrentCulture));
                }
                else
                {
                    // Keys absent from this call give an empty cell. For example, after {"A":"1"}
                    // and then {"B":"2"}, the header is Date, Time, A, B and the second row is
                    // date, time, empty, 2.
                    outputRow.Add(data.ContainsKey(headerItem) ? data[headerItem] : string.Empty);
                }
            }

            _logger.Information(CsvExporter.GetDelimitedCsvRow(outputRow));
        }

        public DiagnosticLoggerStyle Style => DiagnosticLoggerStyle.Always;

        public void AddDiagnosticNameToHeader(string name)
        {
            if (_header is null)
            {
                _header = GetDefaultHeader();
            }

            if (_header.Contains(name))
            {
                return;
            }

            _header.Add(name);
        }

        public void WriteHeader()
        {
            if (_header is null)
            {
                return;
            }

            _logger.Information(CsvExporter.GetDelimitedCsvRow(_header));
        }

        public void Dispose()
        {
            _logger.Dispose();
            GC.SuppressFinalize(this);
        }

        private static List<string> GetDefaultHeader()
        {
            return new List<string> { DATE_HEADER, TIME_HEADER };
        }
    }
}
