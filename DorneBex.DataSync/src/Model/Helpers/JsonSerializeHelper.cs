/*
 * Builds the Newtonsoft settings for sync and for metadata, and turns free text into identifiers.
 * Sync settings add the shared ProjectUserIdConverter to the Datasync defaults. Metadata settings
 * camel-case property names, drop nulls and swap Datasync's ISO date converter for
 * DateTimeOffsetUnixConverter, which can also read Unix-millisecond integers.
 */
using Microsoft.Datasync.Client.Serialization;
using Newtonsoft.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace DorneBex.DataSync.Model.Helpers;

/// <summary>
/// A helper class that provides JSON serialization functionality for Offline Data.
/// </summary>
public static class JsonSerializeHelper
{

    /// <summary>
    /// Allows 1 to 127 characters, and the first must be a letter or digit.
    /// </summary>
    public static readonly Regex ValidIdRegex = new (@"^[a-zA-Z0-9][a-zA-Z0-9_.|:-]{0,126}$");

    private static readonly ProjectUserIdConverter ProjectUserIdConverter = new();

    /// <summary>
    /// The custom serializer settings used for sync and metadata.
    /// </summary>
    public static DatasyncSerializerSettings SerializerSettings
    {
        get 
        {
            // Each access builds new settings; only the converter instance is shared.
            var dssSettings = new DatasyncSerializerSettings();
            dssSettings.Converters.Add(ProjectUserIdConverter);
            return dssSettings;
        }
     }

    /// <summary>
    /// Static serializer settings class for serializing metadata.
    /// </summary>
    public static readonly DatasyncSerializerSettings MetaDataSerializerSettings = new MetaDataJsonSerializerSettings();

    /// <summary>
    /// Static serializer settings class for serializing metadata.
    /// </summary>
    private class MetaDataJsonSerializerSettings : DatasyncSerializerSettings
    {
        /// <summary>
        /// Constructor for custom <see cref="DatasyncSerializerSettings"/>.
        /// </summary>
        public MetaDataJsonSerializerSettings()
        {
            ContractResolver = new DatasyncContractResolver() { NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy() { ProcessDictionaryKeys = false } };
            CamelCasePropertyNames = true;
            NullValueHandling = NullValueHandling.Ignore;
            var datasyncIsoDateConverter = Converters.OfType<Microsoft.Datasync.Client.Serialization.DatasyncIsoDateTimeConverter>().FirstOrDefault();

            // The ISO converter is removed so that the replacement handles DateTimeOffset.
            if (datasyncIsoDateConverter != null)
                Converters.Remove(datasyncIsoDateConverter);
            Converters.Add(new DateTimeOffsetUnixConverter());
        }
    }

    public static string? NormalizeId(string? idCandidate, bool includeSalt = true, bool underscoreCase = true)
    {
        var nacc = new StringBuilder();
        var canInsert = true;
        foreach (var c in idCandidate!)
        {
            var lastchar = nacc.Length == 0 ? '_' : nacc[^1];
            // With salt, the body stops at 18 characters, or at 19 when the last step added two.
            if (nacc.Length >= 18 & includeSalt)
                break;

            var hasChars = nacc.Length > 0;
            switch (c)
            {
                case (>= 'A') and (<= 'Z'):
                    // canInsert is true right after a capital, so a run of capitals stays together
                    // and only a new word gets '_': "MyTable" becomes "my_table" and "ABC" becomes
                    // "abc".
                    if (underscoreCase && !canInsert && hasChars && lastchar != '_')
                        nacc.Append('_');
                    nacc.Append(underscoreCase ? char.ToLowerInvariant(c) : c);
                    canInsert = true;
                    continue;
                case (>= 'a') and (<= 'z'):
                    nacc.Append(c);
                    break;
                case (>= '0') and (<= '9'):
                    // A leading digit gets "n_", so "9lives" becomes "n_9lives".
                    if (!hasChars)
                        nacc.Append("n_");
                    nacc.Append(c);
                    break;
                case '_' or '-':
                    if (!hasChars)
                        break;
                    nacc.Append(c);
                    break;
                default:
                    // Any other character gives one '_', but whitespace adds one even after an
                    // existing '_'. Leading ones are dropped.
                    if (hasChars && (lastchar != '_' || char.IsWhiteSpace(c)))
                    {
                        nacc.Append('_');
                    }
                    break;
            }
            canInsert = false;
        }

        if (nacc.Length > 0)
        {
            if (includeSalt)
            {
                // The salt is 11 minus the body length but at least 8 GUID hex digits:
                // "my_table_name" (13 characters) gets "_" plus 8, and "ab" gets "_" plus 9.
                var length = 11 - nacc.Length;
                if (length < 8)
                    length = 8;
                nacc.Append("_" + Guid.NewGuid().ToString("N").Substring(0, length));
            }
            if (nacc.Length > 125)
            {
                // Keeps the first 120 and the last 5 characters.
                return nacc.ToString(0, 120) + nacc.ToString(nacc.Length - 5, 5);
            }
            return nacc.ToString();
        }
        // Input that yields no characters returns null; idCandidate itself must not be null.
        return null;
    }
}
