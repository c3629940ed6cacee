// Stand-in for a remote computer online as "ROLE sender": draws a plain picture of its screen with
// the last pointer position marked, streams it as sealed UDP datagrams (JPEG full frames and EcoDX
// BGR24 deltas, plain or Brotli) and prints every input packet it decodes.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using pl.elmetix.eViewCore;
using pl.elmetix.MyDeskViewerL;
using StbImageWriteSharp;

namespace eViewStub;

public sealed class StubComputer
{
    public const byte MonitorListRequestPacketType = 0x40;
    public const byte MonitorListPacketType = 0x41;
    public const byte MonitorSelectPacketType = 0x42;
    public const byte FrameChunkType = 0x01;
    public const int ChunkBytes = 1100;
    private readonly StubControlServer server;
    private readonly object sync = new();
    private int monitor;
    private int profileId = LinuxStreamProfiles.DefaultId;
    private int pointerX = -1, pointerY = -1, clickX = -1, clickY = -1;
    private bool needFull = true;

    public StubComputer(StubMachine machine, int id, StubControlServer server)
    {
        Machine = machine;
        Id = id;
        this.server = server;
    }

    public StubMachine Machine { get; }
    public int Id { get; }
    public List<int[]> Monitors => Machine.Monitors;

    private void Print(string text) => Console.WriteLine($"[{Machine.Name}] {text}");

    public void StartSession(StubRelaySession session)
    {
        lock (sync)
            needFull = true;
        _ = Task.Run(() => StreamAsync(session, session.Stop.Token));
    }

