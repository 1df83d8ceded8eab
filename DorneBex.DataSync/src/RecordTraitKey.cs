namespace DorneBex.DataSync;

/// <summary>
/// Cache key of a record type trait: its trait, its record type and, for a trait used more than
/// once on the record type, which use it is (0 for the first by sort order).
/// </summary>
internal readonly record struct RecordTraitKey(string TraitId, string RecordTypeId, int Index);
