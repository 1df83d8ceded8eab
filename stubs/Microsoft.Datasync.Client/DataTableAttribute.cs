// Stand-in for Microsoft.Datasync.Client (not served): names the offline and remote table of an entity type.
namespace Microsoft.Datasync.Client;

[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class DataTableAttribute : Attribute
{
    public DataTableAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }

    /// <summary>
    /// The table name of an entity type: the attribute's name, else the type name in lower case.
    /// </summary>
    internal static string GetTableName(Type type)
        => (GetCustomAttribute(type, typeof(DataTableAttribute), true) as DataTableAttribute)?.Name ?? type.Name.ToLowerInvariant();
}
