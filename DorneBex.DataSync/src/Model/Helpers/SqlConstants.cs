using System;

namespace DorneBex.DataSync.Model.Helpers;

/// <summary>
/// Static names for the standard tables and columns for Uinta Serverless
/// </summary>
public static class SqlConstants
{
    /// <summary>
    /// Convert a table ID into a readable name
    /// </summary>
    public static string TableNameToHumanReadableName(string tableName)
    {
        // Drops the text before the first underscore and joins the rest with spaces, so
        // "uinta_record_type" becomes "record type". A name with no underscore returns an empty
        // string.
        var parts = tableName.Split("_");
        return string.Join(" ", parts[1..]);
    }

    /// <summary>
    /// Standard Column Names
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// The owner of the row.
        /// </summary>
        public const string OwnedBy = "ownedBy";
        /// <summary>
        /// The Id of the row.
        /// </summary>
        public const string Id = "id";
        /// <summary>
        /// The local creation time of the row.
        /// </summary>
        public const string LocalCreated = "localCreated";
        /// <summary>
        /// The local update time of the row.
        /// </summary>
        public const string LocalUpdated = "localUpdated";
        /// <summary>
        /// The meta data of the row.
        /// </summary>
        public const string MetaData = "metaData";
        /// <summary>
        /// The reserved name of the row.
        /// </summary>
        public const string ReservedName = "reservedName";
        /// <summary>
        /// The user that last updated the row.
        /// </summary>
        public const string UpdatedBy = "updatedBy";
        /// <summary>
        /// The version of the row.
        /// </summary>
        public const string Version = "version";

        /// <summary>
        /// Attachment table columns
        /// </summary>
        public static class Attachment
        {
            /// <summary>
            /// The Id of the record the attachment belongs to.
            /// </summary>
            public const string RecordId = "recordId";
            /// <summary>
            /// The attachment number.  Zero (0) for an existing photo (if any) or photo attachments.
            /// </summary>
            public const string Index = "index";
            /// <summary>
            /// The base-64 encoded data of the attachment. Supplied only if being updated.
            /// </summary>
            public const string Data = "data";
            /// <summary>
            /// The filename of the attachment.
            /// </summary>
            public const string DisplayName = "name";
            /// <summary>
            /// The standard Internet media type that describes the data of the attachment.
            /// </summary>
            public const string MimeType = "mimeType";
            /// <summary>
            /// The is-uploaded flag set on creation to indicate in Offline Data the attachment is offline-safe.  MUST
            /// be set to true on creation if data is not supplied.
            /// </summary>
            public const string IsUploaded = "isUploaded";
        }

        /// <summary>
        /// Link table columns
        /// </summary>
        public static class Link
        {
            /// <summary>
            /// The Id of the record on one end of the link.
            /// </summary>
            public const string RecordId = "recordId";
            /// <summary>
            /// The Id of the the record on the other end of the link.
            /// </summary>
            public const string TargetRecordId = "targetRecordId";
            /// <summary>
            /// The relationship story of the relation
            /// </summary>
            public const string RecordTypeTraitId = "recordTypeTraitId";
            /// <summary>
            /// The index of the relationship.
            /// </summary>
            public const string Index = "index";
            /// <summary>
            /// The display name of the record on the other end of the link. To be avoided as null most of the time. Use queries and joins to get
            /// the name instead.
            /// </summary>
            public const string DisplayName = "displayName";
        }

