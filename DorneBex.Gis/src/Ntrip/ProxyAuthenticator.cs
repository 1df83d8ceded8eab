/*
 * Connects to an HTTP proxy and sends a CONNECT request asking it to tunnel to the given host and
 * port. It returns true when the reply looks like an HTTP 200 status. Any exception is logged and
 * turned into false. Whenever a socket was created, it is shut down afterwards, so the checked
 * tunnel is not kept for later use.
 */
using DorneBex.Core.IO;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;

namespace DorneBex.Gis.Ntrip
{
    public class ProxyAuthenticator
    {
        private const int ReceiveBufferSize = 4096;

        public static async Task<bool> AuthenticateAsync(string hostName, int port,
            string proxyHostName, int proxyPort,
            ISocketProvider socketProvider, ILogger logger)
        {
            bool result;
            IStreamSocket proxySocket = null;
            try
            {
                proxySocket = socketProvider.CreateStream();

                await proxySocket.ConnectAsync(proxyHostName, proxyPort).ConfigureAwait(false);

                //  HTTPS/SSL proxy authentication https://en.wikipedia.org/wiki/HTTP_tunnel#HTTP_CONNECT_Method
                string requestString = $"CONNECT {hostName}:{port} HTTP/1.1\r\n" +
                                       $"Host: {hostName}:{port}\r\n" +
                                       "Connection: Keep-Alive\r\n\r\n";

                byte[] requestBytes = Encoding.UTF8.GetBytes(requestString);
                await proxySocket.SendAsync(requestBytes).ConfigureAwait(false);

                byte[] receiveBuffer = new byte[ReceiveBufferSize];
                proxySocket.ReceiveTimeout = 10000;
                // Only one receive of up to 4096 bytes is read, so a reply split across packets is
                // judged from its first part.
                int bytesRead = await proxySocket.ReceiveAsync(receiveBuffer).ConfigureAwait(false);
                string receiveBufferData = Encoding.UTF8.GetString(receiveBuffer, 0, bytesRead);

                // For example, "HTTP/1.1 200 Connection established" passes, while "HTTP/1.1 407
                // Proxy Authentication Required" fails.
                result = receiveBufferData.Contains("HTTP/") && receiveBufferData.Contains(" 200 ");
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Failed to authenticate with proxy server");
                result = false;
            }
            finally
            {
                proxySocket?.Shutdown();
            }
            return result;
        }
    }
}
