/*
 * Records which target id each source id was copied to, and builds ids in the DataSync form.
 */
using DorneBex.DataSync.Model.Helpers;

using System.Diagnostics.CodeAnalysis;

namespace DorneBex.DataSync.Data;

public class IdMapper
{
    private readonly Dictionary<string, string> _idMap = new();

    public IReadOnlyDictionary<string, string> Map => _idMap;

    /// <summary>
    /// With ensureUnique, a salted normalized id is used; otherwise an id that already matches
    /// ValidIdRegex is kept. Ids over 32 characters keep the first character plus the last 31, so
    /// 40 characters become id[0] + id[9..]. The result is lowercased, with trailing underscores
    /// trimmed.
    /// </summary>
    public static string GetDataSyncCompliantId(string sourceId, bool ensureUnique, bool underscoreCase = false)
    {
        string? newId = ensureUnique
            ? JsonSerializeHelper.NormalizeId(sourceId, includeSalt: true, underscoreCase: underscoreCase) ?? UintaId.New()
            : JsonSerializeHelper.ValidIdRegex.IsMatch(sourceId)
            ? sourceId
            : JsonSerializeHelper.NormalizeId(sourceId, false, underscoreCase);

        // Truncate the id if it is longer than 32 characters (DataSync max).
        newId = (newId ?? UintaId.New()) switch
        {
            { Length: > 32 } id => id[0] + id[^31..],
            var id => id
        };

        return newId.ToLowerInvariant().TrimEnd('_');
    }

    public void MapId(string sourceId, string targetId)
    {
        // Mapping a source id again to the same target is allowed; a different target throws.
        if (_idMap.TryGetValue(sourceId, out string? existingTarget) && existingTarget != targetId)
        {
            throw new InvalidOperationException($"Source ID {sourceId} is already mapped to {existingTarget} and cannot be mapped to {targetId}");
        }

        _idMap[sourceId] = targetId;
    }

    public bool TryGetId(string sourceId, [MaybeNullWhen(false)] out string mappedId)
    {
        return _idMap.TryGetValue(sourceId, out mappedId);
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unmapped id, unlike TryGetId.
    /// </summary>
    public string GetId(string sourceId) => _idMap[sourceId];
}
