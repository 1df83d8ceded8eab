namespace DorneBex.Gis.Nmea;

/// <summary>
///     Encapsulates a raw nmea string.
/// </summary>
public sealed class RawNmeaString
{
    private readonly (
        (int index, int length) Talker,
        (int index, int length) Message,
        (int index, int length) RawData,
        int? Checksum) _components;

    private readonly string _rawNmeaString;


    /// <summary>
    ///     Creates an instance of <see cref="RawNmeaString" />
    /// </summary>
    /// <param name="rawNmeaString"></param>
    /// <exception cref="ArgumentException"></exception>
    public RawNmeaString(string rawNmeaString)
    {
        if (string.IsNullOrWhiteSpace(rawNmeaString))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(rawNmeaString));
        }

        _rawNmeaString = rawNmeaString;
        // Only offsets are stored, so GetComponents can rebuild the spans without scanning the
        // string again.
        _components = RawNmeaStringComponents.FindComponents(rawNmeaString.AsSpan());
    }

    /// <summary>
    ///     Allow implicit conversion form string to RawNmeaString
    /// </summary>
    /// <param name="rawNmeaString"></param>
    /// <returns></returns>
    public static implicit operator RawNmeaString(string rawNmeaString)
    {
        return new(rawNmeaString);
    }

    /// <summary>
    ///     Implicit conversion from RawNemaString to string
    /// </summary>
    /// <param name="rawNmeaString"></param>
    /// <returns></returns>
    public static implicit operator string(RawNmeaString rawNmeaString)
    {
        return rawNmeaString._rawNmeaString;
    }

    /// <summary>
    /// Returns a ReadOnlyMemory object represent the nmea string.
    /// </summary>
    /// <returns></returns>
    public ReadOnlyMemory<char> AsMemory()
    {
        return _rawNmeaString.AsMemory();
    }

    /// <summary>
    ///     Creates a list of spans for the components that make up
    ///     the nmea string.
    /// </summary>
    /// <returns></returns>
    public RawNmeaStringComponents GetComponents()
    {
        // The spans point into the stored string, so the string is not copied each time this is
        // called.
        return new RawNmeaStringComponents(_rawNmeaString.AsSpan(), _components);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return _rawNmeaString;
    }
}
