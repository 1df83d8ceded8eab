/*
 * Reports, for a single project, how much data deleting a template would affect: the project's id
 * and name, and counts of records, links, trait data and template data. As a positional record,
 * two reports holding equal values compare equal, and all six values are fixed once constructed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync
{
    public record TemplateDeleteImpactPerProject(
        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        string ProjectId,

        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        string ProjectName,

        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        int RecordCount,

        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        int LinkCount,

        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        int TraitDataCount,

        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        int TemplateDataCount
    );
}
