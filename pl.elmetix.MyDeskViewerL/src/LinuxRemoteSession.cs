/*
 * Runs one viewer session over two channels. OpenAsync connects, and HandshakeAsync reads the
 * server's client id and UDP port, sends the identity lines and the connect command, and answers
 * pings and machine-password requests. It collects the P2P key material until the session is
 * accepted, then points a UdpClient at the server's address. Start runs a control loop (relay
 * packets, pings, close notices) and a UDP loop (decrypt, check, join chunks, decode to BGRA).
 * Frame state is shared between those loops, the decoder and TryCopyCurrentFrame under frameSync.
 * Outgoing lines are serialised by writeLock, and DisposeAsync sends BYE and cancels both loops.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using pl.elmetix.eViewCore;
using StbImageSharp;

namespace pl.elmetix.MyDeskViewerL;

/// <summary>
/// One viewer session with a remote computer: the TLS control connection carries the handshake and
/// the ADMINBIN packets (input, quality profile, monitors); frames arrive as AES-GCM sealed UDP
/// datagrams through the server's relay, in chunks that are joined and decoded into one BGRA frame.
/// </summary>
internal sealed class LinuxRemoteSession : IAsyncDisposable
{
    public const byte MonitorListRequestPacketType = 0x40;
    public const byte MonitorListPacketType = 0x41;
    public const byte MonitorSelectPacketType = 0x42;
    private const byte FrameChunkType = 0x01;
    private const byte RegisterType = 0x00;
    /// <summary>
    /// The header is type (1 byte), sequence (4), kind (1), chunk index (2), chunk count (2), width
    /// (4) and height (4), all big-endian: 18 bytes before the chunk's data.
    /// </summary>
    private const int ChunkHeaderBytes = 18;
    /// <summary>
    /// This is passed to the decryptor as the largest payload it may return.
    /// </summary>
    private const int MaxDatagramPayloadBytes = 2048;

    private readonly SecureConnection connection;
    private readonly StreamReader reader;
    private readonly StreamWriter writer;
    private readonly SemaphoreSlim writeLock = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Partly received frames, keyed by frame sequence.
    /// </summary>
    private readonly Dictionary<int, FrameAssembly> assemblies = new();
    /// <summary>
    /// Decoded full frames that deltas paint over, keyed by sequence. Each new full frame removes
    /// older ones, so only the newest is kept.
    /// </summary>
    private readonly Dictionary<int, byte[]> baseFrames = new();
    private readonly object frameSync = new();
    private UdpClient? udp;
    private string token = "";
    private string masterKey = "";
    private int clientId;
    private int targetId;
    private int udpPort;
    /// <summary>
    /// Incremented before each send, so the first datagram carries 1.
    /// </summary>
    private int sendSeq;
    private byte[]? frame;
    /// <summary>
    /// Sequence, size and kind of the pixels in frame; chunks and decodes whose sequence is not
    /// newer than its Sequence are dropped.
    /// </summary>
    private LinuxRemoteFrameInfo frameInfo;
    /// <summary>
    /// Set to 1 through Interlocked so Closed is raised at most once.
    /// </summary>
    private int closed;

    private LinuxRemoteSession(SecureConnection connection)
    {
        this.connection = connection;
        // The reader and writer leave the stream open, since DisposeAsync disposes it itself. The
        // writer has no byte-order mark, so the first line is not prefixed, and AutoFlush sends
        // each line at once.
        reader = new StreamReader(connection.Stream, Encoding.UTF8, false, -1, leaveOpen: true);
        writer = new StreamWriter(connection.Stream, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
    }

    public event Action<LinuxRemoteFrameInfo>? FrameChanged;
    public event Action<int, int>? ScreenSizeChanged;
    public event Action<IReadOnlyList<LinuxRemoteMonitorInfo>, byte>? MonitorListReceived;
    public event Action<string>? StatusChanged;
    public event Action<string>? Closed;

    public int SessionId { get; private set; }
    public string TransportStatus { get; private set; } = "";

    public static Task<LinuxRemoteSession> ConnectAsync(AppConfig config, LinuxPeerInfo peer, Func<LinuxPeerInfo, CancellationToken, Task<string?>> passwordProvider, CancellationToken ct)
    {
        var credentials = LinuxLoginSessionService.GetControlSessionCredentials();
        // The identify line is "AUTH <token> <device id>". Calling this while signed out throws
        // before any connection is opened.
        return OpenAsync(config, peer, "AUTH " + credentials.Token + " " + credentials.DeviceId, passwordProvider, ct);
    }

    /// <summary>
    /// A guest connects with only the trimmed machine id and the access password, and has no
    /// password provider. A machine-password request therefore falls through to the generic ERROR
    /// branch.
    /// </summary>
    public static Task<LinuxRemoteSession> ConnectGuestAsync(AppConfig config, string machineId, string accessPassword, CancellationToken ct)
        => OpenAsync(config, new LinuxPeerInfo { DeviceId = machineId.Trim(), Role = "sender" }, "GUESTPASS " + accessPassword, null, ct);

    private static async Task<LinuxRemoteSession> OpenAsync(AppConfig config, LinuxPeerInfo peer, string identify, Func<LinuxPeerInfo, CancellationToken, Task<string?>>? passwordProvider, CancellationToken ct)
    {
        var session = new LinuxRemoteSession(await SecureTransport.ConnectWithFallbackAsync(config.ServerHost.Trim(), config.ServerPort, ct));
        try
        {
            await session.HandshakeAsync(config, peer, identify, passwordProvider, ct);
            return session;
        }
        catch
        {
            // A failed handshake disposes the half-open session before the exception reaches the
            // caller.
            await session.DisposeAsync();
            throw;
        }
    }

    private async Task HandshakeAsync(AppConfig config, LinuxPeerInfo peer, string identify, Func<LinuxPeerInfo, CancellationToken, Task<string?>>? passwordProvider, CancellationToken ct)
    {
        // Lines arrive in any order and anything else is ignored. "HELLO 17" sets clientId 17 and
        // "INFO UDP_PORT 5000" sets udpPort 5000. A value that does not parse leaves 0, so reading
        // goes on.
        while (clientId <= 0 || udpPort <= 0)
        {
            string line = await reader.ReadLineAsync(ct) ?? throw new IOException("Server closed during client hello.");
            if (line.StartsWith("HELLO ", StringComparison.OrdinalIgnoreCase))
                int.TryParse(Word(line, 1), out clientId);
            else if (line.StartsWith("INFO UDP_PORT ", StringComparison.OrdinalIgnoreCase))
                int.TryParse(Word(line, 2), out udpPort);
        }

        // Identity, role, capabilities, name, device id and version are sent before the connect
        // command.
        await SendLineAsync(identify, ct);
        await SendLineAsync("ROLE client", ct);
        await SendLineAsync("CAPS P2P_AESGCM_V1", ct);
        await SendLineAsync("NAME " + Environment.MachineName.ToLowerInvariant(), ct);
        await SendLineAsync("DEVICEID " + LinuxIdentity.GetMachineId(), ct);
        await SendLineAsync("VERSION " + (typeof(LinuxRemoteSession).Assembly.GetName().Version?.ToString() ?? "0"), ct);
        await SendLineAsync(LinuxClientControlProbe.ConnectCommand(peer), ct);

        bool passwordVerified = false;
        while (true)
        {
            string line = await reader.ReadLineAsync(ct) ?? throw new IOException("Server closed before the remote session was accepted.");
            if (line.StartsWith("SVPING ", StringComparison.OrdinalIgnoreCase))
                await SendLineAsync("SVPONG " + line[7..].Trim(), ct);
            else if (line.StartsWith("P2P_KEY ", StringComparison.OrdinalIgnoreCase))
            {
                // Fields are counted from 0 after splitting on spaces: the token is word 3, the
                // master key word 5 and the target id word 6.
                token = Word(line, 3);
                masterKey = Word(line, 5);
                int.TryParse(Word(line, 6), out targetId);
            }
            else if (line.StartsWith("SESSION ", StringComparison.OrdinalIgnoreCase) && line.Contains(" ACCEPTED", StringComparison.OrdinalIgnoreCase))
            {
                // "SESSION 42 ACCEPTED" gives session id 42 and ends the handshake.
                int.TryParse(Word(line, 1), out int sid);
                SessionId = sid;
                break;
            }
            else if (line.StartsWith("ERROR MACHINE_PASSWORD_REQUIRED", StringComparison.OrdinalIgnoreCase) && passwordProvider != null)
            {
                // Same rules as the connection test: a saved password first, then the prompt, once.
                if (passwordVerified)
                    throw new InvalidOperationException("The computer requested its machine password again after verification.");
                // A password already saved on the peer is used before the provider is asked.
                string? password = string.IsNullOrWhiteSpace(peer.AccessPassword) ? await passwordProvider(peer, ct) : peer.AccessPassword;
                if (string.IsNullOrWhiteSpace(password))
                    throw new OperationCanceledException("Connection cancelled because this computer requires its machine password.");
                using var apiClient = LinuxLoginSessionService.CreateAuthenticatedApi();
                // The password is checked through the account API. On success it is stored on the
                // peer before the connect command is sent again.
                var verify = await apiClient.VerifyMachinePasswordAsync(clientId, peer.Id, peer.DeviceId, peer.Login, password, ct);
                if (!verify.Ok || !verify.Granted)
                    throw new InvalidOperationException("The machine password is incorrect.");
                peer.AccessPassword = password;
                passwordVerified = true;
                await SendLineAsync(LinuxClientControlProbe.ConnectCommand(peer), ct);
            }
            else if (line.StartsWith("ERROR GUEST_PASSWORD_INVALID", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The machine id or access password is incorrect.");
            else if (line.StartsWith("ERROR CONNECT_TARGET_OFFLINE", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The selected computer is offline.");
            else if (line.StartsWith("ERROR ", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The server refused the session: " + line[6..]);
        }

        // These checks run only after acceptance: the token must be 32 characters and the master
        // key 64.
        if (SessionId <= 0 || targetId <= 0 || token.Length != 32 || masterKey.Length != 64)
            throw new InvalidOperationException("The server accepted the session without its key material.");
        // The UDP socket uses the TCP connection's address family and a 4 MiB receive buffer.
        // Connect fixes the relay address, so sends need no endpoint.
        udp = new UdpClient(connection.Tcp.Client.RemoteEndPoint!.AddressFamily);
        udp.Client.ReceiveBufferSize = 4 * 1024 * 1024;
        udp.Connect(((System.Net.IPEndPoint)connection.Tcp.Client.RemoteEndPoint).Address, udpPort);
        TransportStatus = $"UDP relay {config.ServerHost.Trim()}:{udpPort}, AES-GCM";
    }

    /// <summary>
    /// Repeated spaces are skipped, and an index past the end gives "".
    /// </summary>
    private static string Word(string line, int index)
        => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(index) ?? "";

    /// <summary>
    /// Starts the control and UDP receive loops. The first sealed datagram tells the relay where
    /// this end listens.
    /// </summary>
    public void Start()
    {
        // These tasks are not awaited; they end when lifetime is cancelled.
        _ = Task.Run(ControlLoopAsync);
        _ = Task.Run(UdpLoopAsync);
        _ = Task.Run(async () =>
        {
            // Repeated a few times, since a datagram may be lost.
            for (int i = 0; i < 3 && !lifetime.IsCancellationRequested; i++)
            {
                // The registration payload is the single RegisterType byte, sealed like any other
                // datagram.
                await SendDatagramAsync([RegisterType]);
                await Task.Delay(300);
            }
        });
    }

    private async Task SendDatagramAsync(byte[] payload)
    {
        // If sealing fails nothing is sent; send errors are swallowed, so a lost datagram is
        // silent.
        byte[]? sealedPayload = P2PTransportCrypto.TryEncryptDatagram(token, masterKey, SessionId, clientId, targetId, Interlocked.Increment(ref sendSeq), payload);
        if (sealedPayload != null && udp != null)
        {
            try { await udp.SendAsync(sealedPayload, lifetime.Token); }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    private async Task ControlLoopAsync()
    {
        string reason = "The server closed the connection.";
        try
        {
            // A null line, meaning end of stream, leaves the loop with the default reason.
            while (await reader.ReadLineAsync(lifetime.Token) is { } line)
            {
                // The payload is base64 after the command and one space. Bad base64 throws
                // FormatException, which ends the loop as a lost connection.
                if (line.StartsWith(RemoteAdminProtocol.ReliableRelayCommand + " ", StringComparison.Ordinal))
                    HandleControlPacket(Convert.FromBase64String(line[(RemoteAdminProtocol.ReliableRelayCommand.Length + 1)..].Trim()));
                else if (line.StartsWith("SVPING ", StringComparison.OrdinalIgnoreCase))
                    await SendLineAsync("SVPONG " + line[7..].Trim(), lifetime.Token);
                else if (line.StartsWith("SESSION ", StringComparison.OrdinalIgnoreCase) && line.Contains(" CLOSED", StringComparison.OrdinalIgnoreCase))
                {
                    // 7 is the length of " CLOSED". "SESSION 42 CLOSED timeout" gives the reason
                    // "timeout", and an empty remainder gives the default text.
                    int at = line.IndexOf(" CLOSED", StringComparison.OrdinalIgnoreCase) + 7;
                    reason = line[at..].Trim() is { Length: > 0 } text ? text : "The remote computer ended the session.";
                    break;
                }
                else if (line.StartsWith("ERROR ", StringComparison.OrdinalIgnoreCase))
                    StatusChanged?.Invoke("Server: " + line[6..]);
            }
        }
        catch (Exception ex) when (ex is IOException or FormatException or ObjectDisposedException)
        {
            reason = "Connection to the server was lost: " + ex.Message;
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes only from DisposeAsync, so no Closed event is raised.
            return;
        }

        // Closed is raised only when the session was not disposed by its owner, and only once.
        if (!lifetime.IsCancellationRequested && Interlocked.Exchange(ref closed, 1) == 0)
            Closed?.Invoke(reason);
    }

    private void HandleControlPacket(byte[] packet)
    {
        // Only monitor lists are handled here; every other packet type is ignored.
        if (packet.Length < 3 || packet[0] != MonitorListPacketType)
            return;
        // Byte 1 is the record count and byte 2 is passed on with the list. Records start at
        // offset 3.
        int count = packet[1], offset = 3;
        var monitors = new List<LinuxRemoteMonitorInfo>();
        // Each record is 19 bytes plus its name. Bytes 0 and 1 are single values, +2 to +17 hold
        // four big-endian ints, +18 is the name length, then the UTF-8 name follows. A record with
        // a 6-byte name takes 25 bytes, so the next one starts at 28.
        for (int i = 0; i < count && offset + 19 <= packet.Length; i++)
        {
            int nameLength = packet[offset + 18];
            // A truncated record stops parsing, but the records read so far are still reported.
            if (offset + 19 + nameLength > packet.Length)
                break;
            monitors.Add(new LinuxRemoteMonitorInfo(packet[offset], packet[offset + 1] != 0,
                BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(offset + 2)), BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(offset + 6)),
                BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(offset + 10)), BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(offset + 14)),
                Encoding.UTF8.GetString(packet, offset + 19, nameLength)));
            offset += 19 + nameLength;
        }
        MonitorListReceived?.Invoke(monitors, packet[2]);
    }

    private async Task UdpLoopAsync()
    {
        while (!lifetime.IsCancellationRequested && udp != null)
        {
            byte[] data;
            // A socket error skips this receive and the loop keeps listening; cancellation or
            // disposal ends it.
            try { data = (await udp.ReceiveAsync(lifetime.Token)).Buffer; }
            catch (SocketException) { continue; }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { return; }
            if (TryReadDatagram(data, out byte[] payload))
                AcceptChunk(payload);
        }
    }

    /// <summary>
    /// Opens a datagram sealed for this end by the session's computer; anything else is refused.
    /// </summary>
    internal bool TryReadDatagram(byte[] data, out byte[] payload)
    {
        payload = [];
        // The datagram must open with this session's master key for this client id and stay within
        // the payload limit.
        if (!P2PTransportCrypto.TryDecryptDatagram(data, masterKey, clientId, MaxDatagramPayloadBytes, out string tokenHex, out int sid, out int sourceId, out _, out byte[] plain))
            return false;
        // It must also name this session and come from the target. The token is compared without
        // regard to case.
        if (sid != SessionId || sourceId != targetId || !string.Equals(tokenHex, token, StringComparison.OrdinalIgnoreCase))
            return false;
        payload = plain;
        return true;
    }

    /// <summary>
    /// Joins the chunks of each frame in any order. A frame whose chunks are still missing when a
    /// newer frame completes is dropped; only that frame is lost.
    /// </summary>
    internal void AcceptChunk(byte[] chunk)
    {
        if (chunk.Length < ChunkHeaderBytes || chunk[0] != FrameChunkType)
            return;
        int seq = BinaryPrimitives.ReadInt32BigEndian(chunk.AsSpan(1));
        byte kind = chunk[5];
        int index = BinaryPrimitives.ReadUInt16BigEndian(chunk.AsSpan(6));
        int count = BinaryPrimitives.ReadUInt16BigEndian(chunk.AsSpan(8));
        int width = BinaryPrimitives.ReadInt32BigEndian(chunk.AsSpan(10));
        int height = BinaryPrimitives.ReadInt32BigEndian(chunk.AsSpan(14));
        // A chunk with a zero count, an index past its count, or a size outside 1..16384 on either
        // side is ignored.
        if (count == 0 || index >= count || width <= 0 || height <= 0 || width > 16384 || height > 16384)
            return;

        byte[]? complete = null;
        lock (frameSync)
        {
            // Chunks of frames no newer than the displayed one are dropped.
            if (seq <= frameInfo.Sequence)
                return;
            if (!assemblies.TryGetValue(seq, out FrameAssembly? assembly))
                assemblies[seq] = assembly = new FrameAssembly(count);
            // A chunk whose count disagrees with the first chunk of its frame, or a repeated
            // index, is ignored, so Received counts distinct parts.
            if (assembly.Count != count || assembly.Parts[index] != null)
                return;
            assembly.Parts[index] = chunk[ChunkHeaderBytes..];
            if (++assembly.Received < count)
                return;
            assemblies.Remove(seq);
            // Completing a frame discards every older unfinished assembly.
            foreach (int older in assemblies.Keys.Where(k => k < seq).ToList())
                assemblies.Remove(older);
            // Parts are joined in index order, whatever order they arrived in.
            complete = assembly.Parts.SelectMany(p => p!).ToArray();
        }
        // Decoding runs outside the lock so the receive path is not blocked for the whole decode.
        DecodeFrame(seq, kind, width, height, complete);
    }

    private void DecodeFrame(int seq, byte kind, int width, int height, byte[] data)
    {
        byte[]? pixels;
        try
        {
            // Kinds 1, 3 and 4 are JPEG full frames, 6 is a raw EcoDX delta and 7 a
            // Brotli-compressed one; other kinds yield null and are skipped.
            pixels = kind switch
            {
                1 or 3 or 4 => DecodeJpeg(data, width, height),
                6 => ApplyDelta(data, width, height),
                7 => ApplyDelta(Decompress(data), width, height),
                _ => null
            };
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            StatusChanged?.Invoke("Frame " + seq + " dropped: " + ex.Message);
            return;
        }
        // Null also comes from a delta whose base frame is not held; that frame is dropped
        // silently.
        if (pixels == null)
            return;

        bool sizeChanged;
        bool isFull = kind is 1 or 3 or 4;
        var info = new LinuxRemoteFrameInfo(seq, kind, width, height, isFull);
        lock (frameSync)
        {
            // This is checked again because a newer frame may have been decoded while this one
            // was.
            if (seq <= frameInfo.Sequence)
                return;
            // The size is compared before frameInfo is replaced, so listeners hear of a change
            // before the frame event.
            sizeChanged = frameInfo.Width != width || frameInfo.Height != height;
            frame = pixels;
            frameInfo = info;
            if (isFull)
            {
                baseFrames[seq] = pixels;
                foreach (int old in baseFrames.Keys.Where(k => k < seq).ToList())
                    baseFrames.Remove(old);
            }
        }
        // Events are raised outside the lock, on the thread that received the last chunk.
        if (sizeChanged)
            ScreenSizeChanged?.Invoke(width, height);
        FrameChanged?.Invoke(info);
    }

    private static byte[] DecodeJpeg(byte[] data, int width, int height)
    {
        // The image is decoded as RGBA; the loop below swaps bytes 0 and 2 of each pixel, giving
        // BGRA in place.
        ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        if (image.Width != width || image.Height != height)
            throw new InvalidDataException("JPEG size does not match its frame header.");
        byte[] pixels = image.Data;
        for (int i = 0; i < pixels.Length; i += 4)
            (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
        return pixels;
    }

    private static byte[] Decompress(byte[] data)
    {
        using var input = new BrotliStream(new MemoryStream(data), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// An EcoDX BGR24 delta (SoftwareEcoDxEncoder's layout) is relative to the full frame whose
    /// sequence it names; its rectangles are painted onto a copy of that frame.
    /// </summary>
    internal byte[]? ApplyDelta(byte[] packet, int width, int height)
    {
        // The packet must be at least 52 bytes and start with the expected little-endian tag.
        // Width is at offset 12, height 16, rectangle count 32, table offset 36 and base sequence
        // 48.
        if (packet.Length < 52 || BinaryPrimitives.ReadUInt32LittleEndian(packet) != 0x5844_4345u)
            throw new InvalidDataException("Not an EcoDX packet.");
        if (BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(12)) != width || BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(16)) != height)
            throw new InvalidDataException("EcoDX size does not match its frame header.");
        int rectCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(32));
        int table = (int)BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(36));
        int baseSequence = (int)BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(48));
        byte[]? baseFrame;
        lock (frameSync)
            baseFrames.TryGetValue(baseSequence, out baseFrame);
        // The base must be held and match this frame size: 4 bytes a pixel.
        if (baseFrame == null || baseFrame.Length != width * height * 4)
            return null;

        // A copy is painted, so the stored base stays intact for later deltas that name it.
        byte[] pixels = (byte[])baseFrame.Clone();
        for (int r = 0; r < rectCount; r++)
        {
            // Each table record is 28 bytes: x, y, w and h at 0 to 12, data offset at 16, row
            // bytes at 24. A table that runs past the packet throws ArgumentOutOfRangeException,
            // which DecodeFrame catches.
            ReadOnlySpan<byte> record = packet.AsSpan(table + r * 28, 28);
            int x = BinaryPrimitives.ReadInt32LittleEndian(record), y = BinaryPrimitives.ReadInt32LittleEndian(record[4..]);
            int w = BinaryPrimitives.ReadInt32LittleEndian(record[8..]), h = BinaryPrimitives.ReadInt32LittleEndian(record[12..]);
            int offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(record[16..]);
            int rowBytes = (int)BinaryPrimitives.ReadUInt32LittleEndian(record[24..]);
            // Rows must be packed at 3 bytes a pixel. A 10x4 rectangle needs rowBytes 30 and 120
            // bytes from its offset.
            if (x < 0 || y < 0 || w <= 0 || h <= 0 || x + w > width || y + h > height || rowBytes != w * 3 || offset < 0 || offset + rowBytes * h > packet.Length)
                throw new InvalidDataException("EcoDX rectangle outside the frame.");
            for (int row = 0; row < h; row++)
                for (int column = 0; column < w; column++)
                {
                    // Each source pixel is 3 bytes and each destination pixel 4, with alpha set to
                    // 255. In a 1920-wide frame, the first pixel of a rectangle at (10, 2) lands
                    // at byte (2*1920+10)*4 = 15400.
                    int s = offset + row * rowBytes + column * 3, d = ((y + row) * width + x + column) * 4;
                    (pixels[d], pixels[d + 1], pixels[d + 2], pixels[d + 3]) = (packet[s], packet[s + 1], packet[s + 2], 255);
                }
        }
        return pixels;
    }

    public bool TryCopyCurrentFrame(IntPtr destination, int destinationStride, out LinuxRemoteFrameInfo copied)
    {
        lock (frameSync)
        {
            copied = frameInfo;
            // The destination stride must hold at least one row and the buffer must have Height
            // rows. Rows are copied one by one so padded strides work.
            if (frame == null || destination == IntPtr.Zero || destinationStride < frameInfo.Width * 4)
                return false;
            for (int row = 0; row < frameInfo.Height; row++)
                Marshal.Copy(frame, row * frameInfo.Width * 4, destination + row * destinationStride, frameInfo.Width * 4);
            return true;
        }
    }

    /// <summary>
    /// The id is sent as the Id of the profile LinuxStreamProfiles.Get returns, not as passed in.
    /// </summary>
    public Task SetStreamProfileAsync(int profileId, CancellationToken ct)
        => SendPacketAsync([LinuxStreamProfiles.PacketType, (byte)LinuxStreamProfiles.Get(profileId).Id], ct);

    public Task RequestMonitorListAsync(CancellationToken ct) => SendPacketAsync([MonitorListRequestPacketType], ct);

    public Task SelectMonitorAsync(byte monitorIndex, CancellationToken ct) => SendPacketAsync([MonitorSelectPacketType, monitorIndex], ct);

    /// <summary>absolute: the point is in remote-screen pixels rather than a relative step.</summary>
    public Task SendMouseMoveAsync(int x, int y, bool absolute, CancellationToken ct)
        => SendPacketAsync(Point(RemoteAdminProtocol.MouseMovePacketType, x, y, 1, absolute ? (byte)1 : (byte)0), ct);

    /// <summary>
    /// Two extra bytes follow the point: the button, then 1 for down or 0 for up.
    /// </summary>
    public Task SendMouseButtonAsync(int x, int y, byte button, bool down, CancellationToken ct)
        => SendPacketAsync(Point(RemoteAdminProtocol.MouseButtonPacketType, x, y, 2, button, down ? (byte)1 : (byte)0), ct);

    public Task SendMouseWheelAsync(int x, int y, int delta, CancellationToken ct)
    {
        // Four extra bytes are reserved after the point and the wheel delta is written there
        // big-endian.
        byte[] packet = Point(RemoteAdminProtocol.MouseWheelPacketType, x, y, 4);
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(9), delta);
        return SendPacketAsync(packet, ct);
    }

    public Task SendKeyAsync(int virtualKey, bool down, CancellationToken ct)
    {
        // Four bytes: the type, the key as an unsigned 16-bit big-endian value (higher bits are
        // cut off), and 1 for down.
        byte[] packet = [RemoteAdminProtocol.KeyPacketType, 0, 0, down ? (byte)1 : (byte)0];
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(1), (ushort)virtualKey);
        return SendPacketAsync(packet, ct);
    }

    public Task SendTextAsync(string text, CancellationToken ct)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
        // Type byte, big-endian byte length, then the UTF-8 text; null is sent as empty text.
        byte[] packet = new byte[5 + bytes.Length];
        packet[0] = RemoteAdminProtocol.TextPacketType;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(1), bytes.Length);
        bytes.CopyTo(packet, 5);
        return SendPacketAsync(packet, ct);
    }

    private static byte[] Point(byte type, int x, int y, int extraBytes, params byte[] extra)
    {
        // Layout is type, x and y as big-endian ints, then extraBytes bytes. Extras not passed
        // stay zero for the caller to fill.
        byte[] packet = new byte[9 + extraBytes];
        packet[0] = type;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(1), x);
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(5), y);
        extra.CopyTo(packet, 9);
        return packet;
    }

    /// <summary>
    /// Every input and control packet travels base64-encoded inside one relay line on the TLS
    /// connection.
    /// </summary>
    private Task SendPacketAsync(byte[] packet, CancellationToken ct)
        => SendLineAsync(RemoteAdminProtocol.ReliableRelayCommand + " " + Convert.ToBase64String(packet), ct);

    private async Task SendLineAsync(string line, CancellationToken ct)
    {
        // writeLock keeps lines from the handshake, loops and UI calls from interleaving on the
        // stream.
        await writeLock.WaitAsync(ct);
        try { await writer.WriteLineAsync(line.AsMemory(), ct); }
        finally { writeLock.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose returns here, because the first one already cancelled lifetime.
        if (lifetime.IsCancellationRequested)
            return;
        try
        {
            // BYE gets at most two seconds; failing to send it does not stop the teardown.
            using var bye = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await SendLineAsync("BYE", bye.Token);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or NotSupportedException)
        {
        }
        // Cancelling before the sockets are disposed lets both loops exit through the cancelled
        // path without raising Closed.
        lifetime.Cancel();
        udp?.Dispose();
        await connection.Stream.DisposeAsync();
        connection.Tcp.Dispose();
    }

    /// <summary>
    /// Holds one frame's chunks by index until all Count of them have arrived.
    /// </summary>
    private sealed class FrameAssembly(int count)
    {
        public int Count { get; } = count;
        public byte[]?[] Parts { get; } = new byte[count][];
        public int Received { get; set; }
    }
}
