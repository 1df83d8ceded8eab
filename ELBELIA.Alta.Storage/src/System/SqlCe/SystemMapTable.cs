/*
 * Converts between a Map table row and SystemMapInfo using fixed column positions: name 0,
 * creation date 1, description 2, path 3. On read the path column becomes the second part of the
 * identifier; on write it is filled from the mapFilePath argument, so those two must stay paired.
 */
using ELBELIA.Alta.Map;
using DorneBex.Data;
using DorneBex.Data.SqlCe;
using System.Data;

namespace ELBELIA.Alta.Storage.System.SqlCe;

public class SystemMapTable
{
    public static readonly string PrimaryKey = "PK_Map_Name";
    public static readonly string TableName = "Map";

    private const int CreationDateOrdinal = 1;
    private const int DescriptionOrdinal = 2;
    private const int NameOrdinal = 0;
    private const int PathOrdinal = 3;

    public SystemMapInfo ConvertRecord(IDataRecord record)
    {
        if (record == null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        string name = DbDataHandler.GetString(NameOrdinal, record);
        DateTime creationDate = DbDataHandler.GetDateTime(CreationDateOrdinal, record);
        string description = DbDataHandler.GetString(DescriptionOrdinal, record);
        string filePath = DbDataHandler.GetString(PathOrdinal, record);

        return new SystemMapInfo(new MapProjectIdentifier(name, filePath), (MapDescription)description, (MapCreationDate)creationDate);
    }

    public void FillRecord(ISettableRecord record, SystemMapInfo mapInfo, string mapFilePath)
    {
        if (record == null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        if (mapInfo == null)
        {
            throw new ArgumentNullException(nameof(mapInfo));
        }

        // A missing creation date is replaced by the current local time. All checks run before any
        // column is set, so an invalid date throws StorageException and leaves the record
        // unchanged.
        DateTime creationDate = mapInfo.CreationDate ?? DateTime.Now;

        // truncate it for SqlCE
        creationDate = creationDate.ToNearestSecond(MidpointRounding.ToZero);
        if (!DbDataHandler.IsValidDateTime(creationDate))
        {
            throw new StorageException("The creation date for the map is not valid.");
        }

        record.SetString(NameOrdinal, mapInfo.ProjectIdentifier.Name);
        // A null description is stored as an empty string.
        record.SetString(DescriptionOrdinal, mapInfo.Description ?? string.Empty);
        record.SetString(PathOrdinal, mapFilePath);
        record.SetDateTime(CreationDateOrdinal, creationDate);
    }
}
