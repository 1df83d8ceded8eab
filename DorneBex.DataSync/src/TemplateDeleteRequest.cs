/*
 * Carries a request to delete one template item, naming the master project, the kind of item and
 * the item's id. All three values are fixed at construction.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync
{
    public record TemplateDeleteRequest(
        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        string MasterProjectId,

        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        TemplateItemType ItemType,

        [property: SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Record must match JSON format")]
        string ItemId
    );
}
