/*
 * Supplies NTRIP socket streams, plain or secure with a logger from the injected factory, and
 * resolves caster host names to address bytes, caching each successful lookup by name for the
 * provider's lifetime.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DorneBex.Core.IO;
using DorneBex.Gis.Ntrip;
using static DorneBex.Gis.Ntrip.SocketProvider;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Windows.Services;

public class NtripSocketProvider(ILoggerFactory loggerFactory) : ISocketProvider
{
    private readonly ILoggerFactory _loggerFactory = loggerFactory;

    private readonly Dictionary<string, byte[]> _hostNameCache = [];

    public IStreamSocket CreateStream()
    {
        return new StreamSocketWrapper();
    }

    public IStreamSocket CreateSecureStream()
    {
        return new SecureStreamSocket(_loggerFactory.CreateLogger<SecureStreamSocket>());
    }

    public byte[]? GetHostAddress(string casterAddress)
    {
        if (_hostNameCache.ContainsKey(casterAddress))
        {
            return _hostNameCache[casterAddress];
        }

        // Only the first returned address is used; a name with no addresses yields null and is not
        // cached, so a later call resolves it again.
        var ip = Dns.GetHostAddresses(casterAddress).FirstOrDefault();

        if (ip is null)
        {
            return null;
        }

        var bytes = ip.GetAddressBytes();

        if (!_hostNameCache.ContainsKey(casterAddress))
        {
            _hostNameCache.Add(casterAddress, bytes);
        }

        return bytes;
    }
}
