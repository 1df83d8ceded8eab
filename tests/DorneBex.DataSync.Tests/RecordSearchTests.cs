/*
 * Tests record searches and filter handling against a local project whose template has two record
 * types, Site and Well, both linked to one string trait, Colour. InitializeAsync creates the
 * project before each test, and DisposeAsync closes it and removes its folder. InsertRecord stores
 * a record with a colour value through the single trait link of its type. The last two tests need
 * no storage and check JSON round-tripping of TraitFilter and value equality of metadata.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Logic;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Record = DorneBex.DataSync.Model.Record;

namespace DorneBex.DataSync.Tests;

/// <summary>
/// Record searches, trait filters and metadata of a local project, as forms and lists use them.
/// </summary>
public sealed class RecordSearchTests : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory("datasync").FullName;
    private readonly SynchronizableDataStorage _storage = new(NullLogger.Instance);
    private readonly ProjectUser _user = new("user1", "User", "user@example.org", Role.Owner);
    private readonly RecordType _site = new("Site", 4, "#e53935");
    private readonly RecordType _well = new("Well", 5, "#1e88e5");
    private readonly Trait _colour = new("Colour", DataType.String);

    public async Task InitializeAsync()
    {
        var template = new ProjectTemplate(new TemplateInfo("Survey", 1, "#ffffff"), [_site, _well], [_colour],
            [new RecordTypeTrait(_site, _colour), new RecordTypeTrait(_well, _colour)]);
        var info = new LocalStorageInfo("Survey", "", "p1", true, Path.Combine(_folder, "survey.db"), _user.Id, "#ffffff", 1, _folder);
        await _storage.Create(info, _user, template);
    }

    public async Task DisposeAsync()
    {
        await _storage.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Single holds because the template links each record type to exactly one trait.
    /// </summary>
    private async Task InsertRecord(RecordType recordType, string name, string colour)
    {
        var recordTypeTrait = (await _storage.GetRecordTypeTraits(recordType)).Single();
        await _storage.Insert(new Record(name, recordType, new Dictionary<RecordTypeTrait, TraitDataBase>
        {
            [recordTypeTrait] = new StringTraitData(recordTypeTrait.Trait, colour, colour),
        }));
    }

    [Fact]
    public async Task Records_of_two_record_types_are_found_in_one_search()
    {
        await InsertRecord(_site, "North", "red");
        await InsertRecord(_well, "W1", "blue");

        var found = await _storage.SearchRecords(new RecordQuery { RecordTypeFilters = [_site.Id, _well.Id] });

        // Sorted, so the test does not depend on the order of the search results.
        Assert.Equal(["North", "W1"], found.Select(r => r.Name).Order());
    }

    [Fact]
    public async Task A_filtered_search_reads_on_past_a_page_whose_rows_the_filter_drops()
    {
        await InsertRecord(_site, "A", "red");
        await InsertRecord(_site, "B", "red");
        await InsertRecord(_site, "C", "blue");

        // With Limit 2 sorted by name, the first page is A and B. Both are red and dropped by the
        // filter, so C is found only if the search reads the next page. Running on the thread pool
        // with a 30 second wait makes a search that never returns fail instead of hanging.
        var search = Task.Run(() => _storage.SearchRecords(new RecordQuery
        {
            Limit = 2,
            SortOption = SortOption.Name,
            TraitFilters = [new TraitFilter(_colour.Id, "blue") { Comparison = Comparison.Equal }],
        }));

        Assert.Equal(["C"], (await search.WaitAsync(TimeSpan.FromSeconds(30))).Select(r => r.Name));
    }

    [Fact]
    public void A_stored_trait_filter_with_the_older_comparison_form_is_read_and_written()
    {
        // The older form carries the data type after a colon in "equal:String" and writes the
        // logic in lower case.
        var filter = JsonConvert.DeserializeObject<TraitFilter>(
            """{"trait_id":"t1","comparison":"equal:String","value":"red","logic_chain":"and"}""")!;

        Assert.Equal(("t1", Comparison.Equal, LogicOperator.And), (filter.TraitId, filter.Comparison, filter.ChainLogic));
        var json = JsonConvert.SerializeObject(filter);
        // Written back as the enum names alone, "Equal" and "And".
        Assert.Contains("\"comparison\":\"Equal\"", json);
        Assert.Contains("\"logic_chain\":\"And\"", json);
    }

    [Fact]
    public void Equal_conditional_logic_metadata_is_found_in_a_hash_set()
    {
        // Each call builds a new instance, so the set finds the second one only if equality and
        // hash code compare the nested values instead of references.
        RecordTypeTraitMetaData Make() => new()
        {
            SelectableValues = ["open", "closed"],
            ConditionalLogic = new ConditionalActionMetaData
            {
                ConditionFilters = [new TraitFilter("status", "closed") { Comparison = Comparison.Equal }],
                ThenActions = [new ConditionalAction { Type = ConditionalActionType.Show, TargetTraitId = "reason" }],
            },
        };

        Assert.Contains(Make(), new HashSet<RecordTypeTraitMetaData> { Make() });
    }
}
