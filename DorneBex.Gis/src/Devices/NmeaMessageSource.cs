/*
 * Identifies the kind of an NMEA sentence by the talker and message components of its raw string,
 * so sentences of the same kind compare equal and hash alike whatever the rest of their content
 * is.
 */
namespace DorneBex.Gis.Devices;

using System;
using Nmea;

public sealed class NmeaMessageSource : IEquatable<NmeaMessageSource>
{
    private readonly RawNmeaString _rawNmeaString;

    public NmeaMessageSource(RawNmeaString rawNmeaString)
    {
        _rawNmeaString = rawNmeaString ?? throw new ArgumentNullException(nameof(rawNmeaString));
    }

    public bool Equals(NmeaMessageSource? other)
    {
        if (other == null)
            return false;

        if (ReferenceEquals(this, other))
            return true;

        // Components are parsed again on every comparison; nothing is cached.
        var thisComponents = _rawNmeaString.GetComponents();
        var otherComponents = other._rawNmeaString.GetComponents();

        return thisComponents.Talker.SequenceEqual(otherComponents.Talker)
            && thisComponents.Message.SequenceEqual(otherComponents.Message);
    }

    /// <summary>
    /// The static object.Equals treats two nulls as equal and one null as unequal before it calls
    /// the instance Equals.
    /// </summary>
    public static bool operator ==(NmeaMessageSource? left, NmeaMessageSource? right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(NmeaMessageSource? left, NmeaMessageSource? right)
    {
        return !Equals(left, right);
    }

    public override bool Equals(object? obj)
    {
        return ReferenceEquals(this, obj) || (obj is NmeaMessageSource other && Equals(other));
    }

    public override int GetHashCode()
    {
        if (_rawNmeaString == null)
            return 0;

        var components = _rawNmeaString.GetComponents();
        // Folds the talker characters and then the message characters with the multiply-by-23
        // scheme, so components that Equals accepts always give the same hash.
        var hash = 17;

        foreach (var c in components.Talker)
        {
            hash = (hash * 23) + c;
        }

        foreach (var c in components.Message)
        {
            hash = (hash * 23) + c;
        }

        return hash;
    }
}
