using Newtonsoft.Json.Serialization;

namespace DorneBex.DataSync.Model;

/// <summary>
/// Naming strategy handed to Newtonsoft's StringEnumConverter: enum names are written as declared,
/// and text is matched to a name whatever its case when read.
/// </summary>
public class CaseInsensitiveEnumConverter : NamingStrategy
{
    protected override string ResolvePropertyName(string name) => name;
}
