using System;

namespace ELBELIA.Alta.Map;

/// <summary>
/// Helper that stores an object that comes from an identifier.
/// </summary>
public class IdentifierData
{
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="identifierDataKey">Key.</param>
    /// <param name="value">Value for identifier.</param>
    /// <param name="identifierType">Type of identifier.</param>
    public IdentifierData(IdentifierDataKey identifierDataKey, object value, DataType identifierType)
    {
        IdentifierType = identifierType;
        IdentifierDataKey = identifierDataKey;
        Value = value;
    }

    /// <summary>
    /// Gets identifier data key.
    /// </summary>
    public IdentifierDataKey IdentifierDataKey { get; }

    /// <summary>
    /// Gets identifier type.
    /// </summary>
    public DataType IdentifierType { get; }

    /// <summary>
    /// Gets value.
    /// </summary>
    public object Value { get; }

    /// <summary>
    ///     If object is IdentifierData then check <see cref="Equals(IdentifierData)"/>
    /// </summary>
    /// <param name="left">First object to compare to.</param>
    /// <param name="right">Second object to compare to.</param>
    /// <returns>
    ///     True if '<paramref name="left"/>' and '<paramref name="right"/>' are equal;
    ///     otherwise, false.
    /// </returns>
    public static bool operator ==(IdentifierData left, IdentifierData right)
    {
        return Equals(left, right);
    }

    /// <summary>
    ///     If object is IdentifierData then check <see cref="Equals(IdentifierData)"/>
    /// </summary>
    /// <param name="left">First object to compare to.</param>
    /// <param name="right">Second object to compare to.</param>
    /// <returns>
    ///     True if '<paramref name="left"/>' and '<paramref name="right"/>' are not equal;
    ///     otherwise, false.
    /// </returns>
    public static bool operator !=(IdentifierData left, IdentifierData right)
    {
        return !Equals(left, right);
    }

    /// <inheritdoc cref="object.Equals(object)"/>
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

        if (obj.GetType() != typeof(IdentifierData))
        {
            return false;
        }

        return Equals((IdentifierData)obj);
    }

    /// <inheritdoc cref="IEquatable{T}.Equals(T)"/>
    public bool Equals(IdentifierData other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Value is compared with object.Equals, so boxed numbers of different types, such as 1 and
        // 1.0, are not equal.
        return Equals(other.IdentifierDataKey, IdentifierDataKey) && Equals(other.Value, Value);
    }

    /// <inheritdoc cref="object.GetHashCode"/>
    public override int GetHashCode()
    {
        unchecked
        {
            // Leaves out IdentifierType, which keeps it consistent with Equals.
            return ((IdentifierDataKey != null ? IdentifierDataKey.GetHashCode() : 0) * 397) ^ (Value != null ? Value.GetHashCode() : 0);
        }
    }
}
