/*
 * SQLite-net row assigning a trait to a template, with SortOrder carrying position. The unique
 * index "TemplateMapping" is keyed on (TemplateName, TraitName), so a trait appears at most once
 * per template.
 */
using SQLite;

namespace ELBELIA.Alta.Storage.Map.SQLite;

internal class TraitTemplateLink
{
    [PrimaryKey]
    [AutoIncrement]
    public int Id { get; set; }

    public int SortOrder { get; set; }

    [MaxLength(50)]
    [Indexed(Name = "TemplateMapping", Order = 1, Unique = true)]
    public string TemplateName { get; set; }

    [MaxLength(50)]
    [Indexed(Name = "TemplateMapping", Order = 2, Unique = true)]
    public string TraitName { get; set; }

    /// <summary>
    /// Equality ignores both Id and SortOrder. Two links for the same template and trait compare
    /// equal even at different positions.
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

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((TraitTemplateLink) obj);
    }

    public override int GetHashCode()
    {
        // Two null names give 0. Otherwise the result is (hash(TraitName) * 397) XOR
        // hash(TemplateName), wrapping on overflow. The order of the terms need not match the
        // index column order.
        unchecked
        {
            var result = (TraitName != null ? TraitName.GetHashCode() : 0);
            result = (result * 397) ^ (TemplateName != null ? TemplateName.GetHashCode() : 0);
            return result;
        }
    }

    protected bool Equals(TraitTemplateLink other)
    {
        return string.Equals(TraitName, other.TraitName) && string.Equals(TemplateName, other.TemplateName);
    }
}
