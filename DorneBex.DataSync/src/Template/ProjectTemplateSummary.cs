/*
 * Lightweight listing form of a template: its info plus record-type summaries, written under the
 * same "info" and "recordTypes" keys that ProjectTemplate uses.
 */
using Newtonsoft.Json;

namespace DorneBex.DataSync.Template;

public record ProjectTemplateSummary(TemplateInfo TemplateInfo, List<RecordTypeInfo> Forms)
{

    [JsonProperty("info")]
    public TemplateInfo TemplateInfo { get; init; } = TemplateInfo;

    [JsonProperty("recordTypes")]
    public List<RecordTypeInfo> Forms { get; init; } = Forms;
}
