/*
 * Round-trips CSV through AsyncCsvExporter and the import side. Export writes a header and rows
 * into an in-memory stream and rewinds it. CsvImporter.GetPayload reads that stream back, and
 * CsvImportAnalysis.RunAnalysis classifies the columns and finds repeated header names.
 * RunAnalysis runs before CsvMapImporter is built, and the importer then writes into a
 * MemoryMapStorage whose traits, identifiers and plot data the tests inspect. One test instead
 * checks that Cancel on the exporter stops blocking once the export finishes.
 */
using System.Globalization;
using System.Text;
using DorneBex.Core.Csv;
using DorneBex.Mvvm;
using ELBELIA.Alta.Map;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Alta.Core.Tests;

public class CsvTests
{
    /// <summary>
    /// Returns the stream at position 0 so the reader starts at the first header byte;
    /// UTF8Encoding(false) writes no byte-order mark ahead of that header.
    /// </summary>
    private static async Task<MemoryStream> Export(IList<string> header, params IReadOnlyList<string>[] rows)
    {
        var stream = new MemoryStream();
        var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true);
        await new AsyncCsvExporter(writer).ExportCsvPayload(new AsyncCsvPayload(header, rows.ToAsyncEnumerable()));
        // Flushes text still buffered in the StreamWriter into the stream before it is rewound;
        // without it the importer could read a short or empty file.
        await writer.FlushAsync();
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public async Task ExportedMapDataIsImportedBackWithItsTraits()
    {
        using var file = await Export(["Range", "Row", "Height", "Notes"], ["1", "1", "1.5", "tall"], ["1", "2", "2.25", "short"]);
        var analysis = new CsvImportAnalysis(CsvImporter.GetPayload(file), NullLogger<CsvImportAnalysis>.Instance);
        analysis.RunAnalysis();
        var map = new MemoryMapStorage();

        // Range and Row are the position columns and Height and Notes the trait columns, so 1.5
        // and 2.25 are expected to be typed Float and the text values String.
        await new CsvMapImporter(analysis, NullLogger<CsvMapImporter>.Instance)
            .Import(map.Storage, "Range", "Row", StandIn.Create<IProgressNotifier>([]), ["Height", "Notes"]);

        Assert.False(analysis.HasDuplicateHeaderColumns);
        Assert.Equal(DataType.Float, map.Traits["Height"].DataType);
        Assert.Equal(DataType.String, map.Traits["Notes"].DataType);
        // Plot data are expected row by row, and within each row in the order the trait names were
        // given to Import.
        Assert.Equal([("Height", (object)1.5), ("Notes", "tall"), ("Height", 2.25), ("Notes", "short")], map.PlotData);
    }

    [Fact]
    public async Task ACancelWaitingAsTheExportEndsReturnsAtOnce()
    {
        var exporter = new AsyncCsvExporter(new StreamWriter(new MemoryStream()));
        using var inLastRow = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The first ProgressChanged sets inLastRow and then blocks the export thread until release
        // is set, so Cancel starts while ExportCsvPayload is still running.
        exporter.ProgressChanged += (_, _) => { inLastRow.Set(); release.Wait(); };
        var export = Task.Run(() => exporter.ExportCsvPayload(new AsyncCsvPayload(["Name"], new[] { new[] { "Plot 1" } }.ToAsyncEnumerable())));
        inLastRow.Wait();
        var cancel = Task.Run(() => exporter.Cancel(20_000));
        // Gives Cancel time to begin waiting before the export is let go; Cancel must then return
        // within 5,000 ms, far below its own 20,000 ms limit.
        Thread.Sleep(300);
        release.Set();
        await export;

        Assert.True(cancel.Wait(5_000));
    }

    [Fact]
    public async Task MonthFirstDateIdentifierIsImported()
    {
        // Invariant culture reads the Planted value month first, and since 13 cannot be a month
        // only that reading fits.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        using var file = await Export(["Range", "Row", "Planted"], ["1", "1", "04/13/2021"]);
        var analysis = new CsvImportAnalysis(CsvImporter.GetPayload(file), NullLogger<CsvImportAnalysis>.Instance);
        analysis.RunAnalysis();
        var map = new MemoryMapStorage();

        await new CsvMapImporter(analysis, NullLogger<CsvMapImporter>.Instance)
            .Import(map.Storage, "Range", "Row", StandIn.Create<IProgressNotifier>([]), []);

        Assert.Equal(DataType.DateTime, map.Identifiers.Single(i => i.Name == "Planted").DataType);
        Assert.Contains(new DateTime(2021, 4, 13), map.IdentifierData);
    }

    [Fact]
    public async Task FileWithARepeatedColumnIsFlagged()
    {
        // Height appears twice and must be listed once in DuplicateHeaderNames.
        using var file = await Export(["Range", "Row", "Height", "Height"], ["1", "1", "1.5", "2"]);
        var analysis = new CsvImportAnalysis(CsvImporter.GetPayload(file), NullLogger<CsvImportAnalysis>.Instance);

        analysis.RunAnalysis();

        Assert.True(analysis.HasDuplicateHeaderColumns);
        Assert.Equal(["Height"], analysis.DuplicateHeaderNames);
    }
}
