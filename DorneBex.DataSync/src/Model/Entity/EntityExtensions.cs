using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.Model.Entity;

/// <summary>
///     Extension methods for <c>Entity</c> data types
/// </summary>
internal static class EntityExtensions
{
    /// <summary>
    ///     Converts a <see cref="DateTimeOffset" /> to millisecond precision
    /// </summary>
    public static DateTimeOffset ToMillisecondPrecision(this DateTimeOffset dateTime)
    {
        // Round-trips through Unix milliseconds so sub-millisecond ticks are dropped, e.g.
        // 10:15:30.1234567 becomes 10:15:30.123; the result is then shifted to the machine's local
        // offset, so the instant is kept but the original offset is not.
        return DateTimeOffset.FromUnixTimeMilliseconds(dateTime.ToUnixTimeMilliseconds()).ToLocalTime();
    }

    /// <summary>
    /// A copy of the trait data entity to change before it replaces the original.
    /// </summary>
    public static TraitDataEntity Clone(this TraitDataEntity entity) => entity with { };

    /// <summary>
    /// Chooses the typed trait data wrapper from the entity's DataType, falling back to
    /// GenericTraitData for any other value. Only the Link case touches storage: it resolves the
    /// first string among the entity's values as a Record id, and passes null when the entity has
    /// no values; if values exist but none is a string, First throws.
    /// </summary>
    public static async Task<TraitDataBase> ToStrongType(this TraitDataEntity entity, Trait trait,
        ICachedDataStorage storage)
    {
        return entity.DataType switch
        {
            DataType.String => new StringTraitData(entity, trait, storage),
            DataType.Number => new NumberTraitData(entity, trait, storage),
            DataType.Decimal => new DecimalTraitData(entity, trait, storage),
            DataType.Bool => new BoolTraitData(entity, trait, storage),
            DataType.DateTime => new DateTimeTraitData(entity, trait, storage),
            DataType.Link => new LinkTraitData(entity, trait, storage,
                entity.HasValues
                    ? await storage.LookupAsync<Record>(entity.GetValues().OfType<string>().First())
                    : null),
            DataType.GeoSpatial => new GeoSpatialTraitData(entity, trait, storage),
            DataType.Blob => new BlobTraitData(entity, trait, storage),
            DataType.Attachment => new AttachmentTraitData(entity, trait, storage),
            _ => new GenericTraitData(entity, trait, storage)
        };
    }

