using System;

namespace ELBELIA.Alta.Map;

/// <summary>
///   Helper that stores a data/identifier object's unique identifer(name/type) and/or it's plot.
/// </summary>
public class IdentifierDataKey
{
    /// <summary>
    ///   Constructs an instance of IdentifierDataKey.
    /// </summary>
    /// <param name="identifierName">
    ///   The identifiers name
    /// </param>
    /// <param name="plotKey">
    ///   The plot.
    /// </param>
    public IdentifierDataKey(string identifierName, PlotKey plotKey)
    {
        if (string.IsNullOrEmpty(identifierName))
        {
            // An empty name also throws ArgumentNullException, not ArgumentException.
            throw new ArgumentNullException(nameof(identifierName));
        }

        if (plotKey == null)
        {
            throw new ArgumentNullException(nameof(plotKey));
        }

        IdentifierName = identifierName;
        PlotKey = plotKey;
    }

    /// <summary>
    ///   The name of identifier.
    /// </summary>
    public string IdentifierName { get; }

    /// <summary>
    ///   Gets plot key.
    /// </summary>
    public PlotKey PlotKey { get; }

    /// <summary>
    ///     If object is IdentifierData then check <see cref="Equals(IdentifierDataKey)"/>
    /// </summary>
    /// <param name="left">First object to compare to.</param>
    /// <param name="right">Second object to compare to.</param>
    /// <returns>
    ///     True if '<paramref name="left"/>' and '<paramref name="right"/>' are equal;
    ///     otherwise, false.
    /// </returns>
    public static bool operator ==(IdentifierDataKey left, IdentifierDataKey right)
    {
        return Equals(left, right);
    }

    /// <summary>
    ///     If object is IdentifierData then check <see cref="Equals(IdentifierDataKey)"/>
    /// </summary>
    /// <param name="left">First object to compare to.</param>
    /// <param name="right">Second object to compare to.</param>
    /// <returns>
    ///     True if '<paramref name="left"/>' and '<paramref name="right"/>' are not equal;
    ///     otherwise, false.
    /// </returns>
    public static bool operator !=(IdentifierDataKey left, IdentifierDataKey right)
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

        if (obj.GetType() != typeof(IdentifierDataKey))
        {
            return false;
        }

        return Equals((IdentifierDataKey)obj);
    }

    /// <inheritdoc cref="IEquatable{T}.Equals(T)"/>
    public bool Equals(IdentifierDataKey other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Depends on PlotKey overriding Equals; otherwise keys only match when they share the same
        // PlotKey instance.
        return Equals(other.IdentifierName, IdentifierName) && Equals(other.PlotKey, PlotKey);
    }

    /// <inheritdoc cref="object.GetHashCode"/>
    public override int GetHashCode()
    {
        unchecked
        {
            return ((IdentifierName != null ? IdentifierName.GetHashCode() : 0) * 397) ^ (PlotKey != null ? PlotKey.GetHashCode() : 0);
        }
    }
}
