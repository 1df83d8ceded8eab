/*
 * Exercises the system database through SqlCeSystemFactory: CreateSystemData makes a new file,
 * OpenSystemData opens an existing one, and the returned object saves, reads and deletes maps and
 * traits and records the current map. In the first test, data written through one instance is read
 * back through a second instance opened on the same file, so values must survive closing it. Two
 * tests build older schemas from the bundled scripts with SqlCeDatabaseCreator and expect opening
 * to raise them to schema 1.4. Each test works in its own temporary folder, deleted recursively in
 * Dispose.
 */
using DorneBex.Data.SqlCe;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Properties;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.Storage.System.SqlCe;
using System.Text.RegularExpressions;

namespace ELBELIA.Alta.Storage.Tests;

/// <summary>
/// The system database of known maps, traits and the active map, on the SQLite-backed SqlCe replacement.
/// </summary>
public sealed class SqlCeSystemDatabaseTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("system").FullName;

    private string SystemFile => Path.Combine(_folder, "system.dat");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task A_new_system_database_keeps_maps_traits_and_the_active_map()
    {
        // The using block closes this first instance before the file is opened again.
        using (var db = new SqlCeSystemFactory().CreateSystemData(SystemFile))
        {
            var created = new DateTime(2024, 5, 1, 8, 30, 15);
            await db.SaveMap(new SystemMapInfo(new MapProjectIdentifier("North", @"C:\maps\North.hmf"), (MapDescription)"Wheat", (MapCreationDate)created));
            await db.SaveTrait(new Trait("Height", "Plant height", DataType.Float) { Description = "cm", DefaultValue = 12.5f, Repetitive = true });
            // The current map is given a different second identifier part than the saved map; only
            // the Name and sub-map read back are checked.
            await db.SetCurrentMap(new MapProjectIdentifier("North", "North"), (SubMapIdentifier?)"Block A");
        }

        using var reopened = new SqlCeSystemFactory().OpenSystemData(SystemFile);
        var map = Assert.Single(await reopened.GetAllMaps());
        Assert.Equal(new MapProjectIdentifier("North", @"C:\maps\North.hmf"), map.ProjectIdentifier);
        Assert.Equal("Wheat", map.Description?.Value);
        Assert.Equal(new DateTime(2024, 5, 1, 8, 30, 15), map.CreationDate?.Value);

        var trait = Assert.Single(await reopened.GetAllTraits());
        // DefaultValue is compared as a float, the type it was saved with.
        Assert.Equal(("Height", "Plant height", DataType.Float, 12.5f, true), (trait.Name, trait.DisplayName, trait.DataType, trait.DefaultValue, trait.Repetitive));

        var active = await reopened.GetActiveMapInfo();
        Assert.Equal("North", active?.MapIdentifier?.Name);
        Assert.Equal("Block A", (string?)active?.SubMapIdentifier);
    }

    [Fact]
    public async Task Saving_a_known_map_name_again_updates_it_and_deleting_the_active_map_clears_it()
    {
        using var db = new SqlCeSystemFactory().CreateSystemData(SystemFile);
        await db.SaveMap(new SystemMapInfo(new MapProjectIdentifier("North", "a.hmf"), (MapDescription)"first"));
        // This save differs from the first only in the case of its name and in its second part,
        // yet it replaces the first map: one map remains, carrying the later description.
        await db.SaveMap(new SystemMapInfo(new MapProjectIdentifier("north", "b.hmf"), (MapDescription)"second"));
        var map = Assert.Single(await db.GetAllMaps());
        Assert.Equal("second", map.Description?.Value);

        await db.SetCurrentMap(map.ProjectIdentifier, SubMapIdentifier.None);
        // Deleting the map that was made current must also clear the active-map record, so
        // GetActiveMapInfo returns null.
        await db.DeleteMap(map.ProjectIdentifier);
        Assert.Empty(await db.GetAllMaps());
        Assert.Null(await db.GetActiveMapInfo());
    }

    [Fact]
    public async Task An_old_version_1_0_database_is_brought_up_to_the_current_schema_when_opened()
    {
        // Regex.Split on GO breaks the 1.0 script into separate statements for CreateDatabase.
        new SqlCeDatabaseCreator().CreateDatabase(SystemFile, Regex.Split(DatabaseResource.System1_0, "GO"));

        using var db = new SqlCeSystemFactory().OpenSystemData(SystemFile);
        // Saving and reading back Hidden and CollectPostPlot shows that the raised schema stores
        // both fields.
        await db.SaveTrait(new Trait("Moisture", DataType.Float) { Hidden = true, CollectPostPlot = true });

        var trait = await db.GetTrait("Moisture");
        Assert.True(trait is { Hidden: true, CollectPostPlot: true });
        Assert.Equal(new DorneBex.Data.Schema.SchemaVersion(1, 4), db.GetSchemaVersion());
    }

    [Fact]
    public async Task A_version_1_2_database_whose_trait_table_has_a_display_name_is_brought_up_to_date()
    {
        // The 1.0 to 1.2 scripts are split on GO, and blank pieces are dropped before the extra
        // statements are appended.
        var scripts = new[] { DatabaseResource.System1_0, DatabaseResource.System1_1, DatabaseResource.System1_2 }
            .SelectMany(s => Regex.Split(s, "GO")).Where(q => !string.IsNullOrWhiteSpace(q)).ToList();
        // These three statements add a DisplayName column to Trait and record version 1.2 in a
        // SchemaVersion table, so the upgrade starts from 1.2 with that column already present.
        scripts.Add("ALTER TABLE [Trait] ADD [DisplayName] nvarchar(50) NULL");
        scripts.Add("CREATE TABLE [SchemaVersion] ([Name] nvarchar(50) NOT NULL PRIMARY KEY, [Version] nvarchar(20) NULL)");
        scripts.Add("INSERT INTO [SchemaVersion] ([Name], [Version]) VALUES ('ProjectVersion', '1.2')");
        new SqlCeDatabaseCreator().CreateDatabase(SystemFile, scripts);

        using var db = new SqlCeSystemFactory().OpenSystemData(SystemFile);
        await db.SaveTrait(new Trait("Moisture", "Grain moisture", DataType.Float));

        Assert.Equal("Grain moisture", (await db.GetTrait("Moisture"))?.DisplayName);
        Assert.Equal(new DorneBex.Data.Schema.SchemaVersion(1, 4), db.GetSchemaVersion());
    }

    [Fact]
    public void Opening_a_missing_system_database_fails()
    {
        // A missing file must throw DatabaseFileNotFoundException and must not be created as a
        // side effect.
        Assert.Throws<DorneBex.Data.DatabaseFileNotFoundException>(() => new SqlCeSystemFactory().OpenSystemData(SystemFile));
        Assert.False(File.Exists(SystemFile));
    }
}
