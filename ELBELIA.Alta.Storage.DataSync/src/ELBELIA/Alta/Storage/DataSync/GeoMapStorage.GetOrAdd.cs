using DorneBex.DataSync;
using DorneBex.DataSync.Model;

namespace ELBELIA.Alta.Storage.DataSync;

/// <summary>
/// The template look-ups that MirusTemplate runs against the storage, and the guard that the
/// retried writes run first.
/// </summary>
public partial class GeoMapStorage
{
    /// <summary>
    /// Returns the stored object with the same ID, or stores the given one and returns it.
    /// </summary>
    internal async ValueTask<T> GetOrAdd<T>(T data) where T : UintaObject
    {
        if (await LookupAsync<T>(data.Id).ConfigureAwait(false) is { } existing)
            return existing;

        await Insert(data).ConfigureAwait(false);
        return data;
    }

    /// <summary>
    /// Returns the stored object with the same ID, else the first stored object the predicate
    /// matches (for a record type trait, among its record type's traits), or stores the given one
    /// and returns it.
    /// </summary>
    internal async ValueTask<T> GetOrAdd<T>(T data, Func<T, bool> matches) where T : UintaObject
    {
        return await FindExisting(data, matches).ConfigureAwait(false) ?? await GetOrAdd(data).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds the stored trait the way <see cref="GetOrAdd{T}(T, Func{T, bool})"/> does, the predicate
    /// taking the given trait's name. When <paramref name="update"/> is set, a trait found is
    /// overwritten with the given trait's values under its own ID.
    /// </summary>
    internal async ValueTask<Trait> GetOrAdd(Trait trait, bool update, Func<string, Trait, bool> matches)
    {
        var name = trait.Name ?? string.Empty;
        if (await FindExisting(trait, t => matches(name, t)).ConfigureAwait(false) is not { } existing)
        {
            await Insert(trait).ConfigureAwait(false);
            return trait;
        }

        if (!update)
            return existing;

        await Update(UintaObject.Copy(trait, existing.Id)).ConfigureAwait(false);
        return await LookupAsync<Trait>(existing.Id).ConfigureAwait(false) ?? existing;
    }

    private async ValueTask<T?> FindExisting<T>(T data, Func<T, bool> matches) where T : UintaObject
    {
        if (await LookupAsync<T>(data.Id).ConfigureAwait(false) is { } sameId)
            return sameId;

        // A record type trait belongs to its record type, so only that record type's traits can
        // match it.
        if (data is RecordTypeTrait recordTypeTrait)
            return (await GetRecordTypeTraits(recordTypeTrait.RecordTypeId).ConfigureAwait(false)).OfType<T>().FirstOrDefault(matches);

        await foreach (var candidate in FetchWhere(matches).ConfigureAwait(false))
            return candidate;

        return null;
    }

    /// <summary>
    /// Throws when this async flow is inside a transaction that another storage opened: the
    /// transaction state is kept per flow, so the writes would nest in that storage's savepoint
    /// instead of one of this storage's own.
    /// </summary>
    private void GuardUpdateAgainstForeignTransaction()
    {
        if (TransactionInProgress && !this.HasPendingTransaction())
        {
            throw new InvalidOperationException(
                $"The map {MapProjectIdentifier.Name} cannot be written inside a transaction of another storage");
        }
    }
}
