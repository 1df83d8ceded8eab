/*
 * Maps one or more source fields onto a select-list trait, turning raw text into list item
 * references. Non-blank values are read from each source field in order. Text spanning several
 * lines is split into non-blank lines, keeping all of them only for a multi-select list and
 * otherwise just the first. Each piece is looked up in storage: a single match or an exact text
 * match yields the item's id and text. If nothing fits and users may add items, a new item is
 * stored and its id is returned; otherwise the value is logged and dropped. Without list options,
 * values pass through unchanged.
 */
using Microsoft.Extensions.Logging;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Template;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// For use as a non-multiple-select list
/// </summary>
internal class MappedImportableSelectList : MappedImportableField
{
    public MappedImportableSelectList(Trait trait, ImportableField[] sourceFields, IDataStorage storage)
        : base(trait, sourceFields)
    {
        SelectListTrait = trait;
        Storage = storage;
        // SourceFields is inherited and already set by the base constructor, so an empty array is
        // rejected here.
        if (SourceFields.Count == 0)
        {
            throw new ArgumentException("At least one source field should be provided for a mapping");
        }
    }

    public Trait SelectListTrait { get; }
    public IDataStorage Storage { get; }

    private SelectListOptions? _listOptions;

    /// <summary>
    /// The options are cached on first read, but while the trait's metadata yields null they are
    /// looked up again on each access.
    /// </summary>
    public SelectListOptions? ListOptions => _listOptions ??= SelectListTrait.MetaData?.SelectListOptions;
    /// <summary>
    /// Because "\r\n" comes first, a Windows line break splits once rather than leaving an empty
    /// piece between \r and \n.
    /// </summary>
    private static readonly string[] Separator = ["\r\n", "\n", "\r"];

    public override async IAsyncEnumerable<ParsedFieldValue<string>> GetString(IParsedFieldImportableRecord record)
    {
        foreach (var field in SourceFields)
        {
            await foreach (var sourceValue in record.GetString(field))
            {
                if (string.IsNullOrWhiteSpace(sourceValue.Value)) continue;
                List<ParsedFieldValue<string>> splitValues;
                if (sourceValue.Value.Contains('\r') || sourceValue.Value.Contains('\n'))
                {
                    var splitValue = sourceValue.Value.Split(Separator, StringSplitOptions.None).Where(y => !string.IsNullOrWhiteSpace(y));
                    // Example: "A\n\nB" splits into "A", "", "B"; the blank is dropped, giving A
                    // and B for a multi-select list or only A otherwise. Each piece is used as
                    // both constructor arguments.
                    splitValues = splitValue.Take(((bool?)ListOptions?.IsMultiSelect!) == true ? int.MaxValue : 1)
                            .Select(x => new ParsedFieldValue<string>(x, x)).ToList();
                }
                else
                {
                    splitValues = [sourceValue];
                }
                foreach (var parsedValue in splitValues)
                {
                    if (ListOptions != null)
                    {
                        var spItems = await SelectListOptions.FindListItems(Storage, parsedValue.SimpleTextValue, SelectListTrait).ConfigureAwait(true);
                        var items = spItems.ToArray();
                        if (items.Length == 1)
                        {
                            yield return new ParsedFieldValue<string>(items[0].Id, items[0].Text);
                            continue;
                        }
                        // With zero or several candidates, this takes the first item whose text
                        // equals the parsed Value exactly, using ordinal comparison.
                        var namedItem = spItems.FirstOrDefault(x => x.Text == parsedValue.Value);
                        if (namedItem != null)
                        {
                            yield return new ParsedFieldValue<string>(namedItem.Id, namedItem.Text);
                            continue;
                        }
                        if (ListOptions.UserCanAdd == true)
                        {
                            var newValue = new SelectListItem(Model.Helpers.UintaId.New(), parsedValue.SimpleTextValue);
                            Storage.Logger.LogInformation($@"Inserting new {SelectListTrait.Name} select list item '{parsedValue.SimpleTextValue}'");
                            await SelectListOptions.InsertListItem(newValue, Storage, SelectListTrait, false).ConfigureAwait(true);
                            // Keeps the parsed value's other parts and replaces only Value with
                            // the new item's id.
                            yield return parsedValue with { Value = newValue.Id };
                        }
                        else
                        {
                            Storage?.Logger.LogInformation($@"No matching select list item '{parsedValue.SimpleTextValue}' found and new values can't be added to import {TargetTrait.Name} from {record.Descriptor?.Name}");
                        }
                        // When a list is configured, an unmatched piece yields nothing and never
                        // falls through to the raw value below.
                        continue;
                    }
                    yield return parsedValue;
                }
            }
        }
    }
}
