/*
 * Builds template record types: ToForm maps a RecordTypeInfo to a RecordType, and two
 * List<UintaData> subclasses each create a fixed set of reserved record types in their
 * constructors. Each type goes through InitReserved with the list itself as the container, so the
 * list holds the same reserved copies the properties expose.
 */
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Template;

namespace DorneBex.DataSync.Model;

/// <summary>
/// Extensions to the ReservedDatabase used for creating template record types and traits
/// </summary>
public static class ReservedRecordTypes
{
    public static RecordType ToForm(this RecordTypeInfo recordTypeInfo)
        => new RecordType(recordTypeInfo.Name, recordTypeInfo.Style, id: recordTypeInfo.Id) 
            { GroupParentId = recordTypeInfo.GroupParentId, SubsectionParentId = recordTypeInfo.SubsectionParentId };
    public class DefaultGisRecordTypes : List<UintaData>
    {
        public DefaultGisRecordTypes()
        {
            // The reserved id given here becomes ReservedName; InitReserved returns the updated
            // copy, and that copy is what the property keeps.
            Point = new RecordType("Point", 4, "#e53935")
            {
                MetaData = new RecordTypeMetaData { StyleOverrideable = true }
            }.InitReserved(this, "Point", true);
            Line = new RecordType("Line", 0x48, "#1E88E5")
            {
                MetaData = new RecordTypeMetaData { StyleOverrideable = true }
            }.InitReserved(this, "Line", true);
            // ReservedName is also set in the initializer; it equals the reservedId, so
            // InitReserved accepts it, while a different value would throw.
            Area = new RecordType("Area", 0x49, "#A8C914")
            {
                MetaData = new RecordTypeMetaData { StyleOverrideable = true },
                ReservedName = "Area"
            }.InitReserved(this, "Area", true);
        }

        public RecordType Point { get; }
        public RecordType Line { get; }
        public RecordType Area { get; }
    }
    public class BasicRelationshipRecordTypes : List<UintaData>
    {
        public BasicRelationshipRecordTypes()
        {
            // useCurrentUser is omitted here and takes its default of true.
            Job = new RecordType("Job", new StyleMetaData(128213, "#FF5722"))
            {
                MetaData = new RecordTypeMetaData
                {
                    Workspace = WorkspaceType.Map,
                    StyleOverrideable = true
                }
            }.InitReserved(this, "Job");
            // The reserved id "Features" differs from the display name "Feature".
            Features = new RecordType("Feature", 583, "#00BCD4")
            { 
                MetaData = new RecordTypeMetaData() { StyleOverrideable = true } 
            }.InitReserved(this, "Features");
            // Point, Line and Area are grouped under Features through its Id, so Features must be
            // created first.
            Point = new RecordType("Point", 583, "#c62828")
                { GroupParentId = Features.Id }
                .InitReserved(this, "Point");
            Line = new RecordType("Line", 80, "#1565C0")
                { GroupParentId = Features.Id }
                .InitReserved(this, "Line");
            Area = new RecordType("Area", 73, "#C0CA33")
                { GroupParentId = Features.Id }
                .InitReserved(this, "Area");
        }
        public RecordType Job { get; }
        public RecordType Features { get; }
        public RecordType Point { get; }
        public RecordType Line { get; }
        public RecordType Area { get; }
    }
}
