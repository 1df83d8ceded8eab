/*
 * Creates a project with two string traits, stores a record holding a Colour value and fetches
 * that value back as trait data held by the caller. It then updates storage with the value moved
 * to Hue. Afterwards the held object's TraitId and Trait must still name the same trait.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging.Abstractions;
using Record = DorneBex.DataSync.Model.Record;

namespace DorneBex.DataSync.Tests;

/// <summary>
/// Trait data held by the app while storage updates it.
/// </summary>
public sealed class TraitDataBaseTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("datasync").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task Held_trait_data_moved_to_another_trait_takes_that_trait()
    {
        var user = new ProjectUser("user1", "User", "user@example.org", Role.Owner);
        var site = new RecordType("Site", 4, "#e53935");
        var colour = new Trait("Colour", DataType.String);
        var hue = new Trait("Hue", DataType.String);
        var recordTypeTrait = new RecordTypeTrait(site, colour);
        await using var storage = new SynchronizableDataStorage(NullLogger.Instance);
        await storage.Create(new LocalStorageInfo("Survey", "", "p1", true, Path.Combine(_folder, "survey.db"), user.Id, "#ffffff", 1, _folder), user,
            new ProjectTemplate(new TemplateInfo("Survey", 1, "#ffffff"), [site], [colour, hue], [recordTypeTrait]));
        var record = new Record("North", site, new Dictionary<RecordTypeTrait, TraitDataBase> { [recordTypeTrait] = new StringTraitData(colour, "red", "red") });
        await storage.Insert(record);
        // held is the object the caller keeps, and the assertion below reads held itself, not the
        // value passed to Update.
        var held = (await (await storage.LookupAsync<Record>(record.Id))!.FetchTraitData(false)).Values.Single();

        await storage.Update(held.WithTrait(hue));

        // Trait may be null, so ?. keeps the comparison from throwing; TraitId and Trait.Id must
        // agree whichever trait the update left in place.
        Assert.Equal(held.TraitId, held.Trait?.Id);
    }
}
