/*
 * Combines several map exporters into one: their data rows are streamed one exporter after another
 * in array order, and their progress events are rescaled and raised as this object's own. Export
 * writes the combined rows to one delimited text file, and Cancel is passed on to every child.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Properties;
using DorneBex.Core.Csv;

namespace ELBELIA.Alta.Map
{
    public class MultiMapExporter : IMapExporter, IDataEnumerableExporter
    {
        private readonly IMapExporter[] _exporters;

        /// <summary>
        /// Number of children reached by the current enumeration, counting ones that yield no rows;
        /// used to scale child progress.
        /// </summary>
        private int _startedExports;

        public MultiMapExporter(IMapExporter[] exporters)
        {
            _exporters = exporters;
            foreach (var exporter in _exporters)
                exporter.ProgressChanged += OnExporterProgressChanged;
        }

        public async IAsyncEnumerable<IReadOnlyList<string>> GetDataEnumerable(ExportType type = ExportType.AllData)
        {
            // Reset so a second enumeration scales progress from the first exporter again.
            _startedExports = 0;
            foreach (var exporter in _exporters)
            {
                _startedExports += 1;

                // Children that cannot stream rows still count toward progress but add no data.
                if (exporter is not IDataEnumerableExporter subexporter)
                    continue;

                await foreach (var row in subexporter.GetDataEnumerable(type))
                    yield return row;
            }
        }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public async Task Export(string filepath)
        {
            // The writer is disposed asynchronously once every row has been written.
            await using var writer = new StreamWriter(filepath);
            await foreach (var row in GetDataEnumerable(ExportType.AllData))
                await writer.WriteLineAsync(CsvExporter.GetDelimitedCsvRow(row.ToList()));
        }

        public void Cancel()
        {
            foreach (var exporter in _exporters)
                exporter.Cancel();
        }

        /// <summary>
        /// Scales a child's percentage by how many exporters have started. Example: with 3
        /// exporters, the second at 50 percent reports 50 * 2 / 3 = 33 after truncation.
        /// </summary>
        private void OnExporterProgressChanged(object sender, ProgressChangedEventArgs e) =>
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs((int)((double)(e.ProgressPercentage * _startedExports) / _exporters.Length), e.UserState));
    }
}
