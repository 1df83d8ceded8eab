// Stand-in for Microsoft.Datasync.Client (not served): serializer settings for items sent to and kept by the offline store.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Datasync.Client.Serialization;

/// <summary>
/// JSON settings for table items: camelCase names, ISO 8601 dates in UTC.
/// </summary>
public class DatasyncSerializerSettings : JsonSerializerSettings
{
    public DatasyncSerializerSettings()
    {
        ContractResolver = new DatasyncContractResolver();
        DateFormatHandling = DateFormatHandling.IsoDateFormat;
        DateTimeZoneHandling = DateTimeZoneHandling.Utc;
        DateParseHandling = DateParseHandling.None;
        NullValueHandling = NullValueHandling.Include;
        Converters.Add(new DatasyncIsoDateTimeConverter());
    }

    /// <summary>
    /// Whether property names are written in camelCase.
    /// </summary>
    public bool CamelCasePropertyNames
    {
        get => (ContractResolver as DefaultContractResolver)?.NamingStrategy is CamelCaseNamingStrategy;
        set
        {
            if (ContractResolver is DefaultContractResolver resolver)
            {
                if (value && resolver.NamingStrategy is not CamelCaseNamingStrategy)
                    resolver.NamingStrategy = new CamelCaseNamingStrategy();
                else if (!value)
                    resolver.NamingStrategy = new DefaultNamingStrategy();
            }
        }
    }
}

/// <summary>
/// Contract resolver for table items; names are camelCase unless a JsonProperty names them.
/// </summary>
public class DatasyncContractResolver : DefaultContractResolver
{
    public DatasyncContractResolver()
    {
        NamingStrategy = new CamelCaseNamingStrategy();
    }
}
