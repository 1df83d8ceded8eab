/*
 * Checks that SafeDeleteProject, given a map file lying directly in the maps folder, deletes only
 * that file and leaves a map in a subfolder in place. Each test gets its own temporary folder,
 * created in a field initializer, handed to TestPaths, and removed recursively in Dispose.
 */
using DorneBex.Core.IO;
using DorneBex.DataSync;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.Storage.DataSync.Tests;

/// <summary>
/// Deleting a map project's files from the maps folders.
/// </summary>
public sealed class StorageInfoExtensionsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("delete").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task A_map_file_lying_directly_in_the_maps_folder_is_deleted_alone()
    {
        var paths = new TestPaths(_folder);
        var maps = paths.Current.GetSpecialPath(MirusPaths.SpecialPath.Maps);
        var loose = maps.CombineWithFilePath("Loose.hmdb");
        // Touch has to create the Other folder here, because File.WriteAllText below does not
        // create missing folders.
        var other = maps.Combine("Other").Touch().CombineWithFilePath("Other.hmdb");
        File.WriteAllText(loose, "");
        File.WriteAllText(other, "");

        await new MapProjectIdentifier("Loose", "p-Loose").SafeDeleteProject(loose, paths);

        Assert.False(loose.Exists);
        Assert.True(other.Exists);
    }
}
