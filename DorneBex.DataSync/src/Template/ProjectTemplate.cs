/*
 * Holds a project template (info, record types, traits, record-trait links, template data, spatial
 * reference and vertical datum) and converts it to and from JSON. Both directions share one static
 * settings object, so the same fields are dropped and the same naming applies either way. SaveFile
 * renames the template to match the target file before writing. ValidateTemplate first builds a
 * ProjectTemplateCache from the template and then, if any record types exist, loads it into a
 * ProjectTemplateDatabase. Any failure in either step comes back as an InvalidTemplateException.
 */
using System.Diagnostics;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace DorneBex.DataSync.Template;

public class ProjectTemplate
{
    public const string Extension = ".json";

    public ProjectTemplate(
        TemplateInfo templateInfo,
        List<RecordType> recordTypes,
        List<Trait> traits,
        List<RecordTypeTrait> recordTraits)
    {
        TemplateInfo = templateInfo;
        RecordTypes = recordTypes;
        Traits = traits;
        RecordTraits = recordTraits;
    }

    [JsonProperty(PropertyName = "info")] public TemplateInfo TemplateInfo { get; set; }

    [JsonProperty(PropertyName = "recordTypes")]
    public List<RecordType>? RecordTypes { get; set; }

    [JsonProperty(PropertyName = "traits")] public List<Trait>? Traits { get; set; }

    [JsonProperty(PropertyName = "recordTraits")]
    public List<RecordTypeTrait>? RecordTraits { get; set; }

    [JsonProperty(PropertyName = "templateData")]
    public List<TemplateData>? TemplateData { get; set; }

    [JsonProperty(PropertyName = "srid", NullValueHandling = NullValueHandling.Ignore)]
    public int? Srid { get; set; }

    /// <summary>
    /// Separate from SRID instead of using SRID's geoid ID to ease backwards compatibility,
    /// interpretation / implenetation in other clients, and for humans reading / writing templates.
    /// </summary>
    [JsonProperty(PropertyName = "verticalDatum", DefaultValueHandling = DefaultValueHandling.Ignore)]
    [JsonConverter(typeof(StringEnumConverter))]
    public VerticalDatum VerticalDatum { get; set; }

    [JsonProperty(PropertyName = "geoidModel", NullValueHandling = NullValueHandling.Ignore)]
    public GeoidModelReference? GeoidModel { get; set; }

    /// <summary>
    /// Recomputed on every read from the ProjectHierarchy entries in TemplateData, ordered by Index
    /// and projected to their RecordTypeId. Entries with Index 2, 0, 1 give the ids in order 0, 1,
    /// 2. Null when TemplateData is null, and an empty list when it has no such entries.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string>? ProjectHierarchy => TemplateData?
        .Where(t => t.DataType == TemplateDataType.ProjectHierarchy)
        .OrderBy(t => t.Index)
        .Select(t => t.RecordTypeId!)
        .ToList();

    /// <summary>
    /// The null-forgiving operator makes the return type non-null, but the result comes straight
    /// from JsonConvert.
    /// </summary>
    public static ProjectTemplate Deserialize(string serialized) =>
        JsonConvert.DeserializeObject<ProjectTemplate>(serialized, SerializerSettings)!;

    public string Serialize(Formatting formatting = Formatting.Indented) =>
        JsonConvert.SerializeObject(this, formatting, SerializerSettings);

    /// <summary>
    /// Mutates this instance: the stored name is set to the file name before serializing, so the
    /// saved JSON always matches its file. For "templates/Roads.json" the name becomes "Roads".
    /// </summary>
    public async Task SaveFile(string filePath)
    {
        var fileName = Path.GetFileNameWithoutExtension(filePath);

        if (TemplateInfo.Name != fileName)
        {
            // TemplateInfo is replaced with a modified copy rather than edited in place.
            TemplateInfo = TemplateInfo with { Name = fileName };
        }

        await File.WriteAllTextAsync(filePath, Serialize());
    }

    /// <summary>
    /// Built once, on first use of the type, and reused by Deserialize and Serialize.
    /// </summary>
    internal static readonly JsonSerializerSettings SerializerSettings = GetSerializerSettings();

    internal static JsonSerializerSettings GetSerializerSettings(IContractResolver ignoreNonTemplateResolver) =>
        new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = ignoreNonTemplateResolver,
        };

    /// <summary>
    /// Configures the resolver that strips per-user and local bookkeeping fields from UintaData and
    /// camel-cases the remaining names.
    /// </summary>
    private static JsonSerializerSettings GetSerializerSettings()
    {
        var ignoreNonTemplateResolver = new PropertyRenameAndIgnoreSerializerContractResolver();

        // These are the serialized JSON names.
        ignoreNonTemplateResolver.IgnoreProperty(typeof(UintaData),
        [
            "localCreated",
            "localUpdated",
            "ownedBy",
            "updatedBy",
            "version"
        ]);

        // These are the C# member names. EntityType appears only in this list and "version" only
        // in the first.
        ignoreNonTemplateResolver.IgnoreProperty(typeof(UintaData),
        [
            nameof(UintaData.LocalCreated),
            nameof(UintaData.LocalUpdated),
            nameof(UintaData.OwnedById),
            nameof(UintaData.UpdatedById),
            nameof(UintaData.EntityType),
        ]);

        ignoreNonTemplateResolver.NamingStrategy = new CamelCaseNamingStrategy();

        return GetSerializerSettings(ignoreNonTemplateResolver);
    }

    public async Task ValidateTemplate(ILogger logger)
    {
        try
        {
            // Constructing the cache is the first check; an exception here skips the database step
            // and goes to the catch block.
            var cache = new ProjectTemplateCache(this);

            // If we make it here, the template is fine
            logger.LogDebug("Template can be converted to a valid dictionary cache");

            if (cache.RecordTypeDictionary.Count > 0)
            {
                // Try to install it in a database, that will find any that aren't in the JSON
                var db = new ProjectTemplateDatabase(string.Empty, logger);

                await db.LoadProjectTemplate(this);
            }
        }
        catch (Exception ex)
        {
            // Logs the full exception text through Trace before wrapping it, so the inner details
            // are recorded even if the caller only reads the outer message.
            Trace.WriteLine($"Template failed to validate: {ex}", "ERROR");

            // Re-throw with a clean message
            throw new InvalidTemplateException("Failed to validate template", ex);
        }
    }
}
