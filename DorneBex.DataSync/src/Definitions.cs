using System.Runtime.Serialization;

namespace DorneBex.DataSync;

/// <summary>
/// The entity types throughout the DataSync backend
/// </summary>
public enum UintaDataType
{
    /// <summary>
    /// The EnumMember values are the names the entities have in the backend. The C# names differ,
    /// for example RecordType is stored as "note_type" and Record as "note".
    /// </summary>
    [EnumMember(Value = "undefined")]
    Undefined,
    [EnumMember(Value = "project_user")]
    ProjectUser,
    [EnumMember(Value = "note_type")]
    RecordType,
    [EnumMember(Value = "trait")]
    Trait,
    [EnumMember(Value = "note_type_trait")]
    RecordTypeTrait,
    [EnumMember(Value = "template_data")]
    TemplateData,
    [EnumMember(Value = "note")]
    Record,
    [EnumMember(Value = "note_link")]
    Link,
    [EnumMember(Value = "setting")]
    Setting,
    [EnumMember(Value = "attachment")]
    Attachment,
    /// <summary>
    /// TraitData serializes to an empty string, so text read back from storage cannot tell it apart
    /// from an empty value.
    /// </summary>
    [EnumMember(Value = "")]
    TraitData,
    [EnumMember(Value = "meta_data")]
    MetaData
}

/// <summary>
/// Choices for sorting when fetching multiple objects. Not all fetch operations support sorting.
/// </summary>
public enum SortOption
{
    /// <summary>
    /// Sorts objects by their display name.
    /// </summary>
    Name,
    /// <summary>
    /// Sorts objects by the dateTime they were created.
    /// </summary>
    Created,
    /// <summary>
    /// Sorts objects by the dateTime they were last modified.
    /// </summary>
    Updated,
    /// <summary>
    /// Sorts objects by primary record date. Creates a descendingly sorted list of all records that optionally contain a record
    /// of the provided recordType. Also contains secondary sorting logic, placing individually dated records before date ranges. 
    /// Should only be nessesary for SortOption.RecordDate. Any structure of RecordTypes in the RecordHierarchy is acceptable.
    /// Leaving ParentRecordType null or passing in an empty list will return a list of all records regardless of record definition.
    /// </summary>
    RecordDate
}

/// <summary>
/// Identifies the storage backend. Unknown is -1, so the zero value is Default and never Unknown.
/// </summary>
public enum StorageType
{
    Unknown = -1,
    Default = 0,
    UintaV1,
    GeoPackage,
    GenericSqlite,
    /// <summary>A sync project whose operations queue has the AppKit layout.</summary>
    AppKit,
    /// <summary>A sync project made by DataStorage.</summary>
    DataStorage,
}
