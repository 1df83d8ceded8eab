/*
 * Reads and writes the active map and sub-map names by fixed column positions 0 and 1 in the
 * one-row Active table kept by SqlCeSystemDatabase; SetActiveMap writes both names together.
 */
using ELBELIA.Alta.Map;
using DorneBex.Data;
using DorneBex.Data.SqlCe;
using System.Data;

namespace ELBELIA.Alta.Storage.System.SqlCe;

public class SystemActiveTable
{
    public static readonly string TableName = "Active";
    private const int ActiveMapNameOrdinal = 0;
    private const int ActiveSubMapNameOrdinal = 1;

    public string GetActiveMapName(IDataRecord record)
    {
        return DbDataHandler.GetString(ActiveMapNameOrdinal, record);
    }

    public string GetActiveSubMapName(IDataRecord record)
    {
        return DbDataHandler.GetString(ActiveSubMapNameOrdinal, record);
    }

    public void SetActiveMap(ISettableRecord record, string mapName, string subMapName)
    {
        record.SetString(ActiveMapNameOrdinal, mapName);
        record.SetString(ActiveSubMapNameOrdinal, subMapName);
    }
}
