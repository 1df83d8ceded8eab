/*
 * Stores the mutable trait data of a record keyed by RecordTypeTrait and, when built from
 * immutable data, keeps that source so it can report whether anything changed. HasChanges compares
 * the current entries with that source, and equality and hashing are based on it rather than on
 * the current entries. ToImmutableData converts every entry back.
 */
using DorneBex.DataSync.Model.TraitData;

namespace DorneBex.DataSync.Model.Mutable;

public class MutableRecordData : Dictionary<RecordTypeTrait, IMutableTraitData>, IEquatable<MutableRecordData>
{
    /// <summary>
    /// Set only by the constructor that takes immutable data; it stays null after construction from
    /// mutable values.
    /// </summary>
    private readonly IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> _original;

    public MutableRecordData(IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> data)
    {
        _original = data;

        foreach (var pair in data)
        {
            Add(pair.Key, MutableTraitData.Create(pair.Value));
        }
    }

    public MutableRecordData(Dictionary<RecordTypeTrait, IMutableTraitData> data)
    {
        foreach (var pair in data)
        {
            Add(pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// Returns true when there is no source, the counts differ, a key is missing from the source,
    /// or any value reports changes. For example, with two source entries, removing one and adding
    /// a new key keeps the count at 2 but fails the key check.
    /// </summary>
    public bool HasChanges
    {
        get
        {
            if (_original == null)
            {
                return true;
            }

            if (_original.Count != Count)
            {
                return true;
            }

            foreach (var pair in this)
            {
                if (!_original.ContainsKey(pair.Key))
                {
                    return true;
                }

                if (pair.Value.GetHasChanges())
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// The two _original sources are compared key by key with != on TraitDataBase. A null source
    /// matches another null or empty source.
    /// </summary>
    public bool Equals(MutableRecordData? other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (_original == null)
        {
            return other._original == null || other._original.Count == 0;
        }

        if (other._original == null)
        {
            return Count == 0;
        }

        if (_original.Count != other.Count)
        {
            return false;
        }

        foreach (var pair in _original)
        {
            if (!other._original.ContainsKey(pair.Key))
            {
                return false;
            }

            if (pair.Value != other._original[pair.Key])
            {
                return false;
            }
        }

        return true;
    }

    public static bool operator ==(MutableRecordData? left, MutableRecordData? right) => Equals(left, right);

    public static bool operator !=(MutableRecordData? left, MutableRecordData? right) => !Equals(left, right);

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((MutableRecordData)obj);
    }

    /// <summary>
    /// Consistent with Equals: the hash comes from _original and is 0 when there is none.
    /// </summary>
    public override int GetHashCode()
    {
        if (_original == null)
        {
            return 0;
        }

        return _original.GetHashCode();
    }

    public IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> ToImmutableData() => this.ToDictionary(k => k.Key, v => v.Value.ToImmutableObject());
}