    public void OnControlPacket(StubRelaySession session, byte[] p)
    {
        lock (sync)
        {
            switch (p[0])
            {
                case RemoteAdminProtocol.MouseMovePacketType when p.Length >= 9:
                    (pointerX, pointerY) = (BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(1)), BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(5)));
                    Print($"mouse move {pointerX},{pointerY}");
                    break;
                case RemoteAdminProtocol.MouseButtonPacketType when p.Length >= 11:
                    (pointerX, pointerY) = (BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(1)), BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(5)));
                    if (p[10] != 0)
                        (clickX, clickY) = (pointerX, pointerY);
                    Print($"mouse button {(p[9] switch { 1 => "left", 2 => "right", 3 => "middle", _ => p[9].ToString() })} {(p[10] != 0 ? "down" : "up")} at {pointerX},{pointerY}");
                    break;
                case RemoteAdminProtocol.MouseWheelPacketType when p.Length >= 13:
                    Print($"mouse wheel {BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(9))} at {BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(1))},{BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(5))}");
                    break;
                case RemoteAdminProtocol.KeyPacketType when p.Length >= 4:
                    Print($"key 0x{BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(1)):X2} {(p[3] != 0 ? "down" : "up")}");
                    break;
                case RemoteAdminProtocol.TextPacketType when p.Length >= 5:
                    int length = BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(1));
                    if (length >= 0 && 5 + length <= p.Length)
                        Print($"text \"{Encoding.UTF8.GetString(p, 5, length)}\"");
                    break;
                case LinuxStreamProfiles.PacketType when p.Length >= 2:
                    profileId = LinuxStreamProfiles.Get(p[1]).Id;
                    needFull = true;
                    Print($"stream profile {LinuxStreamProfiles.Get(profileId)}");
                    break;
                case MonitorListRequestPacketType:
                    _ = server.SendToClientAsync(session, BuildMonitorList());
                    break;
                case MonitorSelectPacketType when p.Length >= 2 && p[1] < Monitors.Count:
                    monitor = p[1];
                    needFull = true;
                    Print($"monitor {monitor + 1} selected ({Monitors[monitor][0]}x{Monitors[monitor][1]})");
                    _ = server.SendToClientAsync(session, BuildMonitorList());
                    break;
                default:
                    Print($"packet 0x{p[0]:X2}, {p.Length} bytes");
                    break;
            }
        }
    }

    /// <summary>
    /// Type, count, selected index, then per monitor: index, primary flag, left, top, width and
    /// height as big-endian Int32, a name length byte and the UTF-8 name.
    /// </summary>
    private byte[] BuildMonitorList()
    {
        var packet = new List<byte> { MonitorListPacketType, (byte)Monitors.Count, (byte)monitor };
        int left = 0;
        for (int i = 0; i < Monitors.Count; i++)
        {
            byte[] numbers = new byte[16];
            BinaryPrimitives.WriteInt32BigEndian(numbers.AsSpan(0), left);
            BinaryPrimitives.WriteInt32BigEndian(numbers.AsSpan(8), Monitors[i][0]);
            BinaryPrimitives.WriteInt32BigEndian(numbers.AsSpan(12), Monitors[i][1]);
            byte[] name = Encoding.UTF8.GetBytes($"\\\\.\\DISPLAY{i + 1}");
            packet.AddRange([(byte)i, (byte)(i == 0 ? 1 : 0)]);
            packet.AddRange(numbers);
            packet.Add((byte)name.Length);
            packet.AddRange(name);
            left += Monitors[i][0];
        }
        return packet.ToArray();
    }

    private async Task StreamAsync(StubRelaySession session, CancellationToken ct)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udp.Connect(IPAddress.Loopback, server.UdpPort);
        var encoder = new SoftwareEcoDxEncoder();
        int frameSeq = 0, cryptoSeq = 0;
        long lastFull = 0;
        int width = 0, height = 0;
        while (!ct.IsCancellationRequested)
        {
            byte[] frame;
            bool full;
            int quality;
            lock (sync)
            {
                (width, height) = (Monitors[monitor][0], Monitors[monitor][1]);
                frame = Render(width, height);
                full = needFull || Environment.TickCount64 - lastFull > 5000 || !encoder.HasBase(width, height, width * 4, SoftwareEcoDxPixelFormat.Bgra32);
                needFull = false;
                quality = LinuxStreamProfiles.Get(profileId).JpegQuality;
            }
            frameSeq++;
            byte kind = 1;
            byte[] data = [];
            if (!full)
            {
                SoftwareEcoDxBuildResult delta = encoder.BuildDelta(frame, width, height, width * 4, SoftwareEcoDxPixelFormat.Bgra32);
                if (delta.Kind == SoftwareEcoDxBuildKind.Delta)
                {
                    (kind, data) = SoftwareEcoDxEncoder.TryCompressBrotli(delta.Data, 10, out byte[] compressed) ? ((byte)7, compressed) : ((byte)6, delta.Data);
                    full = data.Length > width * height;
                }
            }
            if (full)
            {
                kind = 1;
                data = EncodeJpeg(frame, width, height, quality);
                encoder.Commit(frame, width, height, width * 4, SoftwareEcoDxPixelFormat.Bgra32, frameSeq);
                lastFull = Environment.TickCount64;
            }
            if (data.Length > 0)
                cryptoSeq = await SendFrameAsync(udp, session, frameSeq, kind, width, height, data, cryptoSeq);
            try { await Task.Delay(100, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Chunk layout: type 0x01, frame sequence, capture kind, chunk index and count (UInt16), width,
    /// height (Int32), all big-endian, then up to 1100 data bytes.
    /// </summary>
    private async Task<int> SendFrameAsync(UdpClient udp, StubRelaySession session, int frameSeq, byte kind, int width, int height, byte[] data, int cryptoSeq)
    {
        int count = (data.Length + ChunkBytes - 1) / ChunkBytes;
        for (int i = 0; i < count; i++)
        {
            int size = Math.Min(ChunkBytes, data.Length - i * ChunkBytes);
            byte[] chunk = new byte[18 + size];
            chunk[0] = FrameChunkType;
            BinaryPrimitives.WriteInt32BigEndian(chunk.AsSpan(1), frameSeq);
            chunk[5] = kind;
            BinaryPrimitives.WriteUInt16BigEndian(chunk.AsSpan(6), (ushort)i);
            BinaryPrimitives.WriteUInt16BigEndian(chunk.AsSpan(8), (ushort)count);
            BinaryPrimitives.WriteInt32BigEndian(chunk.AsSpan(10), width);
            BinaryPrimitives.WriteInt32BigEndian(chunk.AsSpan(14), height);
            Buffer.BlockCopy(data, i * ChunkBytes, chunk, 18, size);
            byte[] sealedChunk = P2PTransportCrypto.TryEncryptDatagram(session.Token, session.MasterKey, session.Sid, Id, session.Client.Id, ++cryptoSeq, chunk);
            try { await udp.SendAsync(sealedChunk); }
            catch (SocketException) { }
            if (i % 64 == 63)
                await Task.Delay(1);
        }
        return cryptoSeq;
    }

    private static byte[] EncodeJpeg(byte[] bgra, int width, int height, int quality)
    {
        byte[] rgb = new byte[width * height * 3];
        for (int s = 0, d = 0; d < rgb.Length; s += 4, d += 3)
            (rgb[d], rgb[d + 1], rgb[d + 2]) = (bgra[s + 2], bgra[s + 1], bgra[s]);
        using var output = new MemoryStream();
        new ImageWriter().WriteJpg(rgb, width, height, ColorComponents.RedGreenBlue, output, quality);
        return output.ToArray();
    }

    /// <summary>
    /// A gradient in the monitor's colour with a 64-pixel grid, a moving bar at the bottom, a yellow
    /// square at the last click and a red cross at the pointer.
    /// </summary>
    private byte[] Render(int width, int height)
    {
        byte[] pixels = new byte[width * height * 4];
        (int r, int g, int b) tint = monitor == 0 ? (40, 90, 170) : (40, 140, 80);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                bool grid = x % 64 == 0 || y % 64 == 0;
                pixels[i] = (byte)(grid ? 220 : tint.b + 60 * y / height);
                pixels[i + 1] = (byte)(grid ? 220 : tint.g + 60 * x / width);
                pixels[i + 2] = (byte)(grid ? 220 : tint.r);
                pixels[i + 3] = 255;
            }
        int barX = (int)(Environment.TickCount64 / 10 % Math.Max(1, width - 40));
        Fill(pixels, width, height, barX, height - 12, 40, 8, (255, 255, 255));
        if (clickX >= 0)
            Fill(pixels, width, height, clickX - 6, clickY - 6, 13, 13, (255, 220, 0));
        if (pointerX >= 0)
        {
            Fill(pixels, width, height, pointerX - 15, pointerY - 1, 31, 3, (230, 30, 30));
            Fill(pixels, width, height, pointerX - 1, pointerY - 15, 3, 31, (230, 30, 30));
        }
        return pixels;
    }

    private static void Fill(byte[] pixels, int width, int height, int left, int top, int w, int h, (int r, int g, int b) color)
    {
        for (int y = Math.Max(0, top); y < Math.Min(height, top + h); y++)
            for (int x = Math.Max(0, left); x < Math.Min(width, left + w); x++)
            {
                int i = (y * width + x) * 4;
                (pixels[i], pixels[i + 1], pixels[i + 2]) = ((byte)color.b, (byte)color.g, (byte)color.r);
            }
    }
}