    /// <summary>
    ///     Converts the <paramref name="entity" /> into the data object representation
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <param name="storage">The storage provider to use for foreign key lookups</param>
    /// <exception cref="ArgumentOutOfRangeException">If the entity is a type that hasn't been handled</exception>
    internal static async Task<UintaObject> ToDomainObject(this UintaEntityBase entity, ICachedDataStorage storage)
    {
        // Type patterns are tried in order and the first match wins. A record type trait or record
        // whose referenced rows are missing locally is logged and yields null rather than an
        // exception, so callers must handle a null result; only an entity class with no case
        // throws.
        switch (entity)
        {
            case RecordTypeTraitEntity recordTypeTraitEntity:
                // Both lookups run before either result is checked, so one error covers a missing
                // record type, a missing trait or both.
                var recordType =
                    await storage.LookupAsync<RecordType>(recordTypeTraitEntity.RecordTypeId);
                var trait = await storage.LookupAsync<Trait>(recordTypeTraitEntity.TraitId);

                if (recordType == null || trait == null)
                {
                    storage.Logger.LogError("Record Type Trait references foreign keys that do not exist locally");
                    return null;
                }

                return new RecordTypeTrait(recordTypeTraitEntity, recordType, trait, storage);

            case TemplateDataEntity templateDataEntity:
                return new TemplateData(templateDataEntity, storage);
            case TraitEntity traitEntity:
                return new Trait(traitEntity, storage);
            case RecordTypeEntity recordTypeEntity:
                return new RecordType(recordTypeEntity, storage);
            case RecordEntity recordEntity:
                var rt = await storage.LookupAsync<RecordType>(recordEntity.RecordTypeId);

                if (rt == null)
                {
                    storage.Logger.LogError("Record references record type that does not exist locally");
                    return null;
                }

                return new Record(recordEntity, rt, storage);
            case SettingEntity settingEntity:
                return new Setting(settingEntity, storage);
            case AttachmentEntity attachmentEntity:
                return new Attachment(attachmentEntity, storage);
            case LinkEntity linkEntity:
                return new Link(linkEntity, storage);
            case TraitDataEntity traitDataEntity:
                var dataTrait = await storage.LookupAsync<Trait>(traitDataEntity.TraitId);

                if (dataTrait == null)
                {
                    // We couldn't find the trait, so let's just create something so that we can delete the data
                    storage.Logger.LogWarning("Trait data being marked as deleted since trait " + traitDataEntity.Id +
                                              " does not exist");
                    // The placeholder takes the TraitId in its first and last constructor
                    // arguments and the entity's DataType, with nulls between, and it is disposed
                    // before ToStrongType wraps the data with it.
                    dataTrait = new Trait(traitDataEntity.TraitId, traitDataEntity.DataType, null, null,
                        traitDataEntity.TraitId);
                    dataTrait.Dispose();
                }

                // Awaited because the Link case of ToStrongType may look up its target record.
                return await traitDataEntity.ToStrongType(dataTrait, storage);
            case ProjectUserEntity projectUserEntity:
                return new ProjectUser(projectUserEntity);

            default:
                throw new ArgumentOutOfRangeException(nameof(entity));
        }
    }

    /// <summary>
    ///     Converts the given <paramref name="traitData" /> to a TraitDataEntity object
    /// </summary>
    /// <param name="traitData">The trait data object to convert to an entity type</param>
    public static TraitDataEntity ToEntity(this TraitDataBase traitData)
    {
        // Returns the wrapper's own entity, unlike the TraitDataBase branch of the generic
        // ToEntity, which works on a copy and may refresh Updated.
        return traitData.Entity;
    }

    /// <summary>
    ///     Converts the given <paramref name="mutableData" /> to the proper type based on data type
    /// </summary>
    /// <param name="mutableData">The mutable data object to convert to local data object</param>
    /// <param name="currentUserId">(optional) The current user.  Must be specified if the change is an insert/update</param>
    /// <param name="changeType">(optional) A CRUD operation.  This overrides what is in the data</param>
    /// <exception cref="InvalidOperationException">Thrown if the <paramref name="currentUserId" /> is null or unspecified</exception>
    // ReSharper disable once MethodOverloadWithOptionalParameter
    public static UintaEntityBase ToEntity<T>(this IMutableUintaObject<T> mutableData, string currentUserId = null,
        ChangeType? changeType = null) where T : UintaObject
    {
        // The mutable object is frozen first so that the generic overload's type switch sees the
        // immutable domain type.
        var domainObject = mutableData.ToImmutableObject();
        return domainObject.ToEntity(currentUserId, changeType);
    }

    /// <summary>
    ///     Gets a key-value pair from the given <paramref name="entity" />
    /// </summary>
    /// <param name="entity">The entity to convert to a key-value pair</param>
    public static (UintaDataType entityType, string id) ToKey(this IUintaData entity)
    {
        // Value tuples compare by their fields, so the (type, id) pair works directly as a
        // dictionary or set key, and two objects of different types that share an id stay
        // distinct.
        return ValueTuple.Create(entity.EntityType, entity.Id);
    }

