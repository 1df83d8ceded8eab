using System.Data;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.MetaData;

/// <summary>
/// Encapsulates the MetaData for a multi-select trait.
/// </summary>
public record SelectListOptions
{
    /// <summary>
    /// Indicates the list allows multi-select
    /// </summary>
    [JsonProperty("multi")]
    public bool? IsMultiSelect { get; init; }

    /// <summary>
    /// Indicates whether the system should present an option to the operator to add new list items.
    /// </summary>
    [JsonProperty("add")]
    public bool? UserCanAdd { get; init; }

    /// <summary>
    /// Indicates that the option list should have colored items, using a <see cref="Colors"/> property.
    /// </summary>
    [JsonProperty("colored")]
    public bool? SupportsColor { get; init; }

    /// <summary>
    /// Indicates whether the system should present an option to the operator to delete list items.
    /// </summary>
    [JsonProperty("delete")]
    public bool? UserCanDelete { get; init; }

    /// <summary>
    /// Gets the color for an item, falls back to the items hashcode color
    /// </summary>
    /// <param name="item">The item</param>
    /// <returns>A string.</returns>
    public static string GenerateColorForItem(SelectListItem item)
    {
        // An explicit colour always wins over the palette.
        if (!string.IsNullOrEmpty(item.Color))
        {
            return item.Color;
        }

        // string.GetHashCode is randomised per process on .NET, so the fallback colour for the
        // same text can differ between runs and must not be persisted expecting stability.
        var hashCode = item.Text.GetHashCode();
        return GenerateColorFromCode(hashCode);
    }

    /// <summary>
    /// Uses the hashcode to generate a color from the <see cref="Colors"/> array
    /// </summary>
    /// <param name="hashCode">The hash code</param>
    /// <returns>A string.</returns>
    public static string GenerateColorFromCode(int hashCode)
    {
        // Widening to long before Math.Abs avoids the overflow exception on int.MinValue; e.g.
        // hashCode -40 gives 40 % 19 = 2, the third colour.
        var mod = (int)(Math.Abs((long)hashCode) % Colors.Count);
        return Colors[mod];
    }

    /// <summary>
    /// Colors from <see href="https://m2.material.io/design/color/the-color-system.html#tools-for-picking-colors"/>
    /// </summary>
    [JsonIgnore]
    public static IReadOnlyList<string> Colors { get; } = new List<string>
    {
        "#CFD8DC",
        "#ffcdd2",
        "#F8BBD0",
        "#E1BEE7",
        "#D1C4E9",
        "#C5CAE9",
        "#BBDEFB",
        "#B3E5FC",
        "#B2EBF2",
        "#B2DFDB",
        "#C8E6C9",
        "#DCEDC8",
        "#F0F4C3",
        "#FFF9C4",
        "#FFECB3",
        "#FFE0B2",
        "#FFCCBC",
        "#D7CCC8",
        "#E0E0E0"
    };

    /// <summary>
    /// Gets list items that match <paramref name="searchText"/> using a case-insensitive search.
    /// </summary>
    /// <param name="storage">The template storage</param>
    /// <param name="searchText">The search text</param>
    /// <param name="trait">The trait</param>
    /// <param name="limit">The number of matched items to query</param>
    /// <returns>The matching list items.</returns>
    public static async Task<IReadOnlyList<SelectListItem>> FindListItems(IDataStorage storage, string searchText, Trait trait, int? limit = null)
    {
        if (string.IsNullOrEmpty(searchText))
        {
            // Empty search text returns the sorted listing capped at 100 and ignores the caller's
            // limit.
            return await GetListOptions(storage, trait, limit: 100);
        }

        // The storage filter is on the metadata as a whole, so results are re-checked against the
        // item text below.
        var types = await storage.GetTemplateData(
            new TemplateDataQuery
            {
                TraitId = trait.Id,
                Type = TemplateDataType.SelectableValue,
                MetaDataContains = searchText,
                Limit = limit
            });
        var listItems = new List<SelectListItem>();
        foreach (var type in types)
        {
            var listData = type.ToSelectListData();
            // Culture-aware, case-insensitive match on the text only; matches found just in other
            // metadata are dropped, so fewer than limit items may come back.
            if (listData.Value.Text.Contains(searchText, StringComparison.CurrentCultureIgnoreCase))
            {
                listItems.Add(listData.Value);
            }
        }

        return listItems;
    }

    /// <summary>
    /// Looks up list data using <see cref="StringTraitData"/>
    /// </summary>
    /// <param name="storage">The template storage</param>
    /// <param name="traitData">The trait data</param>
    /// <param name="index">The index</param>
    /// <returns>The list item, if found.</returns>
    public static async Task<SelectListItem?> LookupListItem(IDataStorage storage, StringTraitData traitData, int index)
    {
        // Throws if index is outside traitData.Values.
        var id = traitData.Values[index];
        return await LookupListItem(storage, id, traitData.TraitId);
    }

