/*
 * Holds the host name and port of a proxy server.
 */
namespace DorneBex.Gis.Ntrip
{
    public class ProxyCredentials
    {
        public string HostName { get; set; }
        public int Port { get; set; }
    }
}
