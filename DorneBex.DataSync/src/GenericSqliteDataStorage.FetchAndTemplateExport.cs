/*
 * Answers the listing, presence and template export calls of a generic SQLite storage from the
 * record types, traits, record type traits, template data and records that the class's other
 * members return. FetchAll picks a source by the kind of T and streams its items. HasData stops at
 * the first record it finds. ExportTemplate gathers every list into a ProjectTemplate together
 * with the project's spatial settings, and template info is read and saved under the
 * "template_info" setting.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync;

/// <summary>
/// The IDataStorage and ITemplateStorage members a generic SQLite file answers from what it holds:
/// its tables as record types, its columns as traits, and the user that opened it.
/// </summary>
public partial class GenericSqliteDataStorage
{
    /// <summary>
    /// A generic SQLite file keeps no user table; its only user is the one that opened it.
    /// </summary>
    public async IAsyncEnumerable<IProjectUser> GetUsers()
    {
        // The awaited completed task only makes this an async iterator; at most one user is
        // yielded, and none when no user is set.
        await Task.CompletedTask;
        if (CurrentUser != null)
        {
            yield return CurrentUser;
        }
    }

    public async IAsyncEnumerable<T> FetchAll<T>() where T : UintaObject
    {
        switch (UintaDataTypeExtensions.GetDataType<T>())
        {
            case UintaDataType.ProjectUser:
                await foreach (var user in GetUsers())
                {
                    // Each user is wrapped in a ProjectUser before the type test, so items come
                    // out only when ProjectUser is a T.
                    if (new ProjectUser(user) is T item)
                        yield return item;
                }
                break;
            case UintaDataType.RecordType:
                // OfType drops any item of the list that is not a T.
                foreach (var item in (await GetRecordTypes()).OfType<T>())
                    yield return item;
                break;
            case UintaDataType.Trait:
                foreach (var item in (await GetTraits(new TraitQuery())).OfType<T>())
                    yield return item;
                break;
            case UintaDataType.RecordTypeTrait:
                foreach (var item in (await GetRecordTypeTraits(new RecordTraitQuery())).OfType<T>())
                    yield return item;
                break;
            case UintaDataType.TemplateData:
                foreach (var item in (await GetTemplateData(new TemplateDataQuery())).OfType<T>())
                    yield return item;
                break;
            case UintaDataType.Record:
                // Records are read one record type at a time, in the order GetRecordTypes returns
                // them, and streamed without being collected.
                foreach (var recordType in await GetRecordTypes())
                {
                    await foreach (var record in GetRecords(recordType))
                    {
                        if (record is T item)
                            yield return item;
                    }
                }
                break;
            case UintaDataType.Undefined:
            case UintaDataType.MetaData:
                // Undefined and MetaData are rejected as arguments; any other kind not listed
                // here, such as attachments, is not supported.
                throw new ArgumentException("Invalid type", nameof(T));
            default:
                throw new NotSupportedException($"A generic SQLite file cannot list every {typeof(T).Name}");
        }
    }

    /// <inheritdoc cref="FetchAll{T}"/>
    public IAsyncEnumerable<T> FetchWhere<T>(Func<T, bool> predicate) where T : UintaObject
        => FetchAll<T>().Where(predicate);

    public async Task<bool> HasData(RecordType recordType, bool recordsOnly = false)
    {
        // One record is enough: the loop returns on the first item without reading the rest.
        await foreach (var _ in GetRecords(recordType))
        {
            return true;
        }

        if (recordsOnly)
        {
            return false;
        }

        // With no records, a record type still has data when it has traits or child record types.
        return (await GetRecordTypeTraits(recordType)).Count > 0 || (await GetChildRecordTypes(recordType)).Count > 0;
    }

    public async Task<ProjectTemplate?> ExportTemplate(CancellationToken? cancellationToken = null)
    {
        Logger.LogDebug("Exporting template from " + ActiveDatabaseName);
        var recordTypes = (await GetRecordTypes()).ToList();
        // Cancellation is checked only between the reads, never during one.
        cancellationToken?.ThrowIfCancellationRequested();
        var traits = (await GetTraits(new TraitQuery())).ToList();
        cancellationToken?.ThrowIfCancellationRequested();
        var recordTypeTraits = (await GetRecordTypeTraits(new RecordTraitQuery())).ToList();
        cancellationToken?.ThrowIfCancellationRequested();
        // Sequence number template data are left out of the export.
        var templateData = (await GetTemplateData(new TemplateDataQuery()))
            .Where(t => t.DataType != TemplateDataType.SequenceNumber)
            .ToList();

        // With no saved template info, the template is named after the active database, with 0 and
        // an empty string for its other values.
        var templateInfo = await GetSetting<TemplateInfo>("template_info");
        return new ProjectTemplate(templateInfo ?? new(ActiveDatabaseName!, 0, string.Empty), recordTypes, traits, recordTypeTraits)
        {
            TemplateData = templateData,
            Srid = ProjectSrid,
            VerticalDatum = ProjectVerticalDatum,
            GeoidModel = ProjectGeoidModel,
        };
    }

    public async Task SaveProjectTemplateInfo(ProjectTemplateInfo info)
    {
        // An info equal to the current one is not saved again.
        if (ProjectTemplateInfo == info)
        {
            return;
        }

        await SaveSettingAsync("template_info", null, info.TemplateInfo);
        // The held value changes only after the save completes, so a failing save leaves the old
        // info in place.
        ProjectTemplateInfo = info;
    }
}
