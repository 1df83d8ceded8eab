using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DorneBex.DataSync.Template;

/// <summary>
/// Contract resolver that leaves out chosen properties of a type and of the types derived from it.
/// A property is left out when either its JSON name or its CLR name was named.
/// </summary>
public class PropertyRenameAndIgnoreSerializerContractResolver : DefaultContractResolver
{
    private readonly Dictionary<Type, HashSet<string>> _ignores = new();

    public void IgnoreProperty(Type type, params string[] propertyNames)
    {
        if (!_ignores.TryGetValue(type, out var names))
        {
            _ignores[type] = names = new HashSet<string>();
        }

        names.UnionWith(propertyNames);
    }

    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);
        if (IsIgnored(property.DeclaringType, property.PropertyName) || IsIgnored(property.DeclaringType, property.UnderlyingName))
        {
            property.ShouldSerialize = _ => false;
            property.Ignored = true;
        }

        return property;
    }

    private bool IsIgnored(Type? declaringType, string? name)
        => declaringType != null && name != null
           && _ignores.Any(ignore => ignore.Key.IsAssignableFrom(declaringType) && ignore.Value.Contains(name));
}
