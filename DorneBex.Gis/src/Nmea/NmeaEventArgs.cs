using System.Buffers;
using DorneBex.Gis.Devices;

namespace DorneBex.Gis.Nmea;

/// <summary>
/// NMEA event arguments
/// </summary>
public sealed class NmeaEventArgs : EventArgs, IDisposable
{
    private readonly IMemoryOwner<byte>? _rawData;

    private readonly GnssDataReceivedEventArgs? _rawGnssData;

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="timeStamp"></param>
    /// <param name="nmeaStrings"></param>
    /// <param name="localReceiveTime"></param>
    public NmeaEventArgs(DateTime? timeStamp, IEnumerable<RawNmeaString>? nmeaStrings, DateTime? localReceiveTime = null)
    {
        TimeStamp = timeStamp;
        // The caller's sequence is copied, so later changes to it do not reach the event.
        NmeaStrings = nmeaStrings == null
            ? Array.Empty<RawNmeaString>()
            : new List<RawNmeaString>(nmeaStrings);
        LocalReceiveTime = localReceiveTime;

        RawData = Memory<byte>.Empty;
    }

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="nmeaString"></param>
    /// <param name="timestamp"></param>
    /// <param name="localReceiveTime"></param>
    public NmeaEventArgs(RawNmeaString? nmeaString, DateTime? timestamp = null, DateTime? localReceiveTime = null)
    {
        TimeStamp = timestamp;

        var nStrings = new List<RawNmeaString>();
        LocalReceiveTime = localReceiveTime;
        if (nmeaString != null)
            nStrings.Add(nmeaString);

        NmeaStrings = nStrings;
        RawData = Memory<byte>.Empty;
    }

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="rawData"></param>
    /// <param name="length">Number of valid bytes in <paramref name="rawData"/>; slice of full memory.</param>
    /// <param name="message"></param>
    /// <param name="timestamp"></param>
    /// <param name="localReceiveTime"></param>
    public NmeaEventArgs(IMemoryOwner<byte>? rawData, int length, string? message = null, DateTime? timestamp = null, DateTime? localReceiveTime = null)
    {
        Message = message;
        _rawData = rawData;
        TimeStamp = timestamp;
        LocalReceiveTime = localReceiveTime;
        NmeaStrings = Array.Empty<RawNmeaString>();
        // The rawData parameter must not be null even though its type allows it. The event owns
        // rawData and frees it in Dispose, so handlers must not use RawData after that.
        RawData = rawData!.Memory.Slice(0, length);
    }

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="rawData"></param>
    /// <exception cref="ArgumentNullException"></exception>
    public NmeaEventArgs(GnssDataReceivedEventArgs rawData)
    {
        // The event takes ownership, so disposing this event also disposes rawData. NmeaStrings
        // is empty here.
        _rawGnssData = rawData ?? throw new ArgumentNullException(nameof(rawData));
        RawData = rawData.Data;
        NmeaStrings = Array.Empty<RawNmeaString>();
    }

    /// <summary>Empty event args</summary>
    /// <returns>An event args with nothing in it.</returns>
    public static NmeaEventArgs Empty => new((RawNmeaString?)null);

    /// <summary>
    /// Local time in UTC at time of receiving data
    /// </summary>
    public DateTime? LocalReceiveTime { get; }

    /// <summary>
    /// Gets or sets raw nmea string
    /// </summary>
    /// <value>string</value>
    public string? Message { get; set; }

    /// <summary>
    /// Gets nmea strings from receiver
    /// </summary>
    /// <value>array of NmeaString objects</value>
    public IReadOnlyList<RawNmeaString> NmeaStrings { get; }

    /// <summary>
    /// Gets raw received data
    /// </summary>
    /// <value>array of byte</value>
    public Memory<byte> RawData { get; }

    /// <summary>
    /// Gets time at which event occurred
    /// </summary>
    /// <value>DateTime</value>
    public DateTime? TimeStamp { get; }

    /// <inheritdoc />
    public void Dispose()
    {
        _rawData?.Dispose();
        _rawGnssData?.Dispose();
    }
}
