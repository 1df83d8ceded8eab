/*
 * Creates and opens SQLite-backed map storage files. The instance CreateMap asks the project
 * registry for a path from the project id and map name, forces the ".hmf" extension and hands off
 * to the static overload. That overload refuses an existing file, calls Touch on the parent
 * folder, creates the database and writes the map info. It then disposes the database before
 * returning an identifier built from the file's name and full path. OpenMap creates a database
 * from the identifier's Id using the logger factory given to the constructor.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core.IO;
using DorneBex.Data;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Storage.Map.SQLite;

public class SQLiteMapFactory
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IProjectRegistry _projectRegistry;

    public SQLiteMapFactory(IProjectRegistry projectRegistry, ILoggerFactory loggerFactory)
    {
        _projectRegistry = projectRegistry ?? throw new ArgumentNullException(nameof(projectRegistry));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    /// <summary>
    /// Uses the loggerFactory argument, not the one stored by the constructor.
    /// </summary>
    public async Task<MapProjectIdentifier> CreateMap(CreateMapRequest createMapRequest, ILoggerFactory loggerFactory)
    {
        var filePath = await _projectRegistry.GetProjectFilePath(createMapRequest.ProjectId, createMapRequest.MapInfo.Name);
        filePath = filePath.ChangeExtension(".hmf");
        return await CreateMap(createMapRequest, filePath, loggerFactory);
    }

    public static async Task<MapProjectIdentifier> CreateMap(CreateMapRequest createMapRequest, FilePath filePath, ILoggerFactory loggerFactory)
    {
        // Throwing here means an existing map file is never reused or overwritten.
        if (filePath.Exists)
        {
            throw new DatabaseFileAlreadyExistsException($"A project file at {filePath} already exists");
        }

        filePath.Parent.Touch();

        var storage = await SQLiteMapDatabase.Create(new FilePath(filePath), loggerFactory);
        // The finally block disposes the database even if writing the map info throws, so no
        // handle stays open.
        try
        {
            await storage.UpdateMapInfo(createMapRequest.MapInfo);
            return new MapProjectIdentifier(filePath.NameWithoutExtension, filePath.FullPath);
        }
        finally
        {
            storage?.Dispose();
        }
    }

    public async Task<IGeoMapStorage> OpenMap(MapProjectIdentifier projectIdentifier)
    {
        return await SQLiteMapDatabase.Create(projectIdentifier.Id, _loggerFactory);
    }
}
