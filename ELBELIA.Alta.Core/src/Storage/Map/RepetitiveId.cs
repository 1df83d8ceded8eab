/*
 * Identifies a repetition by its calendar day, with an empty None value for items that have no
 * day. Equality, ordering and hashing look only at the date part, so two values on the same day
 * with different times count as equal. ToString writes month/day/year text or the word None.
 * TryParse reads that text back, along with round-trip ISO strings and month/day/year forms that
 * use a single-digit month or day.
 */
namespace ELBELIA.Alta.Storage.Map;

using System;

public readonly struct RepetitiveId : IComparable<RepetitiveId>, IEquatable<RepetitiveId>
{
    /// <summary>
    /// Built fresh on each read, so it follows the local clock across midnight instead of being
    /// fixed at first use.
    /// </summary>
    public static RepetitiveId Today
        => new RepetitiveId( DateTime.Today );

    /// <summary>
    /// The default struct value, with Value null; any default(RepetitiveId) is therefore also None.
    /// </summary>
    public static readonly RepetitiveId None = new RepetitiveId();

    public DateTime? Value { get; }

    RepetitiveId( DateTime? value )
    {
        Value = value;
    }

    /// <summary>
    /// Moves the day by the given count, and a negative count moves it back. None stays None, so
    /// callers need not check first.
    /// </summary>
    public RepetitiveId AddDays( int days )
    {
        if (! Value.HasValue)
            return None;

        return new RepetitiveId( Value.Value.AddDays( days ) );
    }

    /// <summary>
    /// Strips the time of day, so the stored Value is midnight of the given day.
    /// </summary>
    public static RepetitiveId Create( DateTime day )
    {
        return new RepetitiveId( day.Date );
    }

    #region IComparable<RepetitiveId>

    /// <summary>
    /// Orders None before every dated value, then orders dates by day. A value one day later than
    /// another compares as 1, and two Nones compare as 0.
    /// </summary>
    public int CompareTo( RepetitiveId other )
    {
        if( IsNone && other.IsNone )
            return 0;
        if( IsNone )
            return -1;   // None is less than any concrete value
        if( other.IsNone )
            return 1;

        return DateTime.Compare( Value!.Value.Date, other.Value!.Value.Date );
    }

    #endregion

    #region Overrides from object

    public override bool Equals( object? obj )
    {
        if( obj is RepetitiveId other )
            return Equals( other );
        return false;
    }

    public override int GetHashCode()
    {
        // Hashes only the date part, matching Equals, so same-day values with different times hash
        // alike; None hashes to 0.
        return Value?.Date.GetHashCode() ?? 0;
    }

    public static implicit operator DateTime?( RepetitiveId id )
        => id.Value;

    /// <summary>
    /// Unlike Create, this keeps the time of day in Value; equality and ordering still ignore it
    /// because they use the date part.
    /// </summary>
    public static explicit operator RepetitiveId( DateTime dateTime )
        => new RepetitiveId( dateTime );

    /// <summary>
    /// Both operators go through object.Equals, which reaches Equals(object) and from there the
    /// typed Equals below.
    /// </summary>
    public static bool operator ==( RepetitiveId left, RepetitiveId right ) => object.Equals( left, right );
    public static bool operator !=( RepetitiveId left, RepetitiveId right ) => !object.Equals( left, right );

    public bool IsNone => ! HasValue;

    public bool HasValue => Value is not null;
    /// <summary>
    /// Uses the invariant culture so the text is the same on every device, and the two-digit
    /// month/day/year pattern in TryParse accepts it back.
    /// </summary>
    public override string ToString()
    {
        if( IsNone )
            return "None";

        // Return the value as a date.
        return Value!.Value.ToString( "MM/dd/yyyy", global::System.Globalization.CultureInfo.InvariantCulture );
    }

    #endregion

    #region Implementation of IEquatable<RepetitiveId>

    /// <summary>
    /// When only one side is None, one date is null and the other is not, so the comparison gives
    /// false.
    /// </summary>
    public bool Equals( RepetitiveId other )
    {
        if (IsNone && other.IsNone)
            return true;

        return Value?.Date == other.Value?.Date;
    }

    #endregion

    /// <summary>
    /// Tries each pattern in turn and keeps only the date part of the first match. Blank or
    /// whitespace input, or input that matches no pattern, returns false with parsedId null.
    /// </summary>
    public static bool TryParse( string repetitiveId, out RepetitiveId? parsedId )
    {
        if( string.IsNullOrWhiteSpace( repetitiveId ) )
        {
            parsedId = null;
            return false;
        }

        // Parse a round-trip formatted string, keeping its DateTime kind.
        if( DateTime.TryParseExact( repetitiveId, "O", global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.RoundtripKind, out var result ) )
        {
            parsedId = new RepetitiveId( result.Date );
            return true;
        }

        // Retry the round-trip format with default styles.
        if( DateTime.TryParseExact( repetitiveId, "O", global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.None, out result ) )
        {
            // Reached only when the first attempt fails. Under default styles, any offset in the
            // text is converted to local time before the date is taken.
            parsedId = new RepetitiveId( result.Date );
            return true;
        }

        // Try to parse the string as a date.
        if( DateTime.TryParseExact( repetitiveId, "MM/dd/yyyy", global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.None, out result ) )
        {
            parsedId = new RepetitiveId( result.Date );
            return true;
        }
        // The remaining patterns accept a single-digit month, day or both, which the two-digit
        // pattern above rejects because the parsing is exact.
        if( DateTime.TryParseExact( repetitiveId, "M/dd/yyyy", global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.None, out result ) )
        {
            parsedId = new RepetitiveId( result.Date );
            return true;
        }
        if( DateTime.TryParseExact( repetitiveId, "MM/d/yyyy", global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.None, out result ) )
        {
            parsedId = new RepetitiveId( result.Date );
            return true;
        }
        if( DateTime.TryParseExact( repetitiveId, "M/d/yyyy", global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.None, out result ) )
        {
            parsedId = new RepetitiveId( result.Date );
            return true;
        }

        parsedId = null;
        return false;
    }
}
