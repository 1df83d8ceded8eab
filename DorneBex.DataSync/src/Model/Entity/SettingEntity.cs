/*
 * Stores a setting as an entity whose id is built from key, secondary key, type and owner by the
 * static CreateId, which the instance override calls with the record's own values.
 */
using DorneBex.DataSync.Model.Helpers;
using Microsoft.Datasync.Client;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.Entity;


[DataTable(SqlConstants.Tables.Setting)]
internal record class SettingEntity(string Key, string? SecondaryKey, object? Value, string OwnedById, int? Type) : UintaEntity(UintaDataType.Setting, OwnedById)
{
    internal static string CreateId(string key, string? secondaryKey, int? type, string? ownerId)
    {
        // With key "a", secondary "b", type 1 and owner "u", the id is the normalized "a_b" plus
        // "_u"; with type 2 it gets "_2" instead, and with no type nothing is appended.
        var id = (secondaryKey is not null)
               ? (key + '_' + secondaryKey).NormalizeId()
               : key.NormalizeId();
        if (type is null)
            return id;

        return (ownerId is not null && type is 1)
             ? id + '_' + ownerId
             : id + '_' + type;
    }

    /// <summary>
    /// A setting's id follows from its key, secondary key, type and owner (see CreateId above).
    /// </summary>
    protected override string CreateId() => CreateId(Key, SecondaryKey, Type, OwnedById)!;

    private SettingEntity() : this(string.Empty, default, string.Empty, string.Empty, default) { }

    [JsonProperty("secondaryKey")]
    public string? SecondaryKey { get; init; } = SecondaryKey;

    [JsonProperty("value"), JsonConverter(typeof(IgnoreNullConverter))]
    public object? Value { get; init; } = Value;
}
