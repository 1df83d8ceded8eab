/*
 * Wraps a map attribute object and caches its kind, name and display name. These are read once in
 * the constructor through the three static helpers; the object may be an Identifier, Trait,
 * Statistic or anything else. Equality and hashing use only the name and kind, so wrappers of
 * different objects with the same name and kind are equal. Three shared instances, for collection
 * date, quick note and sequence number, are created on first access and reused afterwards.
 */
using System;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.Spatial;

public class SpatialAttribute : IEquatable<SpatialAttribute>
{
    /// <summary>
    /// Each backing field stays null until its static property is first read.
    /// </summary>
    private static SpatialAttribute? _collectionDate;
    private static SpatialAttribute? _quickNote;
    private static SpatialAttribute? _sequence;

    
    /// <summary>
    /// Representation of the underlying <see cref="ELBELIA.Alta.Map.Trait"/> property
    /// </summary>
    /// <param name="spatialAttribute"></param>
    public SpatialAttribute(object? spatialAttribute)
    {
        // With a null attribute, kind, name and display name keep their defaults, and only
        // Attribute is set, to null.
        if (spatialAttribute != null)
        {
            SpatialAttributeType = GetAttributeType(spatialAttribute);
            Name = GetAttributeName(spatialAttribute);
            DisplayName = GetAttributeDisplayName(spatialAttribute);
        }

        Attribute = spatialAttribute;
    }

    public object? Attribute { get; }

    /// <summary>
    /// ??= builds the instance once and returns the same object on every later read.
    /// </summary>
    public static SpatialAttribute CollectionDate => _collectionDate ??=
        new SpatialAttribute(new Trait("__Date/Time", "Date/Time", DataType.DateTime));

    /// <summary>
    /// The display name of the attribute
    /// </summary>
    public string? DisplayName { get; }

    /// <summary>
    /// The name of the attribute
    /// </summary>
    public string? Name { get; }

    public static SpatialAttribute QuickNote => _quickNote ??=
        new SpatialAttribute(new Trait("__QuickNote", Resource.Quick_Note, DataType.String));

    public static SpatialAttribute SequenceNumber => _sequence ??=
        new SpatialAttribute(new Trait("__SEQ#", Resource.Sequence, DataType.Int));

    /// <summary>
    /// Type of attribute
    /// </summary>
    public SpatialAttributeType SpatialAttributeType { get; }

    /// <summary>
    /// Gets the display name of the given attribute
    /// </summary>
    /// <param name="attribute"></param>
    /// <returns></returns>
    public static string? GetAttributeDisplayName(object attribute)
    {
        // Checks run in the order Identifier, Trait, Statistic, so an object matching more than
        // one type gets the first match. Any other object yields null.
        if (attribute is Identifier identifier)
        {
            return identifier.DisplayName;
        }
        if (attribute is Trait trait)
        {
            return trait.DisplayName;
        }
        if (attribute is Statistic statistic) {
            return statistic.DisplayName;
        }

        return null;
    }

    /// <summary>
    /// Gets the name of the given attribute
    /// </summary>
    /// <param name="attribute"></param>
    /// <returns></returns>
    public static string? GetAttributeName(object attribute)
    {
        // Dispatches on GetAttributeType, so each cast matches the type just detected; Unknown
        // yields null.
        return GetAttributeType(attribute) switch
        {
            SpatialAttributeType.Identifier => ((Identifier)attribute).Name,
            SpatialAttributeType.Trait => ((Trait)attribute).Name,
            SpatialAttributeType.Statistic => ((Statistic)attribute).Name,
            SpatialAttributeType.Unknown => null,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Gets the spatial attribute type of the given attribute
    /// </summary>
    /// <param name="attribute"></param>
    /// <returns></returns>
    public static SpatialAttributeType GetAttributeType(object attribute)
    {
        if (attribute is Identifier)
        {
            return SpatialAttributeType.Identifier;
        }
        if (attribute is Trait)
        {
            return SpatialAttributeType.Trait;
        }
        if (attribute is Statistic)
        {
            return SpatialAttributeType.Statistic;
        }

        return SpatialAttributeType.Unknown;
    }

    /// <inheritdoc />
    public bool Equals(SpatialAttribute? other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // DisplayName and the wrapped object are ignored, so two Traits with the same name but
        // different display names compare equal.
        return Name == other.Name && SpatialAttributeType == other.SpatialAttributeType;
    }

    public static bool operator ==(SpatialAttribute? left, SpatialAttribute? right)
    {
        // The static object.Equals returns true for two nulls and false when only one is null.
        // Otherwise it calls the overridden Equals(object).
        return Equals(left, right);
    }

    public static bool operator !=(SpatialAttribute? left, SpatialAttribute? right)
    {
        return !Equals(left, right);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // The exact runtime types must match, so a derived instance never equals a base instance
        // through this overload.
        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((SpatialAttribute)obj);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        unchecked
        {
            // Combines the same two values that Equals compares, so equal objects get equal
            // hashes; unchecked lets the multiplication wrap. A null name contributes 0, leaving
            // the hash equal to the kind's numeric value.
            return ((Name != null ? Name.GetHashCode() : 0) * 397) ^ (int)SpatialAttributeType;
        }
    }
}
