/*
 * Tests the DataSync system storage and the synchronizable map factory against one project
 * registry kept in a fresh temporary folder, with the account and cloud managers taken from
 * Nothing.Of. The constructor hands that single registry to both the system storage and the
 * factory, so a map registered through AddMap is seen by both. AddMap writes the map file first
 * and registers it afterwards, and the tests then list, open and read that map through the system
 * storage and the factory. Dispose releases the system storage and then deletes the folder with
 * everything the tests wrote.
 */
using DorneBex.Core.IO;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.Licensing.Subscription.Interfaces;
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using Microsoft.Extensions.Logging.Abstractions;
using Trait = ELBELIA.Alta.Map.Trait;
using DataType = ELBELIA.Alta.Map.DataType;

namespace ELBELIA.Alta.Storage.DataSync.Tests;

/// <summary>
/// The DataSync system storage and map factory over the program's project registry, with no
/// account signed in.
/// </summary>
public sealed class SystemStorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder and
    /// its own registry.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("system").FullName;
    private readonly TestPaths _paths;
    private readonly ProjectRegistry _registry;
    private readonly DataSyncSystemStorage _system;
    private readonly SynchronizableMapStorageFactory _factory;

    public SystemStorageTests()
    {
        _paths = new TestPaths(_folder);
        var accounts = Nothing.Of<IAccountManager>();
        var cloud = Nothing.Of<ICloudProjectManager>();
        _registry = new ProjectRegistry(_paths.Current, accounts, cloud, NullLogger<ProjectRegistry>.Instance);
        _system = new DataSyncSystemStorage(_registry, _paths, NullLoggerFactory.Instance);
        _factory = new SynchronizableMapStorageFactory(accounts, Tokens.Instance, cloud, _registry, NullLoggerFactory.Instance);
    }

    public void Dispose()
    {
        // The system storage is disposed first, and only then is the folder removed recursively.
        _system.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Makes and registers a local map file the way the factory's CreateMap does.
    /// </summary>
    private async Task<MapProjectIdentifier> AddMap(string name)
    {
        var user = ProjectUser.LocalUser;
        // The registry picks the file path from the project id ("p-North" for "North"), and the
        // same id goes into the storage info below.
        var path = await _registry.GetProjectFilePath("p-" + name, name);
        // The null-forgiving operator assumes the registry returned a path, and the parent folder
        // is touched before the map file is created in it.
        path!.Parent.Touch();
        var info = new LocalStorageInfo(name, string.Empty, "p-" + name, true, path, user.Id, "#888B8D", 249, "/");
        // The using block closes the map before the registry entry is added, so the file holds its
        // map information when it is registered.
        using (var map = await GeoMapStorage.CreateLocal(info, user, Tokens.Instance, NullLoggerFactory.Instance))
            await map.UpdateMapInfo(new MapInfo(name, new MapSize(4, 6), new PlotPosition(1, 1)));
        await _registry.AddOrReplaceStorageInfo(info, false);
        // The returned identifier is what the tests compare against and pass to SetMap, GetMap and
        // OpenMap.
        return info.ToMapProjectIdentifier();
    }

    [Fact]
    public async Task Maps_and_traits_added_are_listed_back_and_a_map_is_made_current()
    {
        var north = await AddMap("North");
        await _system.SaveTrait(new Trait("Height", DataType.Float));

        // Exactly one map is listed, and it is the one AddMap registered.
        Assert.Equal(north, Assert.Single(await _system.GetAllMaps()).ProjectIdentifier);
        Assert.Equal(DataType.Float, (await _system.GetTrait("Height"))?.DataType);
        Assert.Equal("Height", Assert.Single(await _system.GetAllTraits()).Name);

        var changed = false;
        // The handler only records that the event fired, and the assertion after SetCurrentMap
        // checks it did.
        _system.CurrentMapChanged += (_, _) => changed = true;
        await _system.SetCurrentMap(north, default!);
        Assert.True(changed);

        using var map = await _factory.OpenMap(new OpenMapRequest(north));
        // The opened map is cast to ICloudMapStorage and paired with the system storage's record
        // of the same identifier.
        using var access = await CloudMapStorageAccess.Create((ICloudMapStorage)map, await _system.GetMap(north));
        Assert.Equal(new MapSize(4, 6), (await access.Storage.GetMapInfo()).MapSize);
    }

    [Fact]
    public async Task A_trait_saved_handler_reads_the_saved_trait_back()
    {
        Task<Trait?>? readBack = null;
        // The handler starts the read inside the event, so the result shows what GetTrait returns
        // at the moment TraitSaved is raised.
        _system.TraitSaved += (_, _) => readBack = _system.GetTrait("Height");

        await _system.SaveTrait(new Trait("Height", DataType.Float));

        // readBack is set only if the handler ran, so a missing event fails here.
        Assert.Equal(DataType.Float, (await readBack!)?.DataType);
    }

    [Fact]
    public async Task Opening_a_map_the_registry_does_not_hold_fails()
    {
        // The identifier was never added to the registry, and OpenMap is expected to refuse it
        // with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _factory.OpenMap(new OpenMapRequest(new MapProjectIdentifier("Gone", "p-Gone"))));
    }
}
