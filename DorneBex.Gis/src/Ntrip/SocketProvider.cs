/*
 * Base for providers that hand out unconnected socket objects: a TLS socket that gets its own
 * typed logger, or a plain TCP wrapper. Derived classes supply host-address lookup.
 */
using System.Net.Sockets;
using DorneBex.Core.IO;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Ntrip;

/// <summary>Base socket provider</summary>
public abstract class SocketProvider : ISocketProvider
{
    /// <summary>
    /// Kept only to build a typed logger for each secure socket created.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>Initializes a new instance of the <see cref="SocketProvider" /> class.</summary>
    /// <param name="loggerFactory">The logger factory</param>
    protected SocketProvider(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    /// <summary>Converts an address to an IP address</summary>
    /// <param name="casterAddress">address to convert</param>
    /// <returns>Byte array of IP address</returns>
    public abstract byte[] GetHostAddress(string casterAddress);

    /// <inheritdoc/>
    public IStreamSocket CreateSecureStream()
    {
        // Each call returns a new, unconnected instance that the caller owns and must connect and
        // shut down.
        return new SecureStreamSocket(_loggerFactory.CreateLogger<SecureStreamSocket>());
    }

    /// <inheritdoc/>
    public IStreamSocket CreateStream()
    {
        return new StreamSocketWrapper();
    }

    /// <summary>Stream socket to allow a base implementation of the NtripClient baseclass</summary>
    public class StreamSocketWrapper : IStreamSocket
    {
        /// <summary>
        /// Created together with the wrapper, so each wrapper serves a single TCP connection; once
        /// Shutdown closes it, create a new wrapper.
        /// </summary>
        private readonly TcpClient _internalSocket = new();

        /// <inheritdoc/>
        public bool Connected => _internalSocket.Client?.Connected ?? false;

        /// <inheritdoc/>
        public int ReceiveTimeout
        {
            get => _internalSocket.ReceiveTimeout;
            set => _internalSocket.ReceiveTimeout = value;
        }

        /// <inheritdoc/>
        public void Connect(string hostName, int port)
        {
            _internalSocket.Connect(hostName, port);
        }

        /// <inheritdoc/>
        public async Task ConnectAsync(string hostName, int port, CancellationToken token = default)
        {
            await _internalSocket.ConnectAsync(hostName, port, token);
        }

        /// <inheritdoc/>
        public int Receive(byte[] buffer)
        {
            // Returns the bytes received, 0 when the peer has closed, or -1 when there is no
            // underlying socket.
            return _internalSocket.Client?.Receive(buffer) ?? -1;
        }

        /// <inheritdoc/>
        public async Task<int> ReceiveAsync(byte[] buffer, CancellationToken token = default)
        {
            if (_internalSocket?.Client == null)
                return -1;

            // The byte array is passed as memory to the socket's async receive, which completes
            // with the number of bytes received.
            return await _internalSocket.Client.ReceiveAsync(buffer, SocketFlags.None, token);
        }

        /// <inheritdoc/>
        public int Send(byte[] buffer)
        {
            // Returns the byte count the socket accepted, or -1 when there is no underlying
            // socket.
            return _internalSocket.Client?.Send(buffer) ?? -1;
        }

        /// <inheritdoc/>
        public async Task<int> SendAsync(byte[] buffer, CancellationToken token = default)
        {
            if (_internalSocket?.Client == null)
                return -1;

            return await _internalSocket.Client.SendAsync(buffer, SocketFlags.None, token);
        }

        /// <inheritdoc/>
        public void Shutdown()
        {
            // Closing disposes the TcpClient together with its socket, so this wrapper cannot
            // connect again.
            _internalSocket.Close();
        }
    }
}
