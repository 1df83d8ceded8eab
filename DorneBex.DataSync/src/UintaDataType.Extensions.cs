/*
 * Maps CLR model and entity types to UintaDataType values, and maps those values to and from SQL
 * table names. Type lookup checks exact types first, then name suffixes, then IProjectUser
 * assignability, so the order of the checks decides the outcome when more than one rule could
 * match. ToTableName and FromTableName are inverses for the nine data types that have tables.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.TraitData;

// ReSharper disable once CheckNamespace
namespace DorneBex.DataSync;

public static class UintaDataTypeExtensions
{
    /// <summary>
    /// Generic entry point that forwards to the Type-based overload.
    /// </summary>
    public static UintaDataType GetDataType<T>() where T : class, IUintaData
    {
        var type = typeof(T);

        return GetDataType(type);
    }

    /// <summary>
    /// Returns Undefined when no rule matches, rather than throwing.
    /// </summary>
    internal static UintaDataType GetDataType(this Type type)
    {
        if (type == typeof(RecordType) || type == typeof(RecordTypeEntity))
        {
            return UintaDataType.RecordType;
        }

        if (type == typeof(Trait) || type == typeof(TraitEntity))
        {
            return UintaDataType.Trait;
        }

        if (type == typeof(RecordTypeTrait) || type == typeof(RecordTypeTraitEntity))
        {
            return UintaDataType.RecordTypeTrait;
        }

        if (type == typeof(TemplateData) || type == typeof(TemplateDataEntity))
        {
            return UintaDataType.TemplateData;
        }

        // This matches only the interface type itself and the listed entity class; other
        // implementers of IProjectUser are caught by the assignability check near the end.
        if (type == typeof(ProjectUserEntity) || type == typeof(IProjectUser))
        {
            return UintaDataType.ProjectUser;
        }

        if (type == typeof(Record) || type == typeof(RecordEntity))
        {
            return UintaDataType.Record;
        }

        if (type == typeof(Link) || type == typeof(LinkEntity))
        {
            return UintaDataType.Link;
        }

        if (type == typeof(Attachment) || type == typeof(AttachmentEntity))
        {
            return UintaDataType.Attachment;
        }

        if (type == typeof(Setting) || type == typeof(SettingEntity))
        {
            return UintaDataType.Setting;
        }

        // Handle TraitData types including entity types from code generation
        if (type == typeof(TraitDataEntity) || type == typeof(ITraitData) || type == typeof(TraitDataBase) || type.Name.EndsWith("TraitData"))
        {
            // A type named "RoadTraitData" matches here by its suffix, even if it also implements
            // IProjectUser, because this check runs first.
            return UintaDataType.TraitData;
        }

        if (type == typeof(Model.MetaData.MetaDataBase) || type.Name.EndsWith("MetaData"))
        {
            // The suffix test also matches any unrelated class whose name ends in "MetaData".
            return UintaDataType.MetaData;
        }

        if (typeof(IProjectUser).IsAssignableFrom(type))
        {
            return UintaDataType.ProjectUser;
        }

        return UintaDataType.Undefined;
    }

    /// <summary>
    /// Besides Undefined and MetaData, TraitData has no arm either, so it also falls to the
    /// throwing branch.
    /// </summary>
    public static string ToTableName(this UintaDataType type) => type switch
    {
        UintaDataType.ProjectUser => "uinta_user",
        UintaDataType.RecordType => "uinta_record_type",
        UintaDataType.Trait => "uinta_trait",
        UintaDataType.RecordTypeTrait => "uinta_record_type_trait",
        UintaDataType.TemplateData => "uinta_template_data",
        UintaDataType.Record => "uinta_record",
        UintaDataType.Link => "uinta_link",
        UintaDataType.Setting => "uinta_setting",
        UintaDataType.Attachment => "uinta_attachment",

        UintaDataType.Undefined or UintaDataType.MetaData or _ =>
            throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };

    /// <summary>
    /// Exact, case-sensitive match, so "Uinta_Record" throws. Each listed name round-trips through
    /// ToTableName.
    /// </summary>
    public static UintaDataType FromTableName(this string tableName) => tableName switch
    {
        "uinta_user" => UintaDataType.ProjectUser,
        "uinta_record_type" => UintaDataType.RecordType,
        "uinta_trait" => UintaDataType.Trait,
        "uinta_record_type_trait" => UintaDataType.RecordTypeTrait,
        "uinta_template_data" => UintaDataType.TemplateData,
        "uinta_record" => UintaDataType.Record,
        "uinta_link" => UintaDataType.Link,
        "uinta_setting" => UintaDataType.Setting,
        "uinta_attachment" => UintaDataType.Attachment,

        _ => throw new ArgumentOutOfRangeException(nameof(tableName), tableName, null),
    };
}
