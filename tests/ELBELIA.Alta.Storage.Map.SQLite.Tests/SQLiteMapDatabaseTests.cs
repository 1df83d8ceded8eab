/*
 * Tests SQLiteMapFactory as it creates and opens legacy map files in a temporary folder, with
 * FolderRegistry turning each project into a sub-folder of that folder. CreateMap makes a 4 by 6
 * map under project "p1", and the tests open it, write plots, readings and settings, close it, and
 * then reopen it to read them back. The refusal and missing-file tests check how creation and
 * opening fail. Dispose resets the SQLite connection pool before it deletes the folder.
 */
using DorneBex.Core.IO;
using DorneBex.Data;
using DorneBex.DataSync;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.Map.SQLite;
using ELBELIA.Alta.Storage.System;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Alta.Storage.Map.SQLite.Tests;

/// <summary>
/// A legacy map file (.hmf) made and opened through SQLiteMapFactory.
/// </summary>
public sealed class SQLiteMapDatabaseTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, since xUnit builds the class anew for every test.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("maps").FullName;
    private readonly SQLiteMapFactory _factory;

    public SQLiteMapDatabaseTests()
    {
        _factory = new SQLiteMapFactory(new FolderRegistry(_folder), NullLoggerFactory.Instance);
    }

    public void Dispose()
    {
        // The pool is reset before Directory.Delete, the same order for every test.
        SQLiteMapDatabase.ResetConnectionPool();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Every call uses project "p1", so two maps of the same name resolve to the same file, which
    /// the refusal test relies on.
    /// </summary>
    private Task<MapProjectIdentifier> CreateMap(string name)
        => _factory.CreateMap(new CreateMapRequest(new MapInfo(name, new MapSize(4, 6), new PlotPosition(1, 1))) { ProjectId = "p1" }, NullLoggerFactory.Instance);

    [Fact]
    public async Task A_created_map_file_keeps_plots_readings_and_settings()
    {
        var identifier = await CreateMap("North");
        // FolderRegistry gives folder/p1/North and the factory adds the .hmf extension, so the
        // identifier's Id is the full file path.
        Assert.Equal(Path.Combine(_folder, "p1", "North.hmf"), identifier.Id);

        var plot = new PlotKey(2, 3);
        // The first using block closes the database, so the reads below go through a fresh open of
        // the same file.
        using (var map = (SQLiteMapDatabase)await _factory.OpenMap(identifier))
        {
            await map.SavePlot(new Plot(2, 3));
            await map.SaveTrait(new Trait("Height", DataType.Float));
            // The reserved weight trait is saved before SaveWeightData writes a weight for the
            // plot.
            await map.SaveTrait(ReservedTraits.WeightTrait);
            await map.SavePlotData(12.5, new TraitDataKey("Height", plot));
            await map.SaveWeightData(3.25, plot);
            await map.SaveSetting("Crop", "Wheat");
            await map.SaveRowsPerPlot(4);
        }

        using var reopened = (SQLiteMapDatabase)await _factory.OpenMap(identifier);
        Assert.Equal("North", (await reopened.GetMapInfo()).Name);
        Assert.NotNull(await reopened.GetPlot(plot));
        Assert.Equal(12.5, (await reopened.GetPlotData(new TraitDataKey("Height", plot)))?.DecimalValue);
        Assert.Equal(3.25, await reopened.GetWeightData(plot));
        // Only a weight reading was saved for the plot, and HasAllGrainGageData is expected to
        // report false for that.
        Assert.False(await reopened.HasAllGrainGageData(plot));
        // The converter s => s returns the stored string unchanged.
        Assert.Equal("Wheat", await reopened.GetSetting("Crop", s => s));
        Assert.Equal(4, await reopened.GetRowsPerPlot());
    }

    [Fact]
    public async Task A_plot_with_only_undated_data_has_no_latest_repetitive_id()
    {
        using var map = (SQLiteMapDatabase)await _factory.OpenMap(await CreateMap("North"));
        var plot = new PlotKey(2, 3);
        await map.SaveTrait(new Trait("Height", DataType.Float));
        await map.SavePlotData(12.5, new TraitDataKey("Height", plot));

        // The reading was saved with no repetition, so the latest repetitive id is expected to be
        // RepetitiveId.None.
        Assert.Equal(RepetitiveId.None, await map.GetLatestRepetitiveId(plot));
    }

    [Fact]
    public async Task A_second_map_of_the_same_name_is_refused()
    {
        await CreateMap("North");
        // The second call resolves to the same p1/North.hmf file and is expected to throw
        // DatabaseFileAlreadyExistsException.
        await Assert.ThrowsAsync<DatabaseFileAlreadyExistsException>(() => CreateMap("North"));
    }

    [Fact]
    public async Task Opening_a_missing_map_file_fails()
    {
        // The path sits directly in the test folder, outside any project folder, and no file was
        // created there.
        var missing = new MapProjectIdentifier("Gone", Path.Combine(_folder, "Gone.hmf"));
        // OpenMap itself returns a database for the missing file, and the failure is expected only
        // at Open.
        using var map = (SQLiteMapDatabase)await _factory.OpenMap(missing);
        // The file holds no map information, so opening the map for use fails.
        await Assert.ThrowsAsync<InvalidOperationException>(map.Open);
    }

    /// <summary>
    /// Places each project's files in a folder of its own under the test folder.
    /// </summary>
    private sealed class FolderRegistry(string folder) : IProjectRegistry
    {
        /// <summary>
        /// No cloud projects are offered.
        /// </summary>
        public IReadOnlyList<CloudStorageInfo> CachedCloudProjects => [];

        /// <summary>
        /// The path is folder/projectId/projectName with no extension, for example folder/p1/North.
        /// </summary>
        public Task<FilePath?> GetProjectFilePath(string projectId, string projectName)
            => Task.FromResult<FilePath?>(new FilePath(Path.Combine(folder, projectId, projectName)));

        /// <summary>
        /// This member and the ones below throw NotSupportedException, so a test whose code path
        /// calls any of them fails.
        /// </summary>
        public Task AddOrReplaceStorageInfo(LocalStorageInfo localStorageInfo, bool updateCloud = true) => throw new NotSupportedException();
        public Task RemoveProject(string id) => throw new NotSupportedException();
        public string GetProjectFileName(string projectName) => throw new NotSupportedException();
        public Task<DirectoryPath?> GetProjectDirectory(string projectId) => throw new NotSupportedException();
        public Task<LocalStorageInfo?> FindProject(string projectId) => throw new NotSupportedException();
        public Task<IAsyncEnumerable<LocalStorageInfo>> GetProjects(ProjectListOptions options) => throw new NotSupportedException();
    }
}
