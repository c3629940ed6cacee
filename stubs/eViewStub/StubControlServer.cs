// Stand-in for the control server: TLS, UTF-8 lines, the list of online computers, CONNECT with its
// password rules, P2P key material for both session ends, the ADMINBIN relay and the UDP relay.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using pl.elmetix.eViewCore;
using pl.elmetix.MyDeskViewerL;

namespace eViewStub;

public sealed class StubRelaySession
{
    public int Sid { get; init; }
    public string Token { get; init; } = "";
    public string MasterKey { get; init; } = "";
    public StubClientConnection Client { get; init; } = null!;
    public StubComputer Computer { get; init; } = null!;
    public ConcurrentDictionary<int, IPEndPoint> Endpoints { get; } = new();
    public CancellationTokenSource Stop { get; } = new();
}

public sealed class StubClientConnection
{
    private readonly SemaphoreSlim writeLock = new(1, 1);
    public int Id { get; init; }
    public StreamWriter Writer { get; init; } = null!;
    public StubAccount? Account { get; set; }
    public string? GuestPassword { get; set; }
    public StubRelaySession? Session { get; set; }

    public async Task SendAsync(string line)
    {
        await writeLock.WaitAsync();
        try { await Writer.WriteLineAsync(line); }
        finally { writeLock.Release(); }
    }
}

public sealed class StubControlServer : IAsyncDisposable
{
    public static StubControlServer? Current { get; private set; }
    private readonly StubState state;
    private readonly X509Certificate2 certificate;
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly UdpClient udp;
    private readonly CancellationTokenSource stop = new();
    private readonly ConcurrentDictionary<string, StubRelaySession> relays = new();
    private int nextConnectionId = 100;
    private int nextSid;

    public List<StubComputer> Computers { get; } = new();
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public int UdpPort => ((IPEndPoint)udp.Client.LocalEndPoint!).Port;

    public StubControlServer(StubState state, X509Certificate2 certificate, int port, int udpPort)
    {
        this.state = state;
        this.certificate = certificate;
        listener = new TcpListener(IPAddress.Loopback, port);
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
        udp.Client.ReceiveBufferSize = 4 * 1024 * 1024;
        int computerId = 1;
        lock (state.Sync)
            foreach (StubMachine machine in state.Machines.Values.Where(m => m.Monitors.Count > 0))
                Computers.Add(new StubComputer(machine, computerId++, this));
        Current = this;
    }

    public StubComputer? FindComputer(int id) => Computers.FirstOrDefault(c => c.Id == id && c.Machine.Online);

    public void Start()
    {
        listener.Start();
        _ = AcceptLoopAsync();
        _ = RelayLoopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        foreach (StubRelaySession relay in relays.Values)
            relay.Stop.Cancel();
        listener.Stop();
        udp.Dispose();
        await Task.Yield();
    }

