using System;
using System.Globalization;
using ELBELIA.Alta.Exceptions;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.Map;

/// <summary>
///   Provides a POCO representation of an item that can be used to refine searches.
/// </summary>
public class Identifier
{
    private string _displayName;
    private string _name;
    private int _sortOrder;

    /// <summary>
    ///   Constructs an instance of the Identifier class using the specified name and type
    /// </summary>
    /// <param name = "name">
    ///   The name of the identifier
    /// </param>
    /// <param name = "identifierType">
    ///   The type of identifier
    /// </param>
    public Identifier(string name, DataType identifierType)
    {
        DisplayName = Name = name;
        DataType = identifierType;
    }

    /// <summary>
    ///   The type of identifier.
    /// </summary>
    public DataType DataType { get; }

    /// <summary>
    ///   Gets the display name for user interface. Defaults to <see cref = "Name" />.
    /// </summary>
    public string DisplayName
    {
        get
        {
            // A null DisplayName falls back to Name and is cached, so a later change to Name is
            // not reflected.
            return _displayName ?? (_displayName = _name ?? string.Empty);
        }

        set
        {
            _displayName = value;
        }
    }

    /// <summary>
    ///   Gets the display name for reporting, optimization, etc.
    /// </summary>
    public string Name
    {
        get
        {
            return _name;
        }

        private set
        {
            // Names must be 1 to 50 characters; a null name throws NullReferenceException, not
            // IdentifierException.
            if (value.Length > MaximumNameLength || value.Length == 0)
            {
                throw new IdentifierException(Resource.NameLengthError);
            }

            _name = value;
        }
    }

    /// <summary>
    ///   Gets or sets the sort order.
    /// </summary>
    public int SortOrder
    {
        get
        {
            return _sortOrder;
        }

        set
        {
            // Zero is allowed; only negative values are rejected.
            if (value < 0)
            {
                throw new IdentifierException(Resource.NegativeNumberError);
            }

            _sortOrder = value;
        }
    }

    /// <summary>
    ///     If object is IdentifierData then check <see cref="Equals(Identifier)"/>
    /// </summary>
    /// <param name="left">First object to compare to.</param>
    /// <param name="right">Second object to compare to.</param>
    /// <returns>
    ///     True if '<paramref name="left"/>' and '<paramref name="right"/>' are equal;
    ///     otherwise, false.
    /// </returns>
    public static bool operator ==(Identifier left, Identifier right)
    {
        // Static object.Equals handles nulls on either side and then calls the override below.
        return Equals(left, right);
    }

    /// <summary>
    ///     If object is IdentifierData then check <see cref="Equals(Identifier)"/>
    /// </summary>
    /// <param name="left">First object to compare to.</param>
    /// <param name="right">Second object to compare to.</param>
    /// <returns>
    ///     True if '<paramref name="left"/>' and '<paramref name="right"/>' are not equal;
    ///     otherwise, false.
    /// </returns>
    public static bool operator !=(Identifier left, Identifier right)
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

        // An exact type match is required, so a subclass instance never equals a base instance.
        if (obj.GetType() != typeof(Identifier))
        {
            return false;
        }

        return Equals((Identifier)obj);
    }

    /// <inheritdoc cref="IEquatable{T}.Equals(T)"/>
    public bool Equals(Identifier other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Name comparison is ordinal and case-sensitive, and it agrees with GetHashCode.
        return Equals(other._name, _name) && Equals(other.DataType, DataType);
    }

    /// <inheritdoc cref="object.GetHashCode"/>
    public override int GetHashCode()
    {
        unchecked
        {
            return ((_name != null ? _name.GetHashCode() : 0) * 397) ^ DataType.GetHashCode();
        }
    }

    private const int MaximumNameLength = 50;

    /// <inheritdoc cref="object.ToString()"/>
    public string[] ToString()
    {
        var identifierStrings = new[]
        {
            string.Format(CultureInfo.InvariantCulture, Resource.NameEqualsParameter_ToString_, Name),
            string.Format(CultureInfo.InvariantCulture, Resource.TypeEqualsParameter_ToString_, (short)DataType),
            string.Format(CultureInfo.InvariantCulture, Resource.SortOrderEqualsParameter_ToString_, SortOrder)
        };

        return identifierStrings;
    }
}
