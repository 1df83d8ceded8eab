/*
 * SQLite-net row recording that one trait depends on another. The unique composite index
 * "DependencyLink" orders its columns by the Order values, not by property order, so it is keyed
 * on (TraitName, DependencyTraitName). Each pair can therefore be stored only once.
 */
using SQLite;

namespace ELBELIA.Alta.Storage.Map.SQLite;

internal class TraitDependency
{
    [MaxLength(50)]
    [Indexed(Name = "DependencyLink", Order = 2, Unique = true)]
    public string DependencyTraitName { get; set; }

    [PrimaryKey]
    [AutoIncrement]
    public int Id { get; set; }

    [MaxLength(50)]
    [Indexed(Name = "DependencyLink", Order = 1, Unique = true)]
    public string TraitName { get; set; }

    /// <summary>
    /// Equality ignores Id, so two rows holding the same pair with different keys compare equal.
    /// </summary>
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

        // Requires the exact same runtime type, so a subclass instance never equals a base
        // instance.
        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((TraitDependency) obj);
    }

    public override int GetHashCode()
    {
        // Two null names give 0. Otherwise the result is (hash(DependencyTraitName) * 397) XOR
        // hash(TraitName), wrapping on overflow. String hashes can differ between processes, so
        // this value should not be persisted.
        unchecked
        {
            var result = (DependencyTraitName != null ? DependencyTraitName.GetHashCode() : 0);
            result = (result * 397) ^ (TraitName != null ? TraitName.GetHashCode() : 0);
            return result;
        }
    }

    protected bool Equals(TraitDependency other)
    {
        return string.Equals(DependencyTraitName, other.DependencyTraitName) && string.Equals(TraitName, other.TraitName);
    }
}
