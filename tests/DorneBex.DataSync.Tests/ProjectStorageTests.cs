/*
 * Exercises SynchronizableDataStorage on a real SQLite file. InitializeAsync creates a project
 * from a template with one record type and one trait, each test works through the storage, and
 * DisposeAsync closes the storage before deleting the folder. The tests cover record search and
 * change queuing, trait data lookup, record type traits used twice, transactions, settings,
 * attachments and template validation. InsertRecord is the shared path for adding a Site record
 * with a Colour value.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging.Abstractions;
using Record = DorneBex.DataSync.Model.Record;

namespace DorneBex.DataSync.Tests;

/// <summary>
/// A local project made from a template, through SynchronizableDataStorage as the app opens it.
/// </summary>
public sealed class ProjectStorageTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and database
    /// file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("datasync").FullName;
    private readonly SynchronizableDataStorage _storage = new(NullLogger.Instance);
    private readonly ProjectUser _user = new("user1", "User", "user@example.org", Role.Owner);
    private readonly RecordType _site = new("Site", 4, "#e53935");
    private readonly Trait _colour = new("Colour", DataType.String);

    /// <summary>
    /// The template links _site to _colour once, so GetRecordTypeTraits(_site) yields a single
    /// entry until a test inserts more links.
    /// </summary>
    public async Task InitializeAsync()
    {
        var template = new ProjectTemplate(new TemplateInfo("Survey", 1, "#ffffff"), [_site], [_colour], [new RecordTypeTrait(_site, _colour)]);
        var info = new LocalStorageInfo("Survey", "", "p1", true, Path.Combine(_folder, "survey.db"), _user.Id, "#ffffff", 1, _folder);
        await _storage.Create(info, _user, template);
    }

    /// <summary>
    /// The storage is disposed first, since the database file it has open lives in the folder being
    /// deleted.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _storage.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Keys the string value by the only record type trait Site has; Single throws if a test has
    /// already added a second Site trait.
    /// </summary>
    private async Task<Record> InsertRecord(string name, string colour)
    {
        var recordTypeTrait = (await _storage.GetRecordTypeTraits(_site)).Single();
        var record = new Record(name, _site, new Dictionary<RecordTypeTrait, TraitDataBase>
        {
            [recordTypeTrait] = new StringTraitData(recordTypeTrait.Trait, colour, colour),
        });
        await _storage.Insert(record);
        return record;
    }

    [Fact]
    public async Task Records_are_queried_by_trait_updated_and_deleted_with_their_changes_queued()
    {
        // Creating from the template already queues push operations, so counts are checked against
        // this baseline rather than against zero.
        var queuedByTemplate = _storage.PendingPushOperations;
        await InsertRecord("North", "red");
        var south = await InsertRecord("South", "blue");

        // Both records are Sites, so only the Colour filter with Equal on "blue" keeps North out
        // of the result.
        var blue = await _storage.SearchRecords(new RecordQuery
        {
            RecordTypeFilters = [_site.Id],
            TraitFilters = [new TraitFilter(_colour.Id, "blue") { Comparison = Comparison.Equal }],
        });
        Assert.Equal(["South"], blue.Select(r => r.Name));
        Assert.Equal(queuedByTemplate + 2, _storage.PendingPushOperations);

        var changes = new List<ChangeType>();
        // Subscribed only after the inserts, so the list ends up holding just the update and the
        // delete.
        _storage.DataChanged += (_, e) => changes.Add(e.ChangeType);
        await _storage.Update(south with { Name = "South ridge" });
        Assert.Equal("South ridge", (await _storage.LookupAsync<Record>(south.Id))!.Name);
        // The update joins the insert still waiting to be pushed.
        Assert.Equal(queuedByTemplate + 2, _storage.PendingPushOperations);

        await _storage.Delete(south);
        Assert.Null(await _storage.LookupAsync<Record>(south.Id));
        // A record deleted before it was pushed leaves nothing to push.
        Assert.Equal(queuedByTemplate + 1, _storage.PendingPushOperations);
        Assert.Equal([ChangeType.Update, ChangeType.Delete], changes);
    }

    [Fact]
    public async Task Trait_data_is_found_by_its_own_id()
    {
        var shape = new Trait("Shape", DataType.String);
        await _storage.Insert(shape);
        await _storage.Insert(new RecordTypeTrait(_site, shape));
        var traits = await _storage.GetRecordTypeTraits(_site);
        var colourTrait = traits.Single(t => t.TraitId == _colour.Id);
        var shapeTrait = traits.Single(t => t.TraitId == shape.Id);
        var record = new Record("North", _site, new Dictionary<RecordTypeTrait, TraitDataBase>
        {
            [colourTrait] = new StringTraitData(colourTrait.Trait, "red", "red"),
            [shapeTrait] = new StringTraitData(shapeTrait.Trait, "round", "round"),
        });
        await _storage.Insert(record);

        // The record is read back and its trait data fetched; the Id of the Shape entry, not the
        // Id of the trait, is what the query below is given.
        var shapeData = (await (await _storage.LookupAsync<Record>(record.Id))!.FetchTraitData(false)).Values.Single(t => t.TraitId == shape.Id);

        // The record holds a Colour row as well, so the TraitDataId must select only the Shape
        // row.
        var found = await _storage.GetTraitData<StringTraitData>(new TraitDataQuery { TraitDataId = shapeData.Id });

        Assert.Equal(["round"], found.Select(t => t.DisplayText));
    }

    [Fact]
    public async Task A_query_with_an_index_gives_only_that_entry_of_a_trait_used_twice()
    {
        // A second link of the same trait to Site, with its own id and SortOrder 1.
        var second = new RecordTypeTrait(_site, _colour, id: "Colour_2") { SortOrder = 1 };
        await _storage.Insert(second);

        // Colour is now linked twice, yet a query for index 0 returns exactly one entry, the
        // Colour_2 link.
        var found = await _storage.GetRecordTypeTraits(new RecordTraitQuery(_colour.Id, _site.Id, 0));

        Assert.Equal([second.Id], found.Select(t => t.Id));
    }

    [Fact]
    public async Task A_cached_record_type_counts_the_index_within_the_trait()
    {
        var shape = new Trait("Shape", DataType.String);
        await _storage.Insert(shape);
        // Shape at SortOrder 0 and a second Colour at 1 mean that a Colour link's position among
        // all Site traits differs from its position among Colour links.
        await _storage.Insert(new RecordTypeTrait(_site, shape) { SortOrder = 0 });
        await _storage.Insert(new RecordTypeTrait(_site, _colour, id: "Colour_2") { SortOrder = 1 });
        var first = (await _storage.GetRecordTypeTrait(_site, _colour, 0))!.Id;
        // This call comes between the two lookups, so the second lookup runs after all Site traits
        // have been loaded once.
        await _storage.GetRecordTypeTraits(_site);

        // Indexes 0 and 1 within Colour must give different links.
        Assert.NotEqual(first, (await _storage.GetRecordTypeTrait(_site, _colour, 1))!.Id);
    }

    [Fact]
    public async Task Writes_after_a_rolled_back_transaction_are_saved_to_the_file()
    {
        // Returning Rollback discards the insert made inside the transaction, and the insert that
        // follows runs outside any transaction.
        await _storage.DoInTransaction(async _ =>
        {
            await InsertRecord("Scrapped", "grey");
            return TransactionCompletionBehavior.Rollback;
        }, CancellationToken.None);
        await InsertRecord("North", "red");

        // A second connection on the same file sees only what was committed to it: the later
        // insert must be there and the scrapped one must not.
        using var reader = new SQLite.SQLiteConnection(Path.Combine(_folder, "survey.db"));
        Assert.Equal(["North"], reader.QueryScalars<string>("select name from uinta_record"));
    }

    [Fact]
    public async Task Saving_no_value_deletes_a_user_setting()
    {
        // The same key is saved under both setting types, so deleting the user copy can be told
        // apart from deleting both.
        await _storage.SaveSettingAsync("unit", null, "metric", SettingType.User);
        await _storage.SaveSettingAsync("unit", null, "project-wide", SettingType.Project);

        // The explicit type argument is needed because a bare null gives the compiler nothing to
        // infer T from.
        await _storage.SaveSettingAsync<string>("unit", null, null, SettingType.User);

        Assert.Null(await _storage.GetSetting<string>("unit", null, SettingType.User));
        Assert.Equal("project-wide", await _storage.GetSetting<string>("unit", null, SettingType.Project));
    }

    [Fact]
    public async Task Attachments_are_stored_with_their_record_and_found_again()
    {
        var record = await InsertRecord("North", "red");
        // The bytes 1, 2, 3 belong to attachment id photo1 and are linked to the record through
        // record.Id.
        var attachment = new Attachment(new AttachmentInfo("photo1", "photo.jpg"), record.Id, 0, [1, 2, 3], "photo.jpg", "image/jpeg");

        await _storage.Insert(attachment);

        Assert.True(await _storage.HasAttachment("photo1"));
        Assert.Equal([1, 2, 3], (await _storage.LookupAsync<Attachment>("photo1"))!.Data);
        // Attachments are counted by their own pending counter, apart from PendingPushOperations.
        Assert.Equal(1, _storage.PendingAttachmentPushOperations);
        Assert.False(await _storage.HasAttachment("photo2"));
    }

    [Fact]
    public async Task A_missing_table_fails_a_count_but_not_a_cleanup_of_attachments()
    {
        var record = await InsertRecord("North", "red");
        // Drops the attachment table with raw SQL, out from under the storage.
        _storage.ExecuteNonQuery("DROP TABLE uinta_attachment");

        // A count on the missing table passes the SQLite error through, and its message carries
        // SQLite's "no such table" text.
        var error = await Assert.ThrowsAsync<Microsoft.Datasync.Client.SQLiteStore.SQLiteException>(() => _storage.GetLocalCount("uinta_attachment"));
        Assert.Contains("no such table", error.SqliteMessage);
        // Cleaning up the record's attachments must finish without throwing even though the table
        // is gone.
        await _storage.DeleteLocalAttachments(record);
    }

    [Fact]
    public async Task A_template_whose_record_type_trait_names_a_missing_trait_is_refused()
    {
        var stray = new Trait("Stray", DataType.Number);
        // The link names stray, which is not in the template's trait list, so validation must
        // throw InvalidTemplateException.
        var template = new ProjectTemplate(new TemplateInfo("Broken", 1, null), [_site], [_colour], [new RecordTypeTrait(_site, stray)]);

        await Assert.ThrowsAsync<InvalidTemplateException>(() => template.ValidateTemplate(NullLogger.Instance));
    }
}
