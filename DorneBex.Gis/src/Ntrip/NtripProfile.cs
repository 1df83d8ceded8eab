using System;
using System.Text;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace DorneBex.Gis.Ntrip;

public record NtripProfile
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NtripProfile"/> class.
    /// </summary>
    public NtripProfile() => Id = Guid.NewGuid();

    public Guid Id { get; set; }
    public string ProfileName { get; set; }

    /// <summary>
    /// Gets or sets the address or domain of the service provider.
    /// </summary>
    public string CasterAddress { get; set; }

    /// <summary>
    /// Gets or sets the port number for this service.
    /// </summary>
    public string Port { get; set; }

    /// <summary>
    /// Gets or sets the username associated with this subscription.
    /// </summary>
    public string Username { get; set; }

    /// <summary>
    /// Gets or sets the password associated with this subscription.
    /// </summary>
    public string Password { get; set; }

    /// <summary>
    /// Gets or sets whether or not the NTRIP client should send a GGA sentence to the caster.
    /// </summary>
    public bool? SendGga { get; set; }

    /// <summary>
    /// Gets or sets the mount point to select a base station or provider.
    /// </summary>
    public string MountPoint { get; set; }

    /// <summary>
    /// Gets or sets the SRID (Spatial Reference Identifier) for this service.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public long? Srid { get; set; }

    /// <summary>
    /// Gets or sets the SRID name for this service.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string SridName { get; set; }

    /// <summary>
    /// Gets or sets the flag that indicates whether or not this service uses TLS/SSL.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? UseTlsSsl { get; set; }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{CasterAddress} : {Port}");
        if (!string.IsNullOrWhiteSpace(Username))
        {
            sb.AppendLine($"{Username}");
        }

        if (SridName != null)
        {
            sb.AppendLine(SridName);
        }

        // A null SendGga counts as false.
        var gga = SendGga.GetValueOrDefault() ? "Send GGA, " : string.Empty;
        sb.AppendLine($"{gga}{MountPoint}");

        string data = sb.ToString();
        // Returns empty only when nothing is set: no address, port or username, no SRID name, GGA
        // off and an empty mount point. The text is then " : " plus a blank line, which trims to
        // ":".
        return data.Trim() == ":" ? string.Empty : data;
    }
}
