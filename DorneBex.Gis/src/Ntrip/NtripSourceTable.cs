/*
 * Downloads an NTRIP caster's source table and parses it into arrays of stream, caster and network
 * descriptors. Fetch first checks a process-wide cache keyed by host:port. On a miss it optionally
 * authenticates with a proxy, sends a version 2 request with no mount point, collects the reply
 * and passes the text to FromString. FromString sends each STR, CAS or NET line to the matching
 * descriptor parser. Fetch then stores the parsed table in the cache, replacing any earlier entry
 * for that key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Ntrip;

public class NtripSourceTable
{
    private const int ReceiveBufferSize = 1024 * 16;
    private const string SourceTableReplyHeader = "200 OK";

    /// <summary>
    /// One static cache serves all callers; entries are only added or replaced.
    /// </summary>
    private static readonly Dictionary<string, NtripSourceTable> SourceTableCache = [];

    public NtripCasterDescriptor[] Casters { get; set; }
    public NtripNetworkDescriptor[] Networks { get; set; }
    public NtripStreamDescriptor[] Streams { get; set; }

    public static async Task<NtripSourceTable> Fetch(string hostName,
        int port,
        ISocketProvider socketProvider,
        ILogger<NtripSourceTable> logger,
        bool useTlsSsl,
        ProxyCredentials proxyCredentials,
        bool skipCache = false,
        CancellationToken token = default)
    {
        string key = GetKey(hostName, port);
        logger.LogInformation("Fetching source table from {Key}", key);
        // skipCache bypasses only the lookup; the fresh result still overwrites the cached entry
        // at the end.
        if (!skipCache && SourceTableCache.TryGetValue(key, out var cachedSourceTable))
        {
            return cachedSourceTable;
        }

        // The proxy handshake is a separate call made before the caster socket is opened, and a
        // false result aborts the fetch with an exception.
        if (proxyCredentials != null)
        {
            bool result = await ProxyAuthenticator.AuthenticateAsync(hostName,
                port,
                proxyCredentials.HostName,
                proxyCredentials.Port,
                socketProvider,
                logger);
            if (!result)
            {
                throw new InvalidOperationException("Failed to authenticate with proxy server");
            }
        }

        // MountPoint stays empty, so the request line is "GET / HTTP/1.1"; no credentials or GGA
        // sentence are set.
        var factory = new NtripRequestFactory(logger)
        {
            HostAddressAndPort = key,
            NtripVersion = NtripVersion.Version2
        };

        byte[] request = factory.CreateNtripRequest();
        IStreamSocket socket = null;
        byte[] buffer;
        int receivedBytes;
        string data;
        try
        {
            socket = useTlsSsl ? socketProvider.CreateSecureStream() : socketProvider.CreateStream();

            await socket.ConnectAsync(hostName, port, token);
            await socket.SendAsync(request, token);

            buffer = new byte[ReceiveBufferSize];
            // The first reply is given 10 seconds, and each later chunk is given 1 second.
            socket.ReceiveTimeout = 10 * 1000;
            receivedBytes = await socket.ReceiveAsync(buffer, token);
            if (receivedBytes <= 0)
            {
                throw new InvalidOperationException("No source table received from NTRIP caster");
            }

            data = Encoding.UTF8.GetString(buffer, 0, receivedBytes);
        }
        catch
        {
            // If connecting, sending or the first receive fails, the socket is shut down when it
            // is connected, and the original exception is rethrown.
            if (socket != null && socket.Connected)
            {
                socket.Shutdown();
            }

            throw;
        }

        var sb = new StringBuilder();
        sb.Append(data);

        // Further chunks are read only when the reply contains "200 OK". Reading stops when a
        // chunk contains ENDSOURCETABLE, or when a receive returns no bytes; in that case the
        // partial text is still parsed and cached.
        if (data.Contains(SourceTableReplyHeader))
        {
            while (!data.Contains("ENDSOURCETABLE"))
            {
                logger.LogDebug(
                    "Still awaiting the end of the source table. Current received: {0}",
                    sb.Length);

                socket.ReceiveTimeout = 1000;
                receivedBytes = await socket.ReceiveAsync(buffer, token);
                if (receivedBytes <= 0)
                {
                    logger.LogWarning("Failed to find end source table in response {0}", data);
                    break;
                }

                data = Encoding.UTF8.GetString(buffer, 0, receivedBytes);
                sb.Append(data);
            }
        }

        var sourceTable = FromString(sb.ToString(), logger);
        SourceTableCache[key] = sourceTable;
        socket.Shutdown();

        return sourceTable;
    }

    public static NtripSourceTable FromString(string data, ILogger<NtripSourceTable> logger)
    {
        logger.LogInformation("Received NTRIP source table:\n{0}", data);

        var streams = new List<NtripStreamDescriptor>();
        var casters = new List<NtripCasterDescriptor>();
        var networks = new List<NtripNetworkDescriptor>();

        int i = 1;

        var lines = data.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

        //If data does not start with proper header. skip to the first STR, CAS or NET line
        if (!lines[0].EndsWith(SourceTableReplyHeader))
        {
            logger.LogWarning("The Source Table was missing the header");
            i = 0;
        }

        while (i < lines.Length
            && !lines[i].StartsWith("STR")
            && !lines[i].StartsWith("CAS")
            && !lines[i].StartsWith("NET"))
        {
            i++;
        }

        while (i < lines.Length)
        {
            try
            {
                // A line shorter than three characters makes Substring throw
                // ArgumentOutOfRangeException, which the ArgumentException filter catches and
                // logs. Other prefixes, such as ENDSOURCETABLE, match no case and are skipped.
                switch (lines[i].Substring(0, 3))
                {
                    case "STR":
                        streams.Add(NtripStreamDescriptor.FromString(lines[i]));
                        break;

                    case "CAS":
                        casters.Add(NtripCasterDescriptor.FromString(lines[i]));
                        break;

                    case "NET":
                        networks.Add(NtripNetworkDescriptor.FromString(lines[i]));
                        break;
                }
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException)
            {
                logger.LogWarning("Failed to parse line {0} with data {1}\n{2}", i, lines[i], ex);
            }

            i++;
        }

        return new NtripSourceTable
        {
            Casters = casters.ToArray(),
            Networks = networks.ToArray(),
            Streams = streams.ToArray()
        };
    }

    /// <summary>
    /// The same string is used as the cache key and as the Host header, so host "rtk" and port 2101
    /// give "rtk:2101".
    /// </summary>
    public static string GetKey(string hostName, int port) => $"{hostName}:{port}";
}
