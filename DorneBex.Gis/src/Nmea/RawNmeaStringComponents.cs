namespace DorneBex.Gis.Nmea;

/// <summary>
///     Represents the components that make up an nmea string.
/// </summary>
public readonly ref struct RawNmeaStringComponents
{
    /// <summary>
    /// Sentences with these prefixes (proprietary or vendor sentences) are compared without regard
    /// to case and have no separate talker and message type.
    /// </summary>
    private static readonly string[] CustomCommandPrefixes = ["$p", "$r"];

    /// <summary>
    /// Creates a new instance of <see cref="RawNmeaStringComponents"/>
    /// </summary>
    /// <param name="rawNmeaString"></param>
    public RawNmeaStringComponents(ReadOnlySpan<char> rawNmeaString)
    {
        FullString = rawNmeaString;

        var (talker, message, rawData, checksum) = FindComponents(rawNmeaString);
        var (talkerIndex, talkerLength) = talker;
        var (messageIndex, messageLength) = message;
        var (rawDataIndex, rawDataLength) = rawData;

        Talker = rawNmeaString.Slice(talkerIndex, talkerLength);
        Message = rawNmeaString.Slice(messageIndex, messageLength);
        RawData = rawNmeaString.Slice(rawDataIndex, rawDataLength);
        Checksum = checksum;
    }

    internal RawNmeaStringComponents(ReadOnlySpan<char> rawNmeaString, (
        (int index, int length) Talker,
        (int index, int length) Message,
        (int index, int length) RawData,
        int? Checksum) compoonents)
    {
        FullString = rawNmeaString;
        Talker = rawNmeaString.Slice(compoonents.Talker.index, compoonents.Talker.length);
        Message = rawNmeaString.Slice(compoonents.Message.index, compoonents.Message.length);
        RawData = rawNmeaString.Slice(compoonents.RawData.index, compoonents.RawData.length);
        Checksum = compoonents.Checksum;
    }


    /// <summary>
    /// The full raw nmea string.
    /// </summary>
    public ReadOnlySpan<char> FullString { get; }

    /// <summary>
    /// The initial 2 character code, identifying the device that generated the nmea string.
    /// </summary>
    public ReadOnlySpan<char> Talker { get; }

    /// <summary>
    /// The 3 character code, identifying the nmea message type.
    /// </summary>
    public ReadOnlySpan<char> Message { get; }

    /// <summary>
    /// The raw message data for this nmea string.
    /// </summary>
    public ReadOnlySpan<char> RawData { get; }

    /// <summary>
    /// The final 2 character XOR checksum for this string, if provided.
    /// </summary>
    public int? Checksum { get; }

    /// <summary>
    ///     Splits the raw nmea data into its component items.
    /// </summary>
    /// <returns></returns>
    public StringSpanSplitter SplitData()
    {
        // Empty fields are still produced as items, so each field's index stays the same as its
        // position in the sentence.
        return RawData.Split(',');
    }
    
    internal static ((int index, int length) Talker, (int index, int length) Message, (int index, int length) RawData,
        int? Checksum) FindComponents(ReadOnlySpan<char> rawNmeaString)
    {
        var isCustomNmeaCommand = false;

        var talkerIndex = 0;
        var talkerLength = 0;
        var messageIndex = 0;
        var messageLength = 0;
        var rawDataIndex = 0;
        var rawDataLength = 0;
        const int maxChars = 2;
        // The range expression throws when the input is shorter than two characters.
        ReadOnlySpan<char> commandSlice = rawNmeaString[..maxChars];
        foreach (var prefix in CustomCommandPrefixes)
        {
            if (commandSlice.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
            {
                isCustomNmeaCommand = true;
                break;
            }
        }

        if (isCustomNmeaCommand)
        {
            // jsi msg start
            talkerIndex = 0;
            // For custom sentences the "talker" is the '$' plus the first letter, for example
            // "$P".
            talkerLength = 2;

            // A custom sentence must contain a comma, because an index of -1 would make the
            // message length -2 and the slices would throw.
            var msgTypeCommaIndex = rawNmeaString.IndexOf(',');
            // we know the message type starts right after
            // the leading '$'.
            messageIndex = 1;

            // minus 1 accounts for the leading '$'
            messageLength = msgTypeCommaIndex - 1;

            // The checksum branch below assumes the star is followed by exactly two characters and
            // ends the string, because it trims 3 characters from the end.
            ReadOnlySpan<char> rawData = rawNmeaString[(msgTypeCommaIndex + 1)..];;

            if (rawNmeaString.IndexOf('*') > -1)
            {
                // we have a CRC, so we subtract 3 (2 for CRC, 1 for '*')
                rawDataIndex = msgTypeCommaIndex + 1;
                rawDataLength = rawData.Length - 3;
                var checkStartIndex = rawNmeaString.IndexOf('*');
                var crcStringSpan = rawNmeaString.Slice(checkStartIndex + 1, 2);
                var crcInt = crcStringSpan.ParseNmeaChecksum();
                return ((talkerIndex, talkerLength), (messageIndex, messageLength), (rawDataIndex, rawDataLength), crcInt);
            }

            rawDataIndex = msgTypeCommaIndex + 1;
            rawDataLength = rawData.Length;
            return ((talkerIndex, talkerLength), (messageIndex, messageLength), (rawDataIndex, rawDataLength),
                null);
        }

        // Starndard Message Starter, $GPGGA:

        // the GN seems to be the exception
        // $GNGSA,A,1,,,,,,,,,,,,,,,,*32
        // $GNGSV,1,1,00,1*75
        // $GNRMC,,V,,,,,,,,,,N*53
        // $GNVTG,,,,,,,,,N*2E
        // $GPGLL,,,,,,V,N*64   (so for $GPGLL, that adds an extra comma vs GN
        talkerIndex = 1;
        talkerLength = 2;
        messageIndex = 3;
        messageLength = 3;
        // Standard sentences are read at fixed positions: "$GPGGA," puts the talker at 1, the
        // message at 3 and the data at 7, so sentence names of any other length are split wrongly.
        rawDataIndex = 7;
        ReadOnlySpan<char> span = rawNmeaString[rawDataIndex..];
        var starIndex = rawNmeaString.IndexOf('*');
        if (starIndex > -1)
        {
            // we have a CRC, so we subtract 3 (2 for CRC, 1 for '*')
            rawDataLength = span.Length - 3;
            var checkStartIndex = rawNmeaString.IndexOf('*');
            // Only the two characters after the first star are used as the checksum, and anything
            // after them is not checked.
            var crcStringSpan = rawNmeaString.Slice(checkStartIndex + 1, 2);
            var crcInt = crcStringSpan.ParseNmeaChecksum();
            return ((talkerIndex, talkerLength), (messageIndex, messageLength), (rawDataIndex, rawDataLength), crcInt);
        }

        rawDataLength = span.Length;
        return ((talkerIndex, talkerLength), (messageIndex, messageLength), (rawDataIndex, rawDataLength),
            null);
    }
}
