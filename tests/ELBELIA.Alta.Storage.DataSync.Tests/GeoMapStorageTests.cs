/*
 * Integration tests that create real DataSync map files through GeoMapStorage.CreateLocal in a
 * temporary folder owned by each test-class instance. Dispose deletes that folder. The tests cover
 * writing and reopening trait data, ordering plots by harvest sequence, and a cancelled save.
 * Tokens supplies fixed token strings and a loopback backend URI to every map made here.
 */
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using Microsoft.Extensions.Logging.Abstractions;
using Trait = ELBELIA.Alta.Map.Trait;
using DataType = ELBELIA.Alta.Map.DataType;

namespace ELBELIA.Alta.Storage.DataSync.Tests;

/// <summary>
/// A DataSync map file (.hmdb) made and opened through GeoMapStorage.
/// </summary>
public sealed class GeoMapStorageTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("hmdb").FullName;
    private readonly ProjectUser _user = new("user1", "User", "user@example.org", Role.Owner);

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// A cloud map's storage info; its sync service (on this machine) is never called here.
    /// </summary>
    private LocalStorageInfo CloudMap(string name) =>
        new(name, "sub1", "p-" + name, false, Path.Combine(_folder, name + ".hmdb"), _user.Id, "#888B8D", 249, "/", Tokens.Instance.BackendUri);

    [Fact]
    public async Task A_plots_trait_data_is_written_read_back_and_queued_for_sync()
    {
        var plot = new PlotKey(2, 3);
        var info = CloudMap("North");
        using (var map = await GeoMapStorage.CreateLocal(info, _user, Tokens.Instance, NullLoggerFactory.Instance))
        {
            await map.SavePlot(new Plot(plot));
            // The pending count is sampled after the plot save, so the later comparison reflects
            // only the trait and data writes.
            var queued = map.PendingPushOperations;

            await map.SaveTrait(new Trait("Height", DataType.Float));
            await map.SavePlotData(12.5, new TraitDataKey("Height", plot));
            // A cycle-1 value is stored next to the plot-level value, and the reads check that
            // neither overwrites the other.
            await map.SaveCycleData(4.0, new TraitDataKey("Height", plot), 1);

            Assert.Equal(12.5, (await map.GetPlotData(new TraitDataKey("Height", plot)))?.DecimalValue);
            Assert.Equal(4.0, (await map.GetCycleData(new TraitDataKey("Height", plot), 1))?.DecimalValue);
            Assert.True(map.HasPendingPushData);
            Assert.True(map.PendingPushOperations > queued);
        }

        // The using block has already disposed the first map, so Open reads back what was written
        // to the file.
        using var reopened = await GeoMapStorage.Open(info, _user, Tokens.Instance, NullLoggerFactory.Instance);
        Assert.Equal(12.5, (await reopened.GetPlotData(new TraitDataKey("Height", plot)))?.DecimalValue);
        Assert.Contains(await reopened.GetAllTraits(), t => t.Name == "Height");
    }

    [Fact]
    public async Task Plots_come_back_in_their_harvest_sequence()
    {
        using var map = await GeoMapStorage.CreateLocal(CloudMap("South"), _user, Tokens.Instance, NullLoggerFactory.Instance);
        // Only first and second get harvest sequence numbers, in that order, so (3, 1) must come
        // before (1, 2) whatever their range and row. The plot that has only data is expected
        // after them.
        PlotKey first = new(3, 1), second = new(1, 2), unharvested = new(2, 2);
        await map.SavePlotData(1.5, new TraitDataKey("Height", unharvested));
        await map.SetSequenceNumber(first, NavigationOrder.Harvest, RepetitiveId.None);
        await map.SetSequenceNumber(second, NavigationOrder.Harvest, RepetitiveId.None);

        Assert.Equal([first, second, unharvested], await map.GetPlotsInSequenceOrder(NavigationOrder.Harvest));
    }

    [Fact]
    public async Task A_cancelled_plot_save_writes_no_plot()
    {
        using var map = await GeoMapStorage.CreateLocal(CloudMap("West"), _user, Tokens.Instance, NullLoggerFactory.Instance);

        // The token is already cancelled. The save must throw and leave no plot at (1, 1).
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => map.SaveAsync([new Plot(new PlotKey(1, 1))], new CancellationToken(true)));
        Assert.Null(await map.GetPlot(new PlotKey(1, 1)));
    }
}

/// <summary>
/// Tokens for a sync service on this machine.
/// </summary>
internal sealed class Tokens : IAuthorizationTokenProvider
{
    public static readonly Tokens Instance = new();
    /// <summary>
    /// CloudMap passes this URI as each cloud map's backend address.
    /// </summary>
    public Uri BackendUri { get; } = new("http://127.0.0.1:9/");
    public Task<string> GetLicensedToken(ResilienceOptions? options = null) => Task.FromResult("test-token");
    public Task<string> GetUnlicensedToken() => Task.FromResult("test-token");
    public void MarkLicenseTokenAsStale() { }
}
