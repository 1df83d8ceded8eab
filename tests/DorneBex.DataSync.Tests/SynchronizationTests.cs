/*
 * Syncs a local project against LocalSyncServer. The project is created with the server's URI and
 * a token provider that always hands out a fixed token. One test checks that an inserted record is
 * posted, the push queue empties, a record the server offers is pulled into storage, and
 * SyncCompleted reports the table change. The other checks that a delete the server answers with
 * 404 is removed from the queue without raising SyncFailed. Each test gets its own server, folder
 * and storage.
 */
using System.Net;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Record = DorneBex.DataSync.Model.Record;

namespace DorneBex.DataSync.Tests;

public sealed class SynchronizationTests : IAsyncLifetime
{
    /// <summary>
    /// Every token request returns the same string, and marking a token stale does nothing.
    /// </summary>
    private sealed class TestTokens(Uri backend) : IAuthorizationTokenProvider
    {
        public Uri BackendUri => backend;
        public Task<string> GetLicensedToken(ResilienceOptions? options = null) => Task.FromResult("test-token");
        public Task<string> GetUnlicensedToken() => Task.FromResult("test-token");
        public void MarkLicenseTokenAsStale() { }
    }

    private readonly LocalSyncServer _server = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("datasync").FullName;
    private readonly SynchronizableDataStorage _storage = new(NullLogger.Instance);
    private readonly ProjectUser _user = new("user1", "User", "user@example.org", Role.Owner);
    private readonly RecordType _site = new("Site", 4, "#e53935");

    public async Task InitializeAsync()
    {
        var colour = new Trait("Colour", DataType.String);
        var template = new ProjectTemplate(new TemplateInfo("Survey", 1, "#ffffff"), [_site], [colour], [new RecordTypeTrait(_site, colour)]);
        // The server URI is passed both in the storage info and as the backend of the token
        // provider.
        var info = new LocalStorageInfo("Survey", "sub1", "p1", false, Path.Combine(_folder, "survey.db"), _user.Id, "#ffffff", 1, _folder, _server.Uri);
        await _storage.Create(info, _user, template, new TestTokens(_server.Uri));
    }

    public async Task DisposeAsync()
    {
        await _storage.DisposeAsync();
        _server.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task Local_changes_are_pushed_and_remote_changes_pulled()
    {
        var north = new Record("North", _site, new Dictionary<RecordTypeTrait, TraitDataBase>());
        await _storage.Insert(north);
        // The remote row carries every field the pull reads for a record, with a service version
        // and timestamp.
        _server.Pullable["uinta_record"] =
        [
            new JObject
            {
                ["id"] = "remote1", ["name"] = "Remote", ["recordTypeId"] = _site.Id, ["traitData"] = "{}",
                ["recordDate"] = "2024-05-01T09:00:00.000Z", ["localCreated"] = "2024-05-01T09:00:00.000Z",
                ["localUpdated"] = "2024-05-01T09:00:00.000Z", ["ownedBy"] = "user1", ["updatedBy"] = "user1",
                ["version"] = "v7", ["updatedAt"] = "2024-05-01T10:00:00.000Z",
            },
        ];
        SyncCompletedEventArgs? completed = null;
        _storage.SyncCompleted += (_, e) => completed = e;

        await _storage.SynchronizeAsync();

        Assert.Contains("POST /tables/uinta_record", _server.Requests);
        Assert.Equal(0, _storage.PendingPushOperations);
        Assert.Equal("Remote", (await _storage.LookupAsync<Record>("remote1"))?.Name);
        // One change is counted for the record table.
        Assert.Equal(1, completed!.TableChanges["uinta_record"]);
    }

    [Fact]
    public async Task A_delete_the_service_no_longer_knows_is_dropped_from_the_queue()
    {
        var north = new Record("North", _site, new Dictionary<RecordTypeTrait, TraitDataBase>());
        await _storage.Insert(north);
        // The first sync pushes the insert, so the later delete is queued for a record the server
        // has already received.
        await _storage.SynchronizeAsync();
        await _storage.Delete((await _storage.LookupAsync<Record>(north.Id))!);
        Assert.Equal(1, _storage.PendingPushOperations);
        // Every delete on the record table now gets 404, as if the service no longer had the
        // record.
        _server.Failures["DELETE /tables/uinta_record/"] = HttpStatusCode.NotFound;
        var failed = false;
        _storage.SyncFailed += (_, _) => failed = true;

        await _storage.SynchronizeAsync();

        Assert.Contains($"DELETE /tables/uinta_record/{north.Id}", _server.Requests);
        Assert.Equal(0, _storage.PendingPushOperations);
        // The 404 empties the queue without raising SyncFailed.
        Assert.False(failed);
    }
}