    /// <summary>
    /// Searches the storage to find select option information with data.Id ="string_{<paramref name="id"></paramref>}" or the select list item ID matches and the
    /// data traitId ≠ traitId
    /// </summary>
    /// <param name="storage">The storage.</param>
    /// <param name="id">The identifier.</param>
    /// <param name="traitId">The trait identifier.</param>
    /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
    public static async Task<SelectListItem?> LookupListItem(IDataStorage storage, string id, string traitId)
    {
        var result = await LookupListData(storage, id, traitId);
        return result?.Value;
    }

    /// <summary>
    /// Attempts to find the select list option value for the trait.
    /// </summary>
    /// <param name="storage">The storage</param>
    /// <param name="id">The list item ID</param>
    /// <param name="traitId">The trait ID</param>
    public static async Task<SelectListData?> LookupListData(IDataStorage storage, string id, string traitId)
    {
        // first try the canonical ID look-up
        var canonicalId = SelectListData.GenerateId(id, traitId);
        // The canonical ID combines the item ID with the trait ID, so the same item ID under
        // another trait is not found by this step.
        TemplateData? result = await storage.LookupAsync<TemplateData>(canonicalId);
        if (result != null)
        {
            return result.ToSelectListData();
        }

        // defensively, try to check for the ID as the reserved name
        var types = await storage.GetTemplateData(
            new TemplateDataQuery { TraitId = traitId, ReservedName = id });
        // When several records share the reserved name, the first one returned by storage is used.
        var data = types.Count == 0 ? null : types.First();
        return data?.ToSelectListData();
    }

    /// <summary>
    /// Gets the available options for a select list editor for all trait data, filtered by <see cref="TemplateDataQuery.TraitId"/> and optionally by <see cref="TemplateDataQuery.Limit"/>
    /// </summary>
    /// <param name="storage">The storage</param>
    /// <param name="trait">The trait.</param>
    /// <param name="limit">The limit.</param>
    /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
    public static async Task<IReadOnlyList<SelectListItem>> GetListOptions(
        ITemplateStorage storage,
        Trait trait,
        int? limit = 100)
    {
        // leaving the storage query type generic for better results with mobile SQLite.
        IReadOnlyCollection<TemplateData> types =
            await storage.GetTemplateData(new TemplateDataQuery
            {
                Type = TemplateDataType.SelectableValue,
                TraitId = trait.Id,
                Limit = limit,
                OrderBy = SortOption.Updated,
            });

        // Order is by update time from storage until the sort below.
        var listItems = new List<SelectListItem>();

        foreach (TemplateData response in types)
        {
            listItems.Add(response.ToSelectListData().Value);
        }

        // if there was less than the limit there, sort them after they've been retrieved,
        // otherwise, too hard to sort with the limits.
        if (listItems.Count < limit)
        {
            listItems.Sort((i1, i2) => string.Compare(i1.Text, i2.Text, StringComparison.CurrentCultureIgnoreCase));
        }

        return listItems;
    }

    /// <summary>
    /// Inserts the list item, optionally with a new ID if one already exists with a different <see cref="SelectListItem.Text"/>
    /// </summary>
    /// <param name="item">The item to insert.</param>
    /// <param name="dataStorage">The data storage.</param>
    /// <param name="trait">The trait.</param>
    /// <param name="allowIdToChange">if set to <c>true</c> [allow identifier to change].</param>
    /// <returns>
    /// The inserted list data
    /// </returns>
    public static async Task<SelectListData> InsertListItem(SelectListItem item, IDataStorage dataStorage, Trait trait, bool allowIdToChange = false)
    {
        var data = item.ToSelectListData(trait);

        // The ID check runs on the converted data, so it uses the canonical ID that includes the
        // trait.
        var idExists = await data.Data.IdExistsInStorage(dataStorage);
        if (idExists)
        {
            dataStorage.Logger.LogWarning("Select list item ID " + item.Id + " already exists.");
            // Id is non-null here because an existing ID was just found for it.
            var existingItem = await LookupListData(dataStorage, item.Id!, trait.Id);
            // Same ID and same text is treated as already inserted and returned without writing,
            // making repeated inserts idempotent.
            if (existingItem?.Value.Text == item.Text)
            {
                dataStorage.Logger.LogWarning("The select list item matching " + item.Text + " already exists in the storage");
                return existingItem; // we have completed our task, this item was already added.
            }

            // If the ID exists but lookup returns nothing, the original data is inserted as is.
            if (existingItem != null)
            {
                if (!allowIdToChange)
                {
                    throw new DuplicateNameException($"The select list item ID {item.Id} is already used for {existingItem.Value.Text}, and cannot be inserted for {item.Text}. Change the ID before inserting.");
                }

                // The new ID gets a random four-character suffix; it is not checked again, so a
                // collision with the suffixed ID is not detected here.
                data = (item with { Id = item.Id + UintaId.New(4) }) // added the sufix can be a bit misleading because searching doesn't find the item.
                    .ToSelectListData(trait);
                // data.Value.Text is the inserted item's own text, not the colliding item's.
                dataStorage.Logger.LogWarning($"Changed select list item {item.Text} with ID {item.Id} to {data.Value.Id} to avoid collision with {data.Value.Text}");
            }
        }

        await data.Insert(dataStorage);
        return data;
    }
}
