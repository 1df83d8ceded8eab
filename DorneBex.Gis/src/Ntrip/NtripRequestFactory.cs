/*
 * Builds the request bytes an NTRIP client sends to a caster, using properties that must be set
 * before CreateNtripRequest is called. NtripVersion decides the HTTP version, whether the Host and
 * Ntrip-Version headers are sent and where the GGA sentence goes. Basic authentication adds an
 * Authorization header. The request is logged at debug level with its token masked.
 */
using System;
using System.Text;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Ntrip;

public class NtripRequestFactory
{
    private readonly ILogger _logger;

    public string GgaSentence { get; set; } = string.Empty;
    public string HostAddressAndPort { get; set; } = string.Empty;
    public string MountPoint { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;

    public NTripAuthenticationType AuthenticationType { get; set; }
    public NtripVersion NtripVersion { get; set; }

    public NtripRequestFactory(ILogger logger) => _logger = logger;

    /// <summary>
    /// Joins the username and password with a colon, encodes the result as ISO-8859-1 and then as
    /// Base64. For example, user "a" and password "b" give "a:b", which becomes "YTpi".
    /// </summary>
    private static string CreateBasicAuthToken(string username, string password)
    {
        string auth = username + ":" + password;
        byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(auth);
        return Convert.ToBase64String(bytes);
    }

    public byte[] CreateNtripRequest()
    {
        var builder = new StringBuilder();
        builder.Append($"GET /{MountPoint} HTTP/{GetHttpVersion()}\r\n");
        // Version 2 carries the GGA sentence in an Ntrip-GGA header, while version 1 sends it
        // after the header block instead.
        if (NtripVersion == NtripVersion.Version2)
        {
            builder.Append($"Host: {HostAddressAndPort}\r\n");
            builder.Append("Ntrip-Version: Ntrip/2.0\r\n");
            if (!string.IsNullOrEmpty(GgaSentence))
            {
                builder.Append($"Ntrip-GGA: {GgaSentence}\r\n");
            }
        }

        builder.Append("User-Agent: NTRIP Geode\r\n");
        builder.Append("Accept: */*\r\n");
        builder.Append("Connection: close\r\n");

        if (AuthenticationType == NTripAuthenticationType.Basic)
        {
            builder.Append($"Authorization: Basic {CreateBasicAuthToken(Username, Password)}\r\n");
        }

        // This blank line ends the headers; anything after it is the version 1 GGA body.
        builder.Append("\r\n");

        if (NtripVersion == NtripVersion.Version1 && !string.IsNullOrEmpty(GgaSentence))
        {
            builder.Append($"{GgaSentence}\r\n");
        }

        string request = builder.ToString();
        // The token is computed again so it can be replaced with **** in the logged copy only; the
        // returned bytes keep the real token.
        string loggedRequest = AuthenticationType == NTripAuthenticationType.Basic
            ? request.Replace(CreateBasicAuthToken(Username, Password), "****")
            : request;
        _logger.LogDebug($"Created NTRIP request string:\r\n{loggedRequest}");
        return Encoding.UTF8.GetBytes(request);
    }
    /// <summary>
    /// Version 1 requests use HTTP/1.0, and every other version uses HTTP/1.1.
    /// </summary>
    private string GetHttpVersion()
    {
        if (NtripVersion == NtripVersion.Version1)
        {
            return "1.0";
        }

        return "1.1";
    }
}
