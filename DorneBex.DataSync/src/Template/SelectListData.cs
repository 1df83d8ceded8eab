using DorneBex.DataSync.Model.Helpers;
using System.Text.RegularExpressions;

namespace DorneBex.DataSync.Template;

/// <summary>
/// Wraps a template data casted as a selectable <see cref="MetaData.SelectListItem">item</see>, provides a ToString() for debugging, and ID related static helpers
/// </summary>
public record SelectListData : Model.TemplateData<Model.MetaData.SelectListItem>
{
    /// <summary>
    /// Creates an ID for a <see cref="MetaData.SelectListItem"/> based on the given <paramref name="itemId"/> and <paramref name="traitId">trait's GUID</paramref>
    /// </summary>
    /// <remarks>IDs are limited to 128 characters, so long IDs are normalized and combined with its namespace</remarks>
    public static string GenerateId(string itemId, string traitId)
    {
        // traitId must have at least five characters or the range throws; e.g. traitId "abcdef12",
        // itemId "red" gives "sv_abcde_red".
        var maybe = $"sv_{traitId[..5]}_{itemId}";
        return IsValidId(maybe) ? maybe : JsonSerializeHelper.NormalizeId(maybe);
    }

    /// <summary>
    /// One leading letter or digit plus up to 126 more characters from the set, so a valid ID is 1
    /// to 127 characters long.
    /// </summary>
    private static readonly Regex ValidIdRegex = new("^[a-zA-Z0-9][a-zA-Z0-9_.|:-]{0,126}$");
    /// <summary>
    /// Checks whether the given <paramref name="param"/> can be used as an ID for a <see cref="MetaData.SelectListItem"/>
    /// </summary>
    /// <remarks>IDs are limited to 128 characters</remarks>
    public static bool IsValidId(string param) => ValidIdRegex.IsMatch(param);

    /// <summary>
    /// A new selectable value of <paramref name="trait"/>, kept under the item's canonical id with
    /// the item id as its reserved name.
    /// </summary>
    public SelectListData(Model.MetaData.SelectListItem item, Model.Trait trait)
        : this(new Model.TemplateData(Model.TemplateDataType.SelectableValue, null, trait, ToMetaData(item),
            id: GenerateId(item.Id ?? Model.MetaData.SelectListItem.GenerateSelectListItemId(item.Text), trait.Id))
        {
            ReservedName = item.Id,
        })
    {
    }

    public SelectListData(Model.TemplateData internalData) : base(internalData)
    {
        // Only selectable-value data may be wrapped; anything else is rejected here instead of
        // being misread later.
        if (internalData.DataType != Model.TemplateDataType.SelectableValue)
            throw new InvalidOperationException("Template data is not of type selectable value");
    }
}