    /// <summary>
    ///     Converts a given object to its corresponding entity
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if the <paramref name="currentUserId" /> is null or unspecified</exception>
    /// <param name="dataObject">The dataObject to convert to one of the entity</param>
    /// <param name="currentUserId">(optional) The current user.  Must be specified if the change is an insert/update</param>
    /// <param name="changeType">(optional) A CRUD operation.  This overrides what is in the data</param>
    /// <exception cref="ArgumentException">Thrown if the <paramref name="dataObject" /> is a type that hasn't been handled</exception>
    public static UintaEntityBase ToEntity<T>(this T dataObject, string currentUserId = null,
        ChangeType? changeType = null) where T : UintaObject
    {
        // With no explicit user, the object's owner stands in. A missing user is only an error for
        // Insert or Update, and an offline Setting is exempt even then; a null changeType never
        // throws here.
        if (string.IsNullOrEmpty(currentUserId))
        {
            if (dataObject is UintaData owned)
            {
                currentUserId = owned.OwnedById;
            }

            if (string.IsNullOrEmpty(currentUserId) && changeType is ChangeType.Insert or ChangeType.Update &&
                dataObject is not Setting { Type: SettingType.Offline })
            {
                throw new InvalidOperationException(
                    "User must be specified if updating or inserting");
            }
        }

        switch (dataObject)
        {
            case RecordType recordType:
                // The audit fields follow one rule in every case below that stamps them. Insert
                // sets the owner to the current user and LocalCreated to now; otherwise the
                // existing owner and creation time are kept, with the current user filling an
                // empty owner. Any non-null changeType sets UpdatedById to the current user and
                // LocalUpdated to now, while a null changeType keeps both. For example, a Delete
                // keeps owner and creation time but records the current user and time as the last
                // update.
                var recordTypeEntity = new RecordTypeEntity
                {
                    MetaDataString = recordType.MetaData?.Serialize(),
                    Description = recordType.Description,
                    GroupParentId = recordType.GroupParentId,
                    Name = recordType.Name,
                    Style = recordType.Style,
                    SubsectionParentId = recordType.SubsectionParentId,
                    Id = recordType.Id,
                    ReservedName = recordType.ReservedName,
                    OwnedById = changeType == ChangeType.Insert ? currentUserId : recordType.OwnedById ?? currentUserId,
                    LocalCreated = changeType == ChangeType.Insert
                        ? DateTimeOffset.Now.ToMillisecondPrecision()
                        : recordType.LocalCreated,
                    UpdatedById = changeType == null
                        ? recordType.UpdatedById ?? currentUserId
                        : currentUserId,
                    LocalUpdated = changeType != null
                        ? DateTimeOffset.Now.ToMillisecondPrecision()
                        : recordType.LocalUpdated
                };
                return recordTypeEntity;
            case Trait trait:
                return new TraitEntity
                {
                    ValueType = trait.ValueType,
                    Name = trait.Name,
                    Type = trait.DataType,
                    Description = trait.Description,
                    RelatedRecordTypeId = trait.RelatedRecordTypeId,
                    MetaDataString = trait.MetaData?.Serialize(),
                    Id = trait.Id,
                    ReservedName = trait.ReservedName,
                    OwnedById = changeType == ChangeType.Insert ? currentUserId : trait.OwnedById ?? currentUserId,
                    LocalCreated = changeType == ChangeType.Insert
                        ? DateTimeOffset.Now.ToMillisecondPrecision()
                        : trait.LocalCreated,
                    UpdatedById = changeType == null
                        ? trait.UpdatedById ?? currentUserId
                        : currentUserId,
                    LocalUpdated = changeType != null
                        ? DateTimeOffset.Now.ToMillisecondPrecision()
                        : trait.LocalUpdated
                };
            case RecordTypeTrait trait:
                return new RecordTypeTraitEntity
                {
                    Id = trait.Id,
                    ReservedName = trait.ReservedName,
                    OwnedById = changeType == ChangeType.Insert
                        ? currentUserId
                        : trait.OwnedById ?? currentUserId,
                    LocalCreated = changeType == ChangeType.Insert
                        ? DateTimeOffset.Now.ToMillisecondPrecision()
                        : trait.LocalCreated,
                    UpdatedById = changeType == null
                        ? trait.UpdatedById ?? currentUserId
                        : currentUserId,
                    LocalUpdated = changeType != null
                        ? DateTimeOffset.Now.ToMillisecondPrecision()
                        : trait.LocalUpdated,
                    MetaDataString = trait.MetaData?.Serialize(),
                    RelatedRecordTypeId = trait.RelatedRecordTypeId,
                    RecordTypeId = trait.RecordTypeId,
                    SortOrder = trait.SortOrder,
                    TraitId = trait.TraitId
                };
            case TemplateData templateData:
                return new TemplateDataEntity
                {
                    Id = templateData.Id,
                    ReservedName = templateData.ReservedName,
                    OwnedById = changeType == ChangeType.Insert ? currentUserId : templateData.OwnedById ?? currentUserId,
                    LocalCreated = changeType == ChangeType.Insert
                        ? DateTimeOffset.Now.ToMillisecondPrecision()
                        : templateData.LocalCreated,
                    UpdatedById = changeType == null
                        ? templateData.UpdatedById ?? currentUserId
                        : currentUserId,
                    LocalUpdated = changeType != null
                        ? DateTimeOffset.Now.ToMillisecondPrecision()
                        : templateData.LocalUpdated,
                    RecordTypeId = templateData.RecordTypeId,
                    TraitId = templateData.TraitId,
                    Index = templateData.Index,
                    DataType = templateData.DataType,
                    MetaDataString = templateData.MetaData == null ? null : MetaDataBase.Serialize(templateData.MetaData)
                };
            case Record record:
                // The extent comes from the record's current geospatial trait data, or from its
                // stored bounding box when it has none, so the entity's Min/Max columns match the
                // object as converted.
                var (minX, minY, maxX, maxY) = record.ComputeExtent();
                // The constructor's owner argument is overwritten by the OwnedById initializer
                // below, since initializers run after the constructor. An empty style is stored as
                // null.
                return new RecordEntity(record.RecordTypeId, record.Name, record.TraitDataJson, record.Date,
                    record.OwnedById)
                {
                    Id = record.Id,
                    ReservedName = record.ReservedName,
                    OwnedById = changeType == ChangeType.Insert ? currentUserId : record.OwnedById ?? currentUserId,
                    LocalCreated = changeType == ChangeType.Insert
                        ? DateTimeOffset.Now.ToMillisecondPrecision()
                        : record.LocalCreated,
                    UpdatedById = changeType == null
                        ? record.UpdatedById ?? currentUserId
                        : currentUserId,
                    LocalUpdated = changeType != null
                        ? DateTimeOffset.Now.ToMillisecondPrecision()
                        : record.LocalUpdated,
                    Archived = record.Archived,
                    MaxX = maxX,
                    MinX = minX,
                    MaxY = maxY,
                    MinY = minY,
                    MetaDataString = record.MetaData?.Serialize(),
                    Style = record.Style == StyleMetaData.Empty ? null : record.Style,
                    SubsectionParentId = record.SubsectionParentId,
                    Name = record.Name
                };
            case Link link:
                // A link carries only its key fields, index and Id; no audit stamps are applied
                // and changeType has no effect on it.
                return new LinkEntity(link.RecordTypeTraitId, link.RecordId, link.TargetRecordId, link.Index)
                {
                    Id = link.Id
                };
            case Setting setting:
                // The with expression makes a copy, so the stamps below land on the copy and the
                // setting's own entity keeps its values.
                var settingEntity = setting.Entity with { };
                settingEntity.LocalUpdated =
                    changeType == null ? setting.LocalUpdated : DateTimeOffset.Now.ToMillisecondPrecision();
                settingEntity.LocalCreated = changeType == ChangeType.Insert
                    ? DateTimeOffset.Now.ToMillisecondPrecision()
                    : setting.LocalCreated;
                settingEntity.OwnedById = changeType == ChangeType.Insert
                    ? currentUserId
                    : setting.OwnedById ?? currentUserId;
                settingEntity.UpdatedById = changeType == null
                    ? setting.UpdatedById ?? currentUserId
                    : currentUserId;
                return settingEntity;

            case TraitDataBase data:
                // Trait data only refreshes Updated, as Unix milliseconds rather than a
                // DateTimeOffset; every other field passes through unchanged from the copied
                // entity.
                var traitDataEntity = data.Entity with { };
                traitDataEntity.Updated = changeType == null
                    ? data.Entity.Updated
                    : DateTimeOffset.Now.ToUnixTimeMilliseconds();
                return traitDataEntity;
            case Attachment attachment:
                // The attachment's entity is returned as its Entity property gives it, with no
                // stamping and no regard to changeType.
                return attachment.Entity;
            case ProjectUser user:
                // Role.Unassigned is stored as null rather than as the text "Unassigned".
                return new ProjectUserEntity(user.Id, user.Name, user.Email, user.Role == Role.Unassigned ? null : user.Role.ToString());
            default:
                throw new ArgumentException($"Unexpected data object type {dataObject.GetType()}", nameof(dataObject));
        }
    }

