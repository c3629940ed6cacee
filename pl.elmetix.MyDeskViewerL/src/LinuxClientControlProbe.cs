/*
 * Opens a TLS control connection to the configured server and completes the hello exchange. It
 * then identifies itself as a client, sends a CONNECT for one peer, and reads server lines until
 * the session is accepted, refused, or a 30-second limit runs out. TestAsync drives the exchange;
 * ConnectCommand picks the target form, SendLoggedAsync logs each outgoing command before writing
 * it, and LogServerLineAsync logs incoming lines. Outcomes come back as LinuxConnectProbeResult
 * values, while a server close during hello or a peer with no usable identity surfaces as an
 * exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerL;

/// <summary>
/// Linux client control-server probe. Opens a TLS control connection and checks that
/// the server accepts a session with the selected remote computer.
/// </summary>
internal static class LinuxClientControlProbe
{
      /// <summary>
      /// Sends client handshake + CONNECT and waits until the session is accepted.
      /// Does not start desktop frame capture.
      /// </summary>
      public static async Task<LinuxConnectProbeResult> TestAsync(
          AppConfig config,
          LinuxPeerInfo peer,
          Func<LinuxPeerInfo, CancellationToken, Task<string>> passwordProvider,
          CancellationToken cancellationToken = default)
      {
          // An offline peer is rejected before any credential or network work, so no connection is
          // opened for it.
          if (!peer.CanConnect)
              return LinuxConnectProbeResult.Failed("The selected computer is offline.");

          // Linking to the caller's token means either the caller's cancellation or the 30-second
          // limit ends every read, the password prompt and the verification call below.
          using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
          timeout.CancelAfter(TimeSpan.FromSeconds(30));

          var credentials = LinuxLoginSessionService.GetControlSessionCredentials();
          await LinuxLog.WriteAsync("TestAsync", $"Opening TLS client control connection to {config.ServerHost}:{config.ServerPort}, targetId={peer.Id}, deviceId={peer.DeviceId}.");

          // The host is trimmed before connecting; the using declarations below dispose writer,
          // reader, stream and socket in reverse order on every return path.
          var connection = await SecureTransport.ConnectWithFallbackAsync(config.ServerHost.Trim(), config.ServerPort, timeout.Token);
          using var tcp = connection.Tcp;
          using var secureStream = connection.Stream;
          // The reader uses leaveOpen so disposing it does not close the TLS stream, which is
          // closed by its own using declaration.
          using var reader = new StreamReader(secureStream, Encoding.UTF8, true, -1, leaveOpen: true);
          // AutoFlush sends each command line as soon as it is written, which the line-by-line
          // request and reply exchange depends on.
          await using var writer = new StreamWriter(secureStream, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };

          int myId = 0;
          int udpPort = 0;
          // Hello ends only once both a positive client id and a positive UDP port have arrived,
          // in either order: "HELLO 42" sets myId to 42 from token 1, and "INFO UDP_PORT 5000"
          // sets udpPort from token 2. A token that fails to parse leaves 0, so the loop keeps
          // reading, and other lines are only logged.
          while (myId <= 0 || udpPort <= 0)
          {
              var line = await reader.ReadLineAsync(timeout.Token)
                  ?? throw new IOException("Server closed during client hello.");
              await LogServerLineAsync(line);

              if (line.StartsWith("HELLO ", StringComparison.OrdinalIgnoreCase))
                  int.TryParse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1), out myId);
              else if (line.StartsWith("INFO UDP_PORT ", StringComparison.OrdinalIgnoreCase))
                  int.TryParse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2), out udpPort);
          }

          var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0";
          // The real token is sent, but the log gets a copy with the token replaced.
          await SendLoggedAsync(writer, "AUTH " + credentials.Token + " " + credentials.DeviceId,
              "AUTH <redacted> " + credentials.DeviceId);
          await SendLoggedAsync(writer, "ROLE client");
          await SendLoggedAsync(writer, "CAPS P2P_AESGCM_V1");
          await SendLoggedAsync(writer, "NAME " + Environment.MachineName.ToLowerInvariant());
          await SendLoggedAsync(writer, "DEVICEID " + LinuxIdentity.GetMachineId());
          await SendLoggedAsync(writer, "VERSION " + version);
          // All identification commands are written before any reply is read, ending with CONNECT.
          await SendConnectAsync(writer, peer);

          int sessionId = 0;
          bool passwordVerified = false;

          // Server lines are matched by prefix in this order, so the specific ERROR codes must
          // stay above the generic ERROR branch; lines matching nothing, such as INFO, are logged
          // and ignored.
          while (!timeout.IsCancellationRequested)
          {
              var line = await reader.ReadLineAsync(timeout.Token);
              if (line is null)
                  return LinuxConnectProbeResult.Failed("Server closed before the remote session was accepted.");

              await LogServerLineAsync(line);

              // Keepalive pings are echoed with the same payload: "SVPING 123" gets "SVPONG 123",
              // since line[7..] drops the seven-character prefix.
              if (line.StartsWith("SVPING ", StringComparison.OrdinalIgnoreCase))
                  await SendLoggedAsync(writer, "SVPONG " + line[7..].Trim());
              else if (line.StartsWith("OK CONNECT SID ", StringComparison.OrdinalIgnoreCase))
                  int.TryParse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(3), out sessionId);
              else if (line.StartsWith("SESSION ", StringComparison.OrdinalIgnoreCase)
                       && line.Contains(" ACCEPTED", StringComparison.OrdinalIgnoreCase))
              {
                  // For "SESSION 17 ACCEPTED" the id is token 1, and a failed parse yields 0. A
                  // failure while sending BYE is swallowed, so it cannot turn an accepted session
                  // into an error.
                  int.TryParse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1), out sessionId);
                  try { await SendLoggedAsync(writer, "BYE"); } catch { }
                  return LinuxConnectProbeResult.Accepted(sessionId);
              }
              else if (line.StartsWith("ERROR MACHINE_PASSWORD_REQUIRED", StringComparison.OrdinalIgnoreCase))
              {
                  // A second password request after a successful verification ends the probe
                  // instead of prompting again, which keeps the loop from cycling between password
                  // and CONNECT.
                  if (passwordVerified)
                      return LinuxConnectProbeResult.Failed("The computer requested its machine password again after verification.");

                  // A password already stored on the peer is reused without asking; otherwise the
                  // provider is awaited under the same timeout token.
                  var password = string.IsNullOrWhiteSpace(peer.AccessPassword)
                      ? await passwordProvider(peer, timeout.Token)
                      : peer.AccessPassword;

                  // An empty or whitespace answer is treated as the user declining, and is
                  // reported as PasswordRequired rather than Failed.
                  if (string.IsNullOrWhiteSpace(password))
                      return LinuxConnectProbeResult.PasswordRequired("Connection cancelled because this computer requires its machine password.");

                  using var apiClient = LinuxLoginSessionService.CreateAuthenticatedApi();
                  // Verification goes through the authenticated API, not the control stream, and
                  // passes the myId assigned during hello.
                  var verify = await apiClient.VerifyMachinePasswordAsync(myId, peer.Id, peer.DeviceId, peer.Login, password, timeout.Token);
                  if (!verify.Ok || !verify.Granted)
                      return LinuxConnectProbeResult.PasswordRequired("The machine password is incorrect.");

                  // The verified password is written back onto the caller's peer object, so a
                  // later call with the same peer skips the prompt.
                  peer.AccessPassword = password;
                  passwordVerified = true;
                  await LinuxLog.WriteAsync("TestAsync", $"Machine password verified for targetId={peer.Id}; retrying CONNECT.");
                  await SendConnectAsync(writer, peer);
              }
              else if (line.StartsWith("ERROR MACHINE_PASSWORD_NOT_CONFIGURED", StringComparison.OrdinalIgnoreCase))
                  return LinuxConnectProbeResult.Failed("The remote computer does not have a machine password configured yet.");
              else if (line.StartsWith("ERROR MACHINE_PASSWORD_CHECK_FAILED", StringComparison.OrdinalIgnoreCase))
                  return LinuxConnectProbeResult.Failed("The server could not verify the remote computer password.");
              else if (line.StartsWith("ERROR SESSION_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase))
                  return LinuxConnectProbeResult.Failed("The account session limit has been reached.");
              else if (line.StartsWith("ERROR CONNECT_NOT_AUTHORIZED", StringComparison.OrdinalIgnoreCase))
                  return LinuxConnectProbeResult.Failed("This computer is not authorized for the signed-in account.");
              else if (line.StartsWith("ERROR CONNECT_TARGET_AMBIGUOUS", StringComparison.OrdinalIgnoreCase))
                  return LinuxConnectProbeResult.Failed("The server found more than one matching sender. Refresh the list and try again.");
              else if (line.StartsWith("ERROR TARGET_SECURITY_UPDATE_REQUIRED", StringComparison.OrdinalIgnoreCase))
                  return LinuxConnectProbeResult.Failed("The remote computer must be updated before a secure session can be opened.");
              else if (line.StartsWith("ERROR CONNECT_TARGET_OFFLINE", StringComparison.OrdinalIgnoreCase))
              {
                  // The remote computer can go offline between list refresh and Connect.
                  // deviceId+login retry; peers without them fail fast.
                  if (!string.IsNullOrWhiteSpace(peer.DeviceId) && !string.IsNullOrWhiteSpace(peer.Login))
                  {
                      // Each repeated offline reply sends another CONNECT_TARGET, so these retries
                      // are bounded only by the timeout.
                      await SendLoggedAsync(writer,
                          "CONNECT_TARGET " + peer.DeviceId.Trim() + " " + peer.Login.Trim());
                      continue;
                  }

                  return LinuxConnectProbeResult.Failed("The selected computer went offline.");
              }
              else if (line.StartsWith("ERROR ", StringComparison.OrdinalIgnoreCase))
                  return LinuxConnectProbeResult.Failed(line);
          }

          // Reached when the loop condition finds the timeout token cancelled.
          return LinuxConnectProbeResult.Failed("Remote connection timed out.");
      }

    /// <summary>
    /// Used for both the first CONNECT and the retry after password verification, so both send the
    /// identical command.
    /// </summary>
    private static Task SendConnectAsync(StreamWriter writer, LinuxPeerInfo peer)
        => SendLoggedAsync(writer, ConnectCommand(peer));

    /// <summary>
    /// The CONNECT line for a peer; a remote session uses the same choice. Preference order is
    /// numeric id, then device and login, then device alone. The throw leaves TestAsync as an
    /// exception, not as a Failed result.
    /// </summary>
    internal static string ConnectCommand(LinuxPeerInfo peer)
    {
        // A positive numeric id wins even when device id and login are present: Id 5 gives
        // "CONNECT 5".
        if (peer.Id > 0)
            return $"CONNECT {peer.Id}";

        if (!string.IsNullOrWhiteSpace(peer.DeviceId) && !string.IsNullOrWhiteSpace(peer.Login))
            return "CONNECT_TARGET " + peer.DeviceId.Trim() + " " + peer.Login.Trim();

        if (!string.IsNullOrWhiteSpace(peer.DeviceId))
            return "CONNECT_DEVICEID " + peer.DeviceId.Trim();

        throw new InvalidOperationException("The selected peer does not contain a usable server identity.");
    }

    /// <summary>
    /// The log entry is written before the command, and logText lets a caller log a redacted form
    /// while the full command is sent.
    /// </summary>
    private static async Task SendLoggedAsync(StreamWriter writer, string command, string? logText = null)
    {
        await LinuxLog.WriteAsync("TestAsync", "CLIENT: " + (logText ?? command));
        await writer.WriteLineAsync(command);
    }

    private static async Task LogServerLineAsync(string line)
    {
        // INFO CMDS lines are left out of the log; every other server line is logged verbatim.
        if (line.StartsWith("INFO CMDS ", StringComparison.OrdinalIgnoreCase))
            return;

        await LinuxLog.WriteAsync("TestAsync", "SERVER: " + line);
    }
}

/// <summary>
/// Only Accepted sets Success and carries a session id, and only PasswordRequired sets
/// RequiresPassword, so callers can tell a password problem apart from other failures.
/// </summary>
internal sealed record LinuxConnectProbeResult(bool Success, bool RequiresPassword, int SessionId, string Message)
{
    public static LinuxConnectProbeResult Accepted(int sessionId)
        => new(true, false, sessionId, "Control session accepted by the Windows computer.");

    public static LinuxConnectProbeResult PasswordRequired(string message)
        => new(false, true, 0, message);

    public static LinuxConnectProbeResult Failed(string message)
        => new(false, false, 0, message);
}