        /// <summary>
        /// Record table columns
        /// </summary>
        public static class Record
        {
            /// <summary>
            /// The name of the record.
            /// </summary>
            public const string Name = "name";
            /// <summary>
            /// The Id of the record type the record is based on.
            /// </summary>
            public const string RecordTypeId = "recordTypeId";
            /// <summary>
            /// The X-oordinate of the top left corner of the record's mapping boundary.
            /// </summary>
            public const string MinX = "minX";
            /// <summary>
            /// The Y-coordinate of the top left corner of the record's mapping boundary.
            /// </summary>
            public const string MinY = "minY";
            /// <summary>
            /// The X-oordinate of the bottom right corner of the record's mapping boundary.
            /// </summary>
            public const string MaxX = "maxX";
            /// <summary>
            /// The Y-oordinate of the bottom right corner of the record's mapping boundary.
            /// </summary>
            public const string MaxY = "maxY";
            /// <summary>
            /// The date of the record.
            /// </summary>
            public const string RecordDate = "recordDate";
            /// <summary>
            /// The trait data of the record.
            /// </summary>
            public const string TraitData = "traitData";
            /// <summary>
            /// The Id of the record's subsection parent.
            /// </summary>
            public const string SubsectionParentId = "subsectionParentId";
            /// <summary>
            /// The archived toggle.
            /// </summary>
            public const string Archived = "archived";
            /// <summary>
            /// The style set on the record type the record is based on or a custom style.
            /// </summary>
            public const string Style = "style";
            /// <summary>
            /// Meta data keys used in standard meta data properties
            /// </summary>
            public static class MetaDataKeys
            {
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string LabelOffset = "labelOffset";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string CompletionDate = "taskComplete";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string BulkParent = "bulk";
            }
            /// <summary>
            /// Trait data keys used in the standard trait data property
            /// </summary>
            public static class TraitDataKeys
            {
                /// <summary>
                /// Trait data keys.
                /// </summary>
                public const string Values = "values";
                /// <summary>
                /// Trait data keys.
                /// </summary>
                public const string DisplayText = "text";
                /// <summary>
                /// Trait data keys.
                /// </summary>
                public const string TraitId = "traitId";
                /// <summary>
                /// Trait data keys.
                /// </summary>
                public const string Updated = "time";
                /// <summary>
                /// Trait data keys.
                /// </summary>
                public const string Deleted = "deleted";
            }
        }

        /// <summary>
        /// Record Type table columns
        /// </summary>
        public static class RecordType
        {
            /// <summary>
            /// The mouse over description of the record type.
            /// </summary>
            public const string Description = "description";
            /// <summary>
            /// The Id of the record type's group parent.
            /// </summary>
            public const string GroupParentId = "groupParentId";
            /// <summary>
            /// The name of the record type.
            /// </summary>
            public const string Name = "name";
            /// <summary>
            /// The style settings of the default style for the record type.
            /// </summary>
            public const string Style = "style";
            /// <summary>
            /// The Id of the record type's subsection parent.
            /// </summary>
            public const string SubsectionParentId = "subsectionParentId";
            /// <summary>
            /// Meta data keys used in standard meta data properties
            /// </summary>
            public static class MetaDataKeys
            {
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string SortOrder = "sortOrder";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string Layout = "layout";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string IsTask = "task";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string IsSubsection = "subsection";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string Workspace = "workspace";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string StyleOverrideable = "userStyle";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string DisallowUserCreation = "disallowUserCreation";
            }
        }

        /// <summary>
        /// Record type trait table
        /// </summary>
        public static class RecordTypeTrait
        {
            /// <summary>
            /// The Id of the record type.
            /// </summary>
            public const string RecordTypeId = "recordTypeId";
            /// <summary>
            /// The sort order of the record type trait within the record type.
            /// </summary>
            public const string SortOrder = "sortOrder";
            /// <summary>
            /// The Id of the related record type.
            /// </summary>
            public const string RelatedRecordTypeId = "relatedRecordTypeId";
            /// <summary>
            /// The Id of the trait.
            /// </summary>
            public const string TraitId = "traitId";
            /// <summary>
            /// The value of list or nothing if not provided.
            /// </summary>
            public const string Value = "value";
            /// <summary>
            /// Meta data keys used in standard meta data properties
            /// </summary>
            public static class MetaDataKeys
            {
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string NameOverride = "name";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string DescriptionOverride = "desription";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string ExportNameOverride = "exportName";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string Required = "required";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string Label = "label";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string Hidden = "hidden";

            }
        }

        /// <summary>
        /// Setting table columns
        /// </summary>
        public static class Setting
        {
            /// <summary>
            /// The key of a setting.
            /// </summary>
            public const string Key = "key";
            /// <summary>
            /// A secondary key value if needed.
            /// </summary>
            public const string SecondaryKey = "secondaryKey";
            /// <summary>
            /// The data type of the property. Valid types are boolean, datetime, decimal, double, null, integer, string. All settings must have a
            /// data type.
            /// </summary>
            public const string Type = "type";
            /// <summary>
            /// The value of the setting.
            /// </summary>
            public const string Value = "value";
        }