    /// <summary>
    ///     Computes the extent of the specified record
    /// </summary>
    /// <param name="record">The record for which to compute the extent</param>
    public static (double? minX, double? minY, double? maxX, double? maxY) ComputeExtent(this IRecord record)
    {
        // Starts with no bounds and widens them with each value of every non-deleted geospatial
        // trait datum; for example, values spanning X 1–3 and 2–5 give minX 1 and maxX 5.
        double? minX = null, minY = null, maxX = null, maxY = null;
        bool hasGeo = false;

        foreach (var traitData in record.TraitData.Values)
        {
            if (traitData.DataType == DataType.GeoSpatial && !traitData.Deleted)
            {
                hasGeo = true;
                var geospatialData = ExtractGeospatialData(traitData);
                foreach (var datum in geospatialData)
                {
                    if (minX == null || datum.MinX < minX) minX = datum.MinX;
                    if (minY == null || datum.MinY < minY) minY = datum.MinY;
                    if (maxX == null || datum.MaxX > maxX) maxX = datum.MaxX;
                    if (maxY == null || datum.MaxY > maxY) maxY = datum.MaxY;
                }
            }
        }

        // The stored bounding box is only a fallback when no live geospatial trait exists; if such
        // a trait exists but holds no values, all four bounds come back null.
        if (!hasGeo && record.BoundingBox != null)
        {
            return new ValueTuple<double?, double?, double?, double?>(record.BoundingBox.MinX, record.BoundingBox.MinY,
                record.BoundingBox.MaxX, record.BoundingBox.MaxY);
        }

        return (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Typed geospatial wrappers return their parsed values directly. Other trait data of the
    /// GeoSpatial type has its raw values converted one by one, accepting GeospatialValue instances
    /// or JSON objects deserialized through Newtonsoft. Any other value, or a non-geospatial trait,
    /// throws InvalidOperationException.
    /// </summary>
    public static GeospatialValue[] ExtractGeospatialData(ITraitData traitData)
    {
        switch (traitData)
        {
            case GeoSpatialTraitData geoData:
                return geoData.Values;
            case MutableGeospatialTraitData mutableGeoData:
                return mutableGeoData.Values;
        }

        if (traitData.DataType == DataType.GeoSpatial)
        {
            var list = new List<GeospatialValue>();
            foreach (var value in traitData.GetValues())
            {
                switch (value)
                {
                    case GeospatialValue geo:
                        list.Add(geo);
                        break;
                    case JObject jObject:
                        list.Add(jObject.ToObject<GeospatialValue>());
                        break;
                    default:
                        throw new InvalidOperationException($"Unable to convert geospatial value {value}");
                }
            }

            return list.ToArray();
        }

        throw new InvalidOperationException($"Unable to extract geospatial data from {traitData}");
    }
}
