using DorneBex.Core.IO;
using DorneBex.DataSync;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.Storage;

/// <summary>
///     Convenience  extensions for <see cref="IProjectRegistry"/>
/// </summary>
public static class ProjectRegistryExtensions
{
    /// <summary>
    ///     Convenience extension to <see cref="IProjectRegistry"/>.
    /// </summary>
    /// <param name="projectRegistry">
    ///     Associated instance of <see cref="IProjectRegistry"/> to operate upon.
    /// </param>
    /// <param name="mapProjectIdentifier">
    ///     Identifier of the logical project being removed.
    /// </param>
    public static Task RemoveProject(
        this IProjectRegistry projectRegistry,
        MapProjectIdentifier mapProjectIdentifier)
    {
        // Only the Id of the identifier is passed on; the Name takes no part in removal.
        ArgumentNullException.ThrowIfNull(projectRegistry);

        return projectRegistry.RemoveProject(
            mapProjectIdentifier.Id);
    }

    /// <summary>
    ///     Convenience extension to <see cref="IProjectRegistry"/> to obtain the computed project file path for
    ///     a specific project.
    /// </summary>
    /// <param name="projectRegistry">
    ///     Associated instance of <see cref="IProjectRegistry"/> to operate upon.
    /// </param>
    /// <param name="mapProjectIdentifier">
    /// Identifier of the logical project for which a file path is to be computed.
    /// </param>
    public static Task<FilePath> GetProjectFilePath(
        this IProjectRegistry projectRegistry,
        MapProjectIdentifier mapProjectIdentifier)
    {
        ArgumentNullException.ThrowIfNull(projectRegistry);

        // Unlike the other lookups this one needs both Id and Name, so two identifiers with the
        // same Id but different names can yield different paths.
        return projectRegistry.GetProjectFilePath(
            mapProjectIdentifier.Id,
            mapProjectIdentifier.Name);
    }

    /// <summary>
    ///     Convenience extension to <see cref="IProjectRegistry"/> to obtain the computed project directory for
    ///     a specific project.
    /// </summary>
    /// <param name="projectRegistry">
    ///     Associated instance of <see cref="IProjectRegistry"/> to operate upon.
    /// </param>
    /// <param name="mapProjectIdentifier">
    /// Identifier of the logical project for which a project directory is to be computed.
    /// </param>
    public static Task<DirectoryPath> GetProjectDirectory(
        this IProjectRegistry projectRegistry,
        MapProjectIdentifier mapProjectIdentifier)
    {
        ArgumentNullException.ThrowIfNull(projectRegistry);

        // Keyed by Id alone, so renaming a project does not change its directory.
        return projectRegistry.GetProjectDirectory(
            mapProjectIdentifier.Id);
    }

    /// <summary>
    ///     Convenience extension to <see cref="IProjectRegistry"/> to obtain the computed project file name for
    ///     a specific project.
    /// </summary>
    /// <param name="projectRegistry">
    ///     Associated instance of <see cref="IProjectRegistry"/> to operate upon.
    /// </param>
    /// <param name="mapProjectIdentifier">
    /// Identifier of the logical project for which a file name is to be computed.
    /// </param>
    public static string GetProjectFileName(
        this IProjectRegistry projectRegistry,
        MapProjectIdentifier mapProjectIdentifier)
    {
        ArgumentNullException.ThrowIfNull(projectRegistry);

        // Synchronous and based on Name alone; the Id is not consulted.
        return projectRegistry.GetProjectFileName(
            mapProjectIdentifier.Name);
    }

    /// <summary>
    ///     Convenience extension to <see cref="IProjectRegistry"/> to find a project.
    /// </summary>
    /// <param name="projectRegistry">
    ///     Associated instance of <see cref="IProjectRegistry"/> to operate upon.
    /// </param>
    /// <param name="mapProjectIdentifier">
    /// Identifier of the logical project for which the resource is to be located.
    /// </param>
    public static Task<LocalStorageInfo?> FindProject(
        this IProjectRegistry projectRegistry,
        MapProjectIdentifier mapProjectIdentifier)
    {
        ArgumentNullException.ThrowIfNull(projectRegistry);

        // Keyed by Id; the returned task may complete with null when the registry has no entry.
        return projectRegistry.FindProject(
            mapProjectIdentifier.Id);
    }
}