    private async Task AcceptLoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(stop.Token); }
            catch { return; }
            _ = ServeAsync(tcp);
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        using (tcp)
        await using (var tls = new SslStream(tcp.GetStream()))
        {
            StubClientConnection? connection = null;
            try
            {
                await tls.AuthenticateAsServerAsync(certificate);
                using var reader = new StreamReader(tls, new UTF8Encoding(false));
                connection = new StubClientConnection
                {
                    Id = Interlocked.Increment(ref nextConnectionId),
                    Writer = new StreamWriter(tls, new UTF8Encoding(false)) { AutoFlush = true }
                };
                await connection.SendAsync("HELLO " + connection.Id);
                await connection.SendAsync("INFO UDP_PORT " + UdpPort);
                await connection.SendAsync("SVPING " + Environment.TickCount64);
                while (await reader.ReadLineAsync(stop.Token) is { } line)
                {
                    if (!await HandleLineAsync(connection, line))
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or System.Security.Authentication.AuthenticationException or ObjectDisposedException)
            {
            }
            finally
            {
                if (connection?.Session is { } session)
                    EndSession(session, "client left");
            }
        }
    }

    private async Task<bool> HandleLineAsync(StubClientConnection connection, string line)
    {
        string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string command = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
        string log = command is "AUTH" or "GUESTPASS" ? command + " <redacted>" : line.Length > 120 ? line[..120] + "…" : line;
        if (command != "ADMINBIN" && command != "SVPONG")
            Console.WriteLine($"[control] client {connection.Id}: {log}");
        switch (command)
        {
            case "AUTH":
                connection.Account = state.AccountForToken(parts.ElementAtOrDefault(1));
                if (connection.Account == null)
                    await connection.SendAsync("ERROR AUTH_FAILED");
                return true;
            case "GUESTPASS":
                connection.GuestPassword = line.Length > 10 ? line[10..] : "";
                return true;
            case "LIST":
                if (connection.Account == null)
                {
                    await connection.SendAsync("ERROR AUTH_REQUIRED");
                    return true;
                }
                var online = Computers.Where(c => c.Machine.Online && state.MayAccess(connection.Account, c.Machine)).Select(c => new
                {
                    id = c.Id, role = "sender", udp = "yes", name = c.Machine.Name, login = c.Machine.Login, deviceId = c.Machine.MachineId,
                    version = "25.1201", screenW = c.Monitors[0][0], screenH = c.Monitors[0][1], remote = "127.0.0.1:" + (40000 + c.Id),
                    isTls = true, supportsSecurityV2 = true
                });
                await connection.SendAsync("PEERS " + JsonSerializer.Serialize(online));
                return true;
            case "CONNECT":
                await ConnectAsync(connection, int.TryParse(parts.ElementAtOrDefault(1), out int id) ? FindComputer(id) : null);
                return true;
            case "CONNECT_TARGET":
            case "CONNECT_DEVICEID":
                string key = parts.ElementAtOrDefault(1) ?? "";
                string? login = command == "CONNECT_TARGET" ? parts.ElementAtOrDefault(2) : null;
                StubMachine? machine = state.FindMachine(key);
                await ConnectAsync(connection, Computers.FirstOrDefault(c => c.Machine == machine && c.Machine.Online
                    && (login == null || c.Machine.Login.Equals(login, StringComparison.OrdinalIgnoreCase))));
                return true;
            case "ADMINBIN":
                byte[] payload;
                try { payload = Convert.FromBase64String(parts.ElementAtOrDefault(1) ?? ""); }
                catch (FormatException) { payload = []; }
                if (connection.Session == null || payload.Length == 0 || payload.Length > RemoteAdminProtocol.MaxReliableRelayPayloadBytes)
                    await connection.SendAsync("ERROR ADMINBIN_REJECTED");
                else
                    connection.Session.Computer.OnControlPacket(connection.Session, payload);
                return true;
            case "BYE":
                return false;
            default:
                // ROLE, CAPS, NAME, DEVICEID, VERSION and SVPONG need no answer.
                return true;
        }
    }

    private async Task ConnectAsync(StubClientConnection connection, StubComputer? computer)
    {
        if (computer == null)
        {
            await connection.SendAsync("ERROR CONNECT_TARGET_OFFLINE");
            return;
        }
        StubMachine machine = computer.Machine;
        if (connection.Account != null)
        {
            if (!state.MayAccess(connection.Account, machine))
            {
                await connection.SendAsync("ERROR CONNECT_NOT_AUTHORIZED");
                return;
            }
            if (!machine.AllowWithoutPrompt && !state.Grants.ContainsKey((connection.Id, machine.MachineId)))
            {
                await connection.SendAsync(machine.AccessPassword.Length == 0 ? "ERROR MACHINE_PASSWORD_NOT_CONFIGURED" : "ERROR MACHINE_PASSWORD_REQUIRED");
                return;
            }
        }
        else if (connection.GuestPassword == null)
        {
            await connection.SendAsync("ERROR AUTH_REQUIRED");
            return;
        }
        else if (machine.AccessPassword.Length == 0 || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(connection.GuestPassword), Encoding.UTF8.GetBytes(machine.AccessPassword)))
        {
            Console.WriteLine($"[control] guest password refused for {machine.Name}");
            await connection.SendAsync("ERROR GUEST_PASSWORD_INVALID");
            return;
        }

        if (connection.Session != null)
            EndSession(connection.Session, "replaced");
        var session = new StubRelaySession
        {
            Sid = Interlocked.Increment(ref nextSid),
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            MasterKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
            Client = connection,
            Computer = computer
        };
        connection.Session = session;
        relays[session.Token] = session;
        await connection.SendAsync($"OK CONNECT SID {session.Sid}");
        await connection.SendAsync($"P2P_KEY {session.Sid} TOKEN {session.Token} CRYPTOKEY {session.MasterKey} {computer.Id}");
        await connection.SendAsync($"SESSION {session.Sid} ACCEPTED");
        Console.WriteLine($"[control] session {session.Sid}: client {connection.Id} -> {machine.Name} ({(connection.Account?.Email ?? "guest")})");
        computer.StartSession(session);
    }

    public void EndSession(StubRelaySession session, string reason)
    {
        if (!relays.TryRemove(session.Token, out _))
            return;
        session.Stop.Cancel();
        if (session.Client.Session == session)
            session.Client.Session = null;
        Console.WriteLine($"[control] session {session.Sid} ended: {reason}");
    }

    /// <summary>Sends a reliable packet from a computer to the client of its session.</summary>
    public Task SendToClientAsync(StubRelaySession session, byte[] payload)
        => session.Client.SendAsync(RemoteAdminProtocol.ReliableRelayCommand + " " + Convert.ToBase64String(payload));

    /// <summary>
    /// Forwards each sealed datagram to the other end of its session, found by the clear-text token
    /// and source id of its header. The relay never opens the payload.
    /// </summary>
    private async Task RelayLoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await udp.ReceiveAsync(stop.Token); }
            catch (SocketException) { continue; }
            catch { return; }
            byte[] data = received.Buffer;
            if (!P2PTransportCrypto.IsEncryptedDatagram(data))
                continue;
            string token = Convert.ToHexString(data, 4, 16).ToLowerInvariant();
            int sourceId = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(24, 4));
            if (!relays.TryGetValue(token, out StubRelaySession? session))
                continue;
            session.Endpoints[sourceId] = received.RemoteEndPoint;
            int destination = sourceId == session.Client.Id ? session.Computer.Id : session.Client.Id;
            if (session.Endpoints.TryGetValue(destination, out IPEndPoint? target))
            {
                try { await udp.SendAsync(data, target, stop.Token); }
                catch (SocketException) { }
            }
        }
    }
}
