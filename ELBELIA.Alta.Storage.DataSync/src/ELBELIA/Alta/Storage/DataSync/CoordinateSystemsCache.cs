/*
 * Every ICoordinateSystemsCache member completes at once without storing anything, returning empty
 * sequences, null or completed tasks. No state is shared, so calls may come in any order and Close
 * or DisposeAsync may repeat harmlessly.
 */
using DorneBex.Gis.CoordinateSystems;
using ProjNet.CoordinateSystems;

namespace ELBELIA.Alta.Storage.DataSync;

// The real implementation stores recently used CRSs in a production .db file, which ends up locking that file.
// We are fine disabling it for IO.Tool (and our unit tests) since we don't use CRS's.

internal class CoordinateSystemsCache : ICoordinateSystemsCache, IAsyncDisposable
{
    public ValueTask DisposeAsync() {
        return ValueTask.CompletedTask;
    }

    public Task Close() {
        return Task.CompletedTask;
    }

    /// <summary>
    /// limit is ignored; the result is empty for any value.
    /// </summary>
    public Task<IEnumerable<IRecentSridInfo>> GetRecent(int limit = 10) {
        return Task.FromResult(Enumerable.Empty<IRecentSridInfo>());
    }

    public Task<IEnumerable<IRecentSridInfo>> GetRecent() {
        return Task.FromResult(Enumerable.Empty<IRecentSridInfo>());
    }

    /// <summary>
    /// Yields null for any srid and markAsRecent, so callers must handle a null system.
    /// </summary>
    public Task<CoordinateSystem> Lookup(long srid, bool markAsRecent = false) {
        return Task.FromResult((CoordinateSystem)null);
    }

    public Task<IEnumerable<CoordinateSystem>> Search(string text) {
        return Task.FromResult(Enumerable.Empty<CoordinateSystem>());
    }

    public Task<IEnumerable<CoordinateSystem>> Search(string text, bool filterGeographic, bool filterGeocentric = false,
        bool filterProjected = false) {
        return Task.FromResult(Enumerable.Empty<CoordinateSystem>());
    }

    public Task UpdateRecent(IRecentSridInfo recentlyUsed) {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns an empty array, not null, despite the nullable return type.
    /// </summary>
    public Task<IReadOnlyList<CoordinateSystemMatch>?> SearchMatches(string text, bool filterGeographic, bool filterGeocentric = false,
        bool filterProjected = false, CancellationToken cancellationToken = default) {
        return Task.FromResult<IReadOnlyList<CoordinateSystemMatch>?>(Array.Empty<CoordinateSystemMatch>());
    }

    public Task<CrsAreaOfUse?> GetAreaOfUse(long srid) {
        return Task.FromResult<CrsAreaOfUse?>(null);
    }

    /// <summary>
    /// Synchronous, unlike most members here, and always null.
    /// </summary>
    public CrsDatumShiftParameters? GetDatumShift(long srid) {
        return null;
    }

    /// <summary>
    /// Discards its input, so a later Lookup of the same srid still returns null.
    /// </summary>
    public Task Add(IInfo coordinateSystem, int srid) {
        return Task.CompletedTask;
    }
}
