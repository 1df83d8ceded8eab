using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.Model;

/// <summary>
/// A stored setting: a value kept under a key (and optional secondary key) for the project, a
/// user or this device only. Its id follows from the key, type and owner, so saving the same key
/// again replaces the value.
/// </summary>
public sealed record Setting : UintaData
{
    private SettingEntity _entity;

    internal Setting(SettingEntity entity, ICachedDataStorage storage) : base(entity, storage)
    {
        _entity = entity;
    }

    public Setting(string key, string? secondaryKey, object? value, IProjectUser? ownedBy, SettingType type = SettingType.Project)
        : base(UintaDataType.Setting, ownedBy, SettingEntity.CreateId(key, secondaryKey, (int)type, ownedBy?.Id))
    {
        _entity = NewEntity(key, secondaryKey, value, ownedBy?.Id, type);
    }

    public Setting(string key, string? secondaryKey, object? value, string? ownedById, SettingType type = SettingType.Project)
        : base(UintaDataType.Setting, ownedById, SettingEntity.CreateId(key, secondaryKey, (int)type, ownedById))
    {
        _entity = NewEntity(key, secondaryKey, value, ownedById, type);
    }

    private SettingEntity NewEntity(string key, string? secondaryKey, object? value, string? ownedById, SettingType type)
        => new(key, secondaryKey, value, ownedById!, (int)type)
        {
            Id = Id,
            LocalCreated = LocalCreated,
            LocalUpdated = LocalUpdated,
            UpdatedById = UpdatedById,
        };

    internal SettingEntity Entity => _entity;

    public string Key => _entity.Key;

    public string? SecondaryKey => _entity.SecondaryKey;

    public object? Value => _entity.Value;

    public SettingType Type => (SettingType)(_entity.Type ?? (int)SettingType.Project);

    /// <summary>
    /// The value as <typeparamref name="T"/>; default when no value is stored. Values read back
    /// from storage arrive as JSON tokens or primitives and are converted.
    /// </summary>
    public T? GetValue<T>()
    {
        switch (_entity.Value)
        {
            case null:
                return default;
            case T value:
                return value;
            case JToken token:
                return token.ToObject<T>(JsonSerializer.Create(JsonSerializeHelper.SerializerSettings));
            case string text when typeof(T) != typeof(object) && (text.StartsWith('{') || text.StartsWith('[')):
                return JsonConvert.DeserializeObject<T>(text, JsonSerializeHelper.SerializerSettings);
            default:
                return JToken.FromObject(_entity.Value).ToObject<T>(JsonSerializer.Create(JsonSerializeHelper.SerializerSettings));
        }
    }

    internal override bool AllExistingRelatedObjectsAreActive => true;

    internal override bool OnUpdate(UintaEntity entity, ICachedDataStorage storage)
    {
        var settingEntity = (SettingEntity)entity;
        if (_entity == settingEntity)
        {
            return false;
        }

        _entity = settingEntity;
        return true;
    }

    public override int GetHashCode() => base.GetHashCode();
}
