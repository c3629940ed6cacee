using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace pl.elmetix.MyDeskViewerL;

internal sealed record SecureConnection(TcpClient Tcp, Stream Stream);

/// <summary>
/// TLS connections to the control server with ordinary certificate validation.
/// </summary>
internal static class SecureTransport
{
    /// <summary>
    /// Tries each address the host resolves to, in order, until one connects and completes the TLS
    /// handshake; the last failure is thrown when none does.
    /// </summary>
    public static async Task<SecureConnection> ConnectWithFallbackAsync(string host, int port, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new InvalidOperationException("No control server is set: add ServerHost and ServerPort to " + AppConfig.SettingsPath + ".");
        IPAddress[] addresses = IPAddress.TryParse(host, out IPAddress? literal) ? [literal] : await Dns.GetHostAddressesAsync(host, ct);
        Exception? last = null;
        foreach (IPAddress address in addresses)
        {
            var tcp = new TcpClient(address.AddressFamily);
            try
            {
                await tcp.ConnectAsync(address, port, ct);
                var tls = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
                return new SecureConnection(tcp, tls);
            }
            catch (Exception ex) when (ex is SocketException or IOException or System.Security.Authentication.AuthenticationException)
            {
                tcp.Dispose();
                last = ex;
            }
        }
        throw new IOException($"Could not open a secure connection to {host}:{port}. {last?.Message}", last);
    }
}
