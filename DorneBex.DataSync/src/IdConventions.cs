using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Helpers;
using System;
using System.Linq;

namespace DorneBex.DataSync;

/// <summary>
/// Builds and splits the string ids that tie records and traits to sqlite rows; the parse methods
/// assume ids built by the Get methods here.
/// </summary>
internal static class IdConventions
{
    public const string ViewTablePostFix = "_view";
    public const string NameColumn = "name";

    /// <summary>
    /// Returns a name that will identify a ExtendedRecordTable in sqlite
    /// </summary>
    /// <param name="recordType"></param>
    /// <returns></returns>
    public static string GetExtendedRecordTableName(this RecordType recordType) =>
        "uinta_" + recordType.Id.ToLowerInvariant().Replace(" ", "_").Replace("-", "_");

    /// <summary>
    /// Returns the view table name for the ExtendedRecordTable
    /// </summary>
    /// <param name="recordType"></param>
    /// <returns></returns>
    public static string GetExtendedRecordViewTableName(this RecordType recordType) =>
        GetExtendedRecordTableName(recordType) + ViewTablePostFix;

    /// <summary>
    /// Example: type "Tree" with row 42 gives "Tree_42".
    /// </summary>
    public static string GetRecordId(RecordType recordType, long rowId)
        => GetRecordId(recordType.Id, rowId);

    public static string GetRecordId(string recordTypeId, long rowId)
        => $"{recordTypeId}_{rowId}";

    public static long GetRowIdFromRecord(this Record record)
        => GetRowIdFromRecordId(record.Id);

    /// <summary>
    /// Splits at the last underscore, so type ids that contain underscores still parse:
    /// "Big_Tree_42" gives 42. Throws FormatException when there is no underscore, and long.Parse
    /// throws when the tail is not a number.
    /// </summary>
    public static long GetRowIdFromRecordId(this string recordId)
    {
        var i = recordId.LastIndexOf('_');
        if (i < 0)
        {
            throw new FormatException($"Record id: {recordId} is not following the convention of ending with an underscore and the row ID");
        }

        return long.Parse(recordId.Substring(i + 1));
    }

    /// <summary>
    /// Mirrors GetRowIdFromRecordId: "Big_Tree_42" gives "Big_Tree".
    /// </summary>
    public static string GetRecordTypeIdFromRecordId(this string recordId)
    {
        var i = recordId.LastIndexOf('_');
        if (i < 0)
        {
            throw new FormatException($"Record id: {recordId} is not following the convention of ending with an underscore and the row ID");
        }

        return recordId.Substring(0, i);
    }

    /// <summary>
    /// Returns a trait data id
    /// </summary>
    /// <param name="recordId"></param>
    /// <param name="recordTypeId"></param>
    /// <returns></returns>
    public static string GetTraitDataId(string recordId, string recordTypeId)
        => $"{recordId}/{recordTypeId}";

    public static string GetTraitDataId(this string recordId, RecordTypeTrait recordTypeTrait)
        => GetTraitDataId(recordId, recordTypeTrait.Id);

    /// <summary>
    /// Takes the text before the first slash. When there is no slash IndexOf returns -1 and the
    /// range throws, so only ids from GetTraitDataId should be passed in.
    /// </summary>
    public static string GetRecordIdFromTraitDataId(string traitDataId)
    {
        var i = traitDataId.IndexOf('/');
        return traitDataId[..i];
    }

    /// <summary>
    /// gets the id of the trait from the column name and data type representation
    /// </summary>
    public static string GetTraitId(this GenericSqliteDataStorage.ColumnInfo column)
        => $"{column.Name}_{column.Type}".NormalizeId();

    /// <summary>
    /// Returns the trait id that includes the name and type of the trait
    /// </summary>
    public static string GetTraitId(Trait trait)
        => $"{JsonSerializeHelper.NormalizeId(trait.Name, false, true) ?? trait.ReservedName ?? trait.Id}_{trait.ToSqliteDataType()}";

    /// <summary>
    /// An export name wins over every other rule. Inactive traits use the name-and-type id in place
    /// of Id before the type suffix is removed.
    /// </summary>
    public static string ToColumnName(this Trait trait)
    {
        if (!string.IsNullOrWhiteSpace(trait.MetaData?.ExportName))
            return trait.MetaData.ExportName;

        var datatype = trait.ToSqliteDataType();

        var traitId = trait.Id;

        if (!trait.IsActive)
            traitId = IdConventions.GetTraitId(trait);

        return ToColumnName(traitId, datatype);
    }

    /// <summary>
    /// Removes every occurrence of "_" plus the type name, not only a trailing one: "depth_REAL"
    /// with "REAL" gives "depth".
    /// </summary>
    public static string ToColumnName(string traitId, string dataTypeName)
    {
        return traitId.Replace("_" + dataTypeName, string.Empty);
    }
}
