namespace DorneBex.Gis.Ntrip;

/// <summary>
/// Keys count up from int.MinValue, so they cannot collide with non-negative configuration IDs.
/// </summary>
public enum NtripConfigurationKeys
{
    /// <summary>
    /// <see cref="RtkProtocol"/>
    /// </summary>
    RtkProtocol = int.MinValue,

    /// <summary>
    /// <see cref="Configuration"/>
    /// </summary>
    NtripConfigurationKey = -0x7fffffff,

    /// <summary>
    /// <see cref="ProtocolConfiguration"/>
    /// </summary>
    DirectIpKey = -0x7ffffffe,

    /// <summary>
    /// Class <see cref="TlsSettings"/>
    /// </summary>
    TlsKey = -0x7ffffffd,

    /// <summary>
    /// Class <see cref="ProtocolConfiguration"/>
    /// </summary>
    ProxyServerKey = -0x7ffffffc,

    /// <summary>
    /// Key to start/stop the NTrip and RTK base stations units.
    /// </summary>
    NtripStartKey = -0x7ffffffb
}
