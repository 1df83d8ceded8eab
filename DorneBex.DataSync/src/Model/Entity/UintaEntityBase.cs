using DorneBex.DataSync.Model.Helpers;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.Entity;

/// <summary>
/// A row as stored in a project table and synced with the cloud: its id, its kind, and the
/// version and update time the service last gave it.
/// </summary>
internal abstract record UintaEntityBase : IUintaData
{
    /// <summary>
    /// The kind is worked out from the entity's own type.
    /// </summary>
    protected UintaEntityBase()
    {
        EntityType = GetType().GetDataType();
        Id = CreateId();
    }

    /// <summary>
    /// A null id gets the entity's default id (<see cref="CreateId"/>).
    /// </summary>
    protected UintaEntityBase(UintaDataType EntityType, string? Id = null)
    {
        this.EntityType = EntityType;
        this.Id = Id ?? CreateId();
    }

    [JsonProperty(SqlConstants.Columns.Id)]
    public string Id { get; init; }

    [JsonIgnore]
    public UintaDataType EntityType { get; init; }

    /// <summary>
    /// The service's version of the row; null until the row has been pushed or pulled.
    /// </summary>
    [JsonProperty(SqlConstants.Columns.Version, NullValueHandling = NullValueHandling.Ignore)]
    public string? Version { get; init; }

    /// <summary>
    /// When the service last changed the row; null until the row has been pushed or pulled.
    /// </summary>
    [JsonProperty("updatedAt", NullValueHandling = NullValueHandling.Ignore)]
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>
    /// The id of an entity made without one: a new unique id unless the entity derives it from its
    /// own values. Runs before the entity's constructor body, after its positional values are set.
    /// </summary>
    protected virtual string CreateId() => UintaId.New();
}

/// <summary>
/// A row that records who created and last changed it, and when. The owner is set before the base
/// constructor runs, so an id made from it (<see cref="UintaEntityBase.CreateId"/>) can use it.
/// </summary>
internal abstract record UintaEntity(UintaDataType EntityType, string? OwnedById = null) : UintaEntityBase(EntityType)
{
    [JsonProperty(SqlConstants.Columns.OwnedBy)]
    public string? OwnedById { get; set; } = OwnedById;

    [JsonProperty(SqlConstants.Columns.UpdatedBy)]
    public string? UpdatedById { get; set; }

    [JsonProperty(SqlConstants.Columns.LocalCreated)]
    public DateTimeOffset LocalCreated { get; set; }

    [JsonProperty(SqlConstants.Columns.LocalUpdated)]
    public DateTimeOffset LocalUpdated { get; set; }

    [JsonProperty(SqlConstants.Columns.ReservedName)]
    public string? ReservedName { get; set; }
}
