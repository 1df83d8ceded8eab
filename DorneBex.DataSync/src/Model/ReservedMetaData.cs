/*
 * Defines reserved metadata keys and extension helpers that set a style icon per geometry type,
 * store recurrence data in a record's custom metadata and set a record type's default workspace.
 * The MutableRecord overloads round-trip through the immutable Record: they convert, apply the
 * Record helper, then copy the resulting custom metadata back onto the mutable record's MetaData.
 */
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Model.MetaData;
using MetaTags = DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;

namespace DorneBex.DataSync.Model;

public static class ReservedMetaData
{
    #region Reserved keys
    /// <summary>
    /// Key used to store the icon index to use
    /// </summary>
    public const string IconKey = "ico";

    /// <summary>
    /// Projection definition
    /// </summary>
    public const string ShpProjection = ".prj";

    /// <summary>
    /// Recurrance definition for a record type trait. Not used.
    /// </summary>
    public const string RecurrancePattern = "recur_pattern";

    /// <summary>
    /// Recurrance ending date. Stored on recorded record
    /// </summary>
    public const string RecurranceEnd = "recur_end";
    
    /// <summary>
    /// ID of trait used as a recurrance source
    /// </summary>
    public const string RecurrenceSourceId = "recur_src";

    #endregion

    #region Styles
    /// <summary>
    /// Get a style including an icon suitable for the geometry type
    /// </summary>
    public static MetaTags.StyleMetaData UpdateIconForGeometry(this MetaTags.StyleMetaData styleMetaData, GeoSpatialValueTypes geometryType)
    {
        // Only Icon changes in the copy; Default, Point and any unlisted geometry share one icon
        // index.
        var meta = styleMetaData with { Icon = geometryType switch
        {
            GeoSpatialValueTypes.Default => 37,
            GeoSpatialValueTypes.Point => 37,
            GeoSpatialValueTypes.Line => 0x48,
            GeoSpatialValueTypes.Polygon => 0x49,
            GeoSpatialValueTypes.MultiGeometry => 0xa6,
            GeoSpatialValueTypes.Grid => 0xcc,
            _ => 37,
        } };
        return meta;
    }

    #endregion

    #region Recurrance Meta
    /// <summary>
    /// Stores the end date under the recur_end key and returns the record produced by
    /// WithCustomMetaData; the result must be kept for the change to take effect.
    /// </summary>
    public static Record AddRecurranceEnd(this Record record, DateTime? endDate)
        => record.WithCustomMetaData(ReservedMetaData.RecurranceEnd, endDate);
    public static DateTime? GetRecurranceEnd(this Record record)
        => record.GetCustomMetaData<DateTime?>(ReservedMetaData.RecurranceEnd);
    public static void AddRecurranceEnd(this Mutable.MutableRecord record, DateTime? endDate)
    {
        var newRecord = record.ToImmutableObject().WithCustomMetaData(ReservedMetaData.RecurranceEnd, endDate);
        // The converted record's metadata is reused with its CustomMetaData, or an empty
        // RecordMetaData when it had none, and assigned back onto the mutable record.
        record.MetaData = (newRecord.MetaData ?? new MetaTags.RecordMetaData()) with { CustomMetaData = newRecord.MetaData?.CustomMetaData };
    }
    public static DateTime? GetRecurranceEnd(this Mutable.MutableRecord record)
        => record.ToImmutableObject().GetCustomMetaData<DateTime?>(ReservedMetaData.RecurranceEnd);

    /// <summary>
    /// Stores the id of the source trait data under recur_src, not the object.
    /// </summary>
    public static Record AddRecurranceSource(this Record record, DateTimeTraitData source)
        => record.WithCustomMetaData(ReservedMetaData.RecurrenceSourceId, source.Id);

    public static void AddRecurranceSource(this Mutable.MutableRecord editRecord, DateTimeTraitData source)
    {
        var newRecord = editRecord.ToImmutableObject().AddRecurranceSource(source);
        editRecord.MetaData = (newRecord.MetaData ?? new MetaTags.RecordMetaData()) with { CustomMetaData = newRecord.MetaData?.CustomMetaData };
    }
    #endregion

    /// <summary>
    /// Replaces only Workspace, creating empty metadata when the record type has none; a null type
    /// clears the workspace.
    /// </summary>
    public static RecordType AddDefaultWorkspace(this RecordType recordType, MetaTags.WorkspaceType? type)
    {
        recordType = recordType with { MetaData = (recordType.MetaData ?? new()) with { Workspace = type } };
        return recordType;
    }
}