        /// <summary>
        /// Template Data table columns
        /// </summary>
        public static class TemplateData
        {
            /// <summary>
            /// The Id of the record type the template data is based on.
            /// </summary>
            public const string RecordTypeId = "recordTypeId";
            /// <summary>
            /// The index of the template record. See endpoint documentation for more.
            /// </summary>
            public const string Index = "index";
            /// <summary>
            /// The Id of the trait the template data is set on.
            /// </summary>
            public const string TraitId = "traitId";
            /// <summary>
            /// The data type of the value. <see cref="ValueFormat"/>
            /// </summary>
            public const string Type = "type";
            /// <summary>
            /// The value that will be set on the new record if the trait is present on the record type.
            /// </summary>
            public const string Value = "value";
        }

        /// <summary>
        /// Trait table columns
        /// </summary>
        public static class Trait
        {
            /// <summary>
            /// The primitive or high-level data type. Read-only. <see cref="DataTypes"/>.
            /// </summary>
            public const string DataType = "dataType";
            /// <summary>
            /// The Description HTML which can contain markup.
            /// </summary>
            public const string Description = "description";
            /// <summary>
            /// The name of the trait.
            /// </summary>
            public const string Name = "name";
            /// <summary>
            /// The Id of the related record type if the trait's DataType is relation.
            /// </summary>
            public const string RelatedRecordTypeId = "relatedRecordTypeId";
            /// <summary>
            /// The enumerated value type of the Trait.
            /// </summary>
            public const string ValueType = "valueType";
            /// <summary>
            /// Meta data keys used in standard meta data properties
            /// </summary>
            public static class MetaDataKeys
            {
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string RelationMetaData = "relation";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string ExportName = "exportName";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string CustomKeys = "keys";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string CustomMetaData = "customMetaData";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string IsMultiValue = "multiValue";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string SelectListOptions = "listOptions";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string SelectableValues = "selectableValues";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string DateTraitMetaData = "date";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string DefaultValue = "default";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string DecimalMetaData = "decimal";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string NumericMetaData = "numeric";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string InputScope = "input";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string ConditionalLogic = "conditionalLogic";
                /// <summary>
                /// Meta data property keys.
                /// </summary>
                public const string Units = "units";
            }
        }

        /// <summary>
        /// User table columns
        /// </summary>
        public static class User
        {
            /// <summary>
            /// The email address of the user.
            /// </summary>
            public const string Email = "email";
            /// <summary>
            /// The name of the user.
            /// </summary>
            public const string Name = "name";
            /// <summary>
            /// The role of the user.
            /// </summary>
            public const string Role = "role";
        }
    }

    /// <summary>
    /// Standard table names for DorneBex.DataSync
    /// </summary>
    public static class Tables
    {
        /// <summary>
        /// The name of the cached attachment table.
        /// </summary>
        public const string Attachment = "uinta_attachment";
        /// <summary>
        /// The name of the cached record type table.
        /// </summary>
        public const string RecordType = "uinta_record_type";
        /// <summary>
        /// The name of the cached record type trait table.
        /// </summary>
        public const string RecordTypeTrait = "uinta_record_type_trait";
        /// <summary>
        /// The name of the cached record link table.
        /// </summary>
        public const string Link = "uinta_link";
        /// <summary>
        /// The name of the cached record table.
        /// </summary>
        public const string Record = "uinta_record";
        /// <summary>
        /// The name of the cached setting table.
        /// </summary>
        public const string Setting = "uinta_setting";
        /// <summary>
        /// The name of the cached template data table.
        /// </summary>
        public const string TemplateData = "uinta_template_data";
        /// <summary>
        /// The name of the cached trait table.
        /// </summary>
        public const string Trait = "uinta_trait";
        /// <summary>
        /// The name of the cached user table.
        /// </summary>
        public const string User = "uinta_user";
        /// <summary>
        /// The name of the sqlite_master table.
        /// </summary>
        public const string Master = "sqlite_master";
        /// <summary>
        /// The name of the sqlite_sequence table.
        /// </summary>
        public const string Sequence = "sqlite_sequence";
    }
}
