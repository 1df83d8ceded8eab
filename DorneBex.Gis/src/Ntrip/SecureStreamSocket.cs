/*
 * Wraps a TCP connection in TLS and exposes it through the socket interface. Connect or
 * ConnectAsync opens the TCP link, builds the SslStream and runs the client handshake. The other
 * members work only while the SslStream field is set, and otherwise return -1 or ignore the call.
 * Shutdown clears that field, which turns Connected false, and then disposes the stream.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using DorneBex.Core.IO;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Ntrip;

/// <summary>
/// Stream socket implementation with TLS/SSL support
/// </summary>
public class SecureStreamSocket : IStreamSocket
{
    private readonly ILogger<SecureStreamSocket> _logger;

    /// <summary>
    /// Set when the TLS stream is built and cleared on a failed connect or on Shutdown; Connected,
    /// the timeouts and all I/O test this field rather than the TCP state.
    /// </summary>
    private SslStream? _sslStream;

    private TcpClient? _tcpClient;

    /// <summary>Initializes a new instance of the <see cref="SecureStreamSocket" /> class.</summary>
    public SecureStreamSocket(ILogger<SecureStreamSocket> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc/>
    public bool Connected => _sslStream != null;

    /// <inheritdoc/>
    public int ReceiveTimeout
    {
        // Reads 0 before a connection exists, and a value set at that point is dropped, so set it
        // after Connect.
        get => _sslStream?.ReadTimeout ?? 0;
        set
        {
            if (_sslStream == null)
                return;

            // One value drives both directions, so a stalled write times out just as a stalled
            // read does.
            _sslStream.ReadTimeout = value;
            _sslStream.WriteTimeout = value;
        }
    }

    /// <inheritdoc/>
    public void Connect(string hostName, int port)
    {
        try
        {
            _tcpClient = new TcpClient();
            _tcpClient.Connect(hostName, port);

            // The field is assigned before the handshake; if authentication throws, the catch
            // clears it again so Connected stays false.
            _sslStream = CreateSslStream(_tcpClient.GetStream());
            _sslStream.AuthenticateAsClient(hostName);

            _logger.LogDebug($"Connected using: {_sslStream.SslProtocol}. " +
                             $"IsAuthenticated: {_sslStream.IsAuthenticated}. " +
                             $"IsEncrypted: {_sslStream.IsEncrypted}. " +
                             $"IsSigned: {_sslStream.IsSigned}.");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "SSL Authentication failed");
            // Closing the SslStream also closes the network stream, because it was created with
            // leaveInnerStreamOpen false; the original exception is then rethrown.
            _sslStream?.Close();
            _sslStream = null;
            _tcpClient?.Close();
            throw;
        }
    }

    /// <inheritdoc />
    public async Task ConnectAsync(string hostName, int port, CancellationToken token = default)
    {
        try
        {
            _tcpClient = new TcpClient();
            await _tcpClient.ConnectAsync(hostName, port, token);

            _sslStream = CreateSslStream(_tcpClient.GetStream());

            // SslProtocols.None lets the operating system choose the TLS version; the server
            // certificate's revocation status is not checked, but the validation callback still
            // runs.
            await _sslStream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = hostName,
                EnabledSslProtocols = SslProtocols.None,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, token);

            _logger.LogDebug($"Connected using: {_sslStream.SslProtocol}. " +
                             $"IsAuthenticated: {_sslStream.IsAuthenticated}. " +
                             $"IsEncrypted: {_sslStream.IsEncrypted}. " +
                             $"IsSigned: {_sslStream.IsSigned}.");
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "SSL Authentication failed");
            _sslStream?.Close();
            _sslStream = null;
            _tcpClient?.Close();
            throw;
        }
    }

    private SslStream CreateSslStream(Stream innerStream)
    {
        // The false argument makes disposing this stream dispose the inner network stream too; no
        // local certificate selection callback is supplied.
        return new SslStream(
            innerStream,
            false,
            ValidateServerCertificate,
            null);
    }

    /// <inheritdoc/>
    public int Receive(byte[] buffer)
    {
        // Returns the bytes read, 0 when the server has closed the stream, or -1 when not
        // connected.
        return _sslStream?.Read(buffer, 0, buffer.Length) ?? -1;
    }

    /// <inheritdoc/>
    public Task<int> ReceiveAsync(byte[] buffer, CancellationToken token = default)
    {
        return _sslStream != null ? _sslStream.ReadAsync(buffer, 0, buffer.Length, token) : Task.FromResult(-1);
    }

    /// <inheritdoc/>
    public int Send(byte[] buffer)
    {
        // Write either sends the whole buffer or throws, so the full length is reported on
        // success.
        _sslStream?.Write(buffer);
        return _sslStream == null ? -1 : buffer.Length;
    }

    /// <inheritdoc/>
    public async Task<int> SendAsync(byte[] buffer, CancellationToken token = default)
    {
        if (_sslStream != null)
            await _sslStream.WriteAsync(buffer, 0, buffer.Length, token);

        return _sslStream == null ? -1 : buffer.Length;
    }

    /// <inheritdoc/>
    public void Shutdown()
    {
        // Clearing the field before disposing makes Connected false and sends later calls down
        // their not-connected paths.
        var stream = _sslStream;
        _sslStream = null;
        stream?.Dispose();
    }

    /// <summary>Validate the remote certificate.</summary>
    /// <param name="sender">An object that contains state information for this validation.</param>
    /// <param name="certificate">The certificate used to authenticate the remote party.</param>
    /// <param name="chain">The chain of certificate authorities associated with the remote certificate.</param>
    /// <param name="sslPolicyErrors">
    /// One or more errors associated with the remote certificate. <see cref="SslPolicyErrors" /> enumeration.
    /// </param>
    /// <returns>A Boolean value that determines whether the specified certificate is accepted for authentication.</returns>
    private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        // A name mismatch, a chain problem or a missing certificate rejects the server, which
        // makes the handshake throw.
        return sslPolicyErrors == SslPolicyErrors.None;
    }
}
