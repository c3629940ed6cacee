/*
 * Drives LinuxRemoteSession against the stub host from Stub, first end to end and then by hand.
 * The end-to-end tests sign in, connect to a named peer, and wait on FrameChanged and
 * MonitorListReceived to watch frames, monitors, pointer marks, window input, password checks,
 * guest access and connection probes. Later tests connect a session but never call Start, then
 * push chunks through AcceptChunk and datagrams through TryReadDatagram, so frame assembly, delta
 * painting and datagram refusal run without network timing. Every test that connects signs in or
 * touches Stub.Host first, which puts the API URL into the environment before the client reads it.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using pl.elmetix.MyDeskViewerL;
using StbImageWriteSharp;
using Xunit;

namespace MyDeskViewer.Tests;

public class RemoteSessionTests
{
    /// <summary>
    /// Finds the peer by machine name among the stub host's computers and copies its id, device id
    /// and login into a sender peer. Single throws when no computer, or more than one, has that
    /// name.
    /// </summary>
    internal static LinuxPeerInfo OnlinePeer(string name)
    {
        var computer = Stub.Host.Control.Computers.Single(c => c.Machine.Name == name);
        return new LinuxPeerInfo { Id = computer.Id, Role = "sender", Name = name, DeviceId = computer.Machine.MachineId, Login = computer.Machine.Login };
    }

    /// <summary>
    /// Passed as the password prompt where none should appear, so an unexpected prompt fails the
    /// connection with this message.
    /// </summary>
    private static Task<string?> NoPrompt(LinuxPeerInfo peer, CancellationToken ct) => throw new InvalidOperationException("No prompt expected.");

    /// <summary>
    /// Subscribes before waiting, so a frame raised at once is not missed. TrySetResult ignores
    /// frames that arrive after the first accepted one, and the handler is removed in finally even
    /// after the 20-second timeout.
    /// </summary>
    private static async Task<LinuxRemoteFrameInfo> NextFrameAsync(LinuxRemoteSession session, Func<LinuxRemoteFrameInfo, bool>? accept = null)
    {
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // FrameChanged, so the test does not run inside the session's event call.
        var frame = new TaskCompletionSource<LinuxRemoteFrameInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(LinuxRemoteFrameInfo f) { if (accept?.Invoke(f) ?? true) frame.TrySetResult(f); }
        session.FrameChanged += Handler;
        try { return await frame.Task.WaitAsync(TimeSpan.FromSeconds(20)); }
        finally { session.FrameChanged -= Handler; }
    }

    /// <summary>
    /// Copies the current frame into a 1280x800 BGRA buffer whose stride is 1280*4 bytes. The array
    /// is pinned only for the copy so its native address stays fixed while TryCopyCurrentFrame
    /// writes to it.
    /// </summary>
    private static byte[] Copy(LinuxRemoteSession session, out LinuxRemoteFrameInfo info)
    {
        byte[] pixels = new byte[1280 * 800 * 4];
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try { Assert.True(session.TryCopyCurrentFrame(handle.AddrOfPinnedObject(), 1280 * 4, out info)); }
        finally { handle.Free(); }
        return pixels;
    }

    [Fact]
    public async Task ViewAndControlAComputerThatAllowsConnectionsWithoutPassword()
    {
        await Stub.SignInAsync();
        await using LinuxRemoteSession session = await LinuxRemoteSession.ConnectAsync(Stub.Config(), OnlinePeer("home-laptop"), NoPrompt, default);
        var monitors = new TaskCompletionSource<int>();
        session.MonitorListReceived += (list, _) => monitors.TrySetResult(list.Count);
        session.Start();
        await session.SetStreamProfileAsync(9, default);
        await session.RequestMonitorListAsync(default);
        Assert.Equal(1, await monitors.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        LinuxRemoteFrameInfo first = await NextFrameAsync(session);
        Assert.Equal((1024, 640), (first.Width, first.Height));

        await session.SendMouseMoveAsync(300, 200, true, default);
        // For example, pixel (300,200) starts at (200*1280+300)*4 = 1,025,200. Offset +2 is red
        // and +1 is green.
        int at = (200 * 1280 + 300) * 4; // BGRA, stride 1280 pixels
        byte[] pixels;
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        // Frames sent before the mouse move lands do not show the pointer mark yet. So the loop
        // copies one frame after another until that pixel is strongly red with little green, or 20
        // seconds pass.
        do
        {
            await NextFrameAsync(session);
            pixels = Copy(session, out _);
        }
        while (!(pixels[at + 2] > 180 && pixels[at + 1] < 90) && DateTime.UtcNow < deadline);
        Assert.True(pixels[at + 2] > 180 && pixels[at + 1] < 90, $"pointer mark expected at 300,200, got {pixels[at + 2]},{pixels[at + 1]},{pixels[at]}");
        Assert.Contains("AES-GCM", session.TransportStatus);
    }

    [AvaloniaFact]
    public async Task ClicksWheelKeysAndTextFromTheWindowReachTheRemoteComputerAtItsCoordinates()
    {
        await Stub.SignInAsync();
        var printed = new StringWriter();
        TextWriter console = Console.Out;
        // The stub prints the input it receives to the console, tagged with the peer name. The
        // writer is synchronized because those lines are written from threads other than the
        // test's, and the original writer is restored in finally.
        Console.SetOut(TextWriter.Synchronized(printed));
        var window = new LinuxRemoteWindow(Stub.Config(), OnlinePeer("home-laptop"), default);
        try
        {
            window.Show();
            Image screen = window.FindControl<Image>("ScreenImage")!;
            // Input is sent only after a frame is shown and the image takes hit tests. Earlier
            // clicks would not be mapped onto remote coordinates.
            await Ui.UntilAsync(() => screen.Source != null && screen.IsHitTestVisible, "the first frame");
            window.UpdateLayout();
            // The click point is the centre of the image, in window coordinates. The expected
            // lines show that this maps to 512,320 on the remote screen, the centre of a 1024x640
            // frame, whatever size the image is drawn at.
            Point center = screen.TranslatePoint(new Point(screen.Bounds.Width / 2, screen.Bounds.Height / 2), window)!.Value;
            window.MouseDown(center, MouseButton.Left);
            window.MouseUp(center, MouseButton.Left);
            window.MouseWheel(center, new Vector(0, -1));
            window.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
            window.KeyRelease(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
            window.KeyTextInput("hi");
            string[] expected = ["mouse button left down at 512,320", "mouse button left up at 512,320", "mouse wheel -120 at 512,320", "key 0x74 down", "key 0x74 up", "text \"hi\""];
            await Ui.UntilAsync(() => expected.All(line => printed.ToString().Contains("[home-laptop] " + line + Environment.NewLine)), "the remote computer's input");
        }
        finally
        {
            Console.SetOut(console);
            window.Close();
        }
    }

    [Fact]
    public async Task MachinePasswordIsVerifiedThroughTheApiBeforeTheSessionOpens()
    {
        await Stub.SignInAsync();
        AppConfig config = Stub.Config();
        // A wrong password returned by the prompt makes ConnectAsync throw with the API's message,
        // before any session exists.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            LinuxRemoteSession.ConnectAsync(config, OnlinePeer("office-pc"), (_, _) => Task.FromResult<string?>("0000"), default));
        Assert.Equal("The machine password is incorrect.", wrong.Message);

        int prompts = 0;
        LinuxPeerInfo peer = OnlinePeer("office-pc");
        // The prompt counts its calls. The assertions after the block check that a correct
        // password needs exactly one prompt and is then stored on the peer as AccessPassword.
        await using (var session = await LinuxRemoteSession.ConnectAsync(config, peer, (_, _) => { prompts++; return Task.FromResult<string?>("4821"); }, default))
        {
            var monitors = new TaskCompletionSource<IReadOnlyList<LinuxRemoteMonitorInfo>>();
            // Monitor lists can arrive before the switch takes effect, so only a list that reports
            // monitor 1 as selected completes the wait.
            session.MonitorListReceived += (list, selected) => { if (selected == 1) monitors.TrySetResult(list); };
            session.Start();
            await session.SelectMonitorAsync(1, default);
            Assert.Equal(2, (await monitors.Task.WaitAsync(TimeSpan.FromSeconds(10))).Count);
            // Frames from the first monitor may still arrive, so the wait skips them and accepts
            // only a frame 1024 pixels wide.
            LinuxRemoteFrameInfo frame = await NextFrameAsync(session, f => f.Width == 1024);
            Assert.Equal(768, frame.Height);
        }
        Assert.Equal(1, prompts);
        Assert.Equal("4821", peer.AccessPassword);
    }

    [Fact]
    public async Task GuestConnectsWithTheAccessPasswordOnly()
    {
        // Reading Host starts the stub and sets the API URL without signing in, because a guest
        // connects with the machine id and access password alone.
        _ = Stub.Host;
        AppConfig config = Stub.Config();
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => LinuxRemoteSession.ConnectGuestAsync(config, "5a8d2c6e-4f1b-4e9a-b7c3-9d0e1f2a3b4c", "1111", default));
        Assert.Equal("The machine id or access password is incorrect.", refused.Message);
        await using var session = await LinuxRemoteSession.ConnectGuestAsync(config, "5a8d2c6e-4f1b-4e9a-b7c3-9d0e1f2a3b4c", "7777", default);
        session.Start();
        Assert.True((await NextFrameAsync(session)).IsFull);
    }

    [Fact]
    public async Task ConnectionTestMapsTheServersAnswers()
    {
        await Stub.SignInAsync();
        AppConfig config = Stub.Config();
        // Each probe's password callback returns an empty string. An open peer succeeds with a
        // session id, a peer that needs a password reports that, an unknown device id is offline,
        // and a computer of another account is refused.
        var accepted = await LinuxClientControlProbe.TestAsync(config, OnlinePeer("home-laptop"), (_, _) => Task.FromResult(""));
        Assert.True(accepted.Success);
        Assert.True(accepted.SessionId > 0);

        var cancelled = await LinuxClientControlProbe.TestAsync(config, OnlinePeer("office-pc"), (_, _) => Task.FromResult(""));
        Assert.True(cancelled.RequiresPassword);
        var offline = await LinuxClientControlProbe.TestAsync(config, new LinuxPeerInfo { DeviceId = "e4b7a9c3-1d2f-4a6b-8c5e-7f9a0b1c2d3e" }, (_, _) => Task.FromResult(""));
        Assert.Equal("The selected computer is offline.", offline.Message);
        var notMine = await LinuxClientControlProbe.TestAsync(config, OnlinePeer("bob-desktop"), (_, _) => Task.FromResult(""));
        Assert.Equal("This computer is not authorized for the signed-in account.", notMine.Message);
    }

    /// <summary>A connected session whose receive loops are not started, fed by hand.</summary>
    private static async Task<LinuxRemoteSession> IdleSessionAsync()
    {
        await Stub.SignInAsync();
        return await LinuxRemoteSession.ConnectAsync(Stub.Config(), OnlinePeer("home-laptop"), NoPrompt, default);
    }

    /// <summary>
    /// Builds one chunk with an 18-byte header, then the data from offset 18. The header holds a
    /// leading 1, the sequence as int32, the kind byte, the chunk index and count as uint16, then
    /// width and height as int32, all big-endian.
    /// </summary>
    private static byte[] Chunk(int seq, byte kind, int index, int count, int width, int height, byte[] data)
    {
        byte[] chunk = new byte[18 + data.Length];
        chunk[0] = 1;
        BinaryPrimitives.WriteInt32BigEndian(chunk.AsSpan(1), seq);
        chunk[5] = kind;
        BinaryPrimitives.WriteUInt16BigEndian(chunk.AsSpan(6), (ushort)index);
        BinaryPrimitives.WriteUInt16BigEndian(chunk.AsSpan(8), (ushort)count);
        BinaryPrimitives.WriteInt32BigEndian(chunk.AsSpan(10), width);
        BinaryPrimitives.WriteInt32BigEndian(chunk.AsSpan(14), height);
        data.CopyTo(chunk, 18);
        return chunk;
    }

    private static void SendFrame(LinuxRemoteSession session, int seq, byte kind, int width, int height, byte[] data, int skip = -1, bool reverse = false)
    {
        // Splits data into 100-byte chunks, rounding up. For example, 250 bytes give 3 chunks of
        // 100, 100 and 50. skip leaves one index unsent, and reverse sends the last chunk first.
        int count = (data.Length + 99) / 100;
        var order = Enumerable.Range(0, count).Where(i => i != skip);
        foreach (int i in reverse ? order.Reverse() : order)
            session.AcceptChunk(Chunk(seq, kind, i, count, width, height, data.Skip(i * 100).Take(100).ToArray()));
    }

    /// <summary>
    /// Encodes a solid RGB colour as a quality-95 JPEG, so a frame's colour can be checked after
    /// decoding.
    /// </summary>
    private static byte[] Jpeg(byte r, byte g, byte b, int width, int height)
    {
        byte[] rgb = new byte[width * height * 3];
        for (int i = 0; i < rgb.Length; i += 3)
            (rgb[i], rgb[i + 1], rgb[i + 2]) = (r, g, b);
        using var output = new MemoryStream();
        new ImageWriter().WriteJpg(rgb, width, height, ColorComponents.RedGreenBlue, output, 95);
        return output.ToArray();
    }

    [Fact]
    public async Task ChunksJoinInAnyOrderAndALostChunkDropsOnlyItsFrame()
    {
        await using LinuxRemoteSession session = await IdleSessionAsync();
        var shown = new List<int>();
        session.FrameChanged += f => shown.Add(f.Sequence);

        // Frame 10 arrives in reverse order and is still shown. Frame 11 lacks chunk 1 and is not
        // shown. Frame 12 is shown, and the full copy of 11 sent after it is never shown, as the
        // list [10, 12] proves.
        SendFrame(session, 10, 1, 64, 64, Jpeg(200, 0, 0, 64, 64), reverse: true);
        SendFrame(session, 11, 1, 64, 64, Jpeg(0, 200, 0, 64, 64), skip: 1);
        SendFrame(session, 12, 1, 64, 64, Jpeg(0, 0, 200, 64, 64));
        SendFrame(session, 11, 1, 64, 64, Jpeg(0, 200, 0, 64, 64));
        Assert.Equal([10, 12], shown);
        byte[] pixels = new byte[64 * 64 * 4];
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        // The stride is 256 bytes, which is 64 pixels times 4 bytes.
        try { Assert.True(session.TryCopyCurrentFrame(handle.AddrOfPinnedObject(), 256, out _)); }
        finally { handle.Free(); }
        Assert.True(pixels[0] > 180 && pixels[2] < 40); // blue frame 12, BGRA
    }

    [Fact]
    public async Task EcoDxDeltasPaintTheirRectanglesOntoTheirBaseFrame()
    {
        await using LinuxRemoteSession session = await IdleSessionAsync();
        const int w = 96, h = 64;
        byte[] baseBgra = new byte[w * h * 4];
        for (int i = 0; i < baseBgra.Length; i += 4)
            (baseBgra[i], baseBgra[i + 1], baseBgra[i + 2], baseBgra[i + 3]) = (0, 0, 200, 255);
        // The JPEG frame 20 and the encoder's committed base both hold sequence 20, so the deltas
        // built next refer to the frame the session already shows.
        SendFrame(session, 20, 1, w, h, Jpeg(200, 0, 0, w, h));
        var encoder = new SoftwareEcoDxEncoder();
        encoder.Commit(baseBgra, w, h, w * 4, SoftwareEcoDxPixelFormat.Bgra32, 20);
        byte[] changed = (byte[])baseBgra.Clone();
        // Paints a 4x4 green block at x 70..73 and y 40..43. Only this region differs from the
        // base, so the delta should cover just that rectangle.
        for (int y = 40; y < 44; y++)
            for (int x = 70; x < 74; x++)
                (changed[(y * w + x) * 4], changed[(y * w + x) * 4 + 1], changed[(y * w + x) * 4 + 2]) = (0, 255, 0);
        SoftwareEcoDxBuildResult delta = encoder.BuildDelta(changed, w, h, w * 4, SoftwareEcoDxPixelFormat.Bgra32);
        Assert.True(SoftwareEcoDxEncoder.TryCompressBrotli(delta.Data, 1, out byte[] brotli));

        // Kind 6 sends the delta as built and kind 7 sends its Brotli form. Each must be painted
        // onto base 20, not onto the previous delta's result.
        foreach (var (seq, kind, data) in new[] { (21, (byte)6, delta.Data), (22, (byte)7, brotli) })
        {
            SendFrame(session, seq, kind, w, h, data);
            byte[] pixels = new byte[w * h * 4];
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try { Assert.True(session.TryCopyCurrentFrame(handle.AddrOfPinnedObject(), w * 4, out LinuxRemoteFrameInfo info)); Assert.Equal(seq, info.Sequence); }
            finally { handle.Free(); }
            // Green must be exactly 255 even though the base came from a JPEG, because the delta
            // pixels are written as they are. Away from the block, the base's red must survive.
            Assert.Equal(255, pixels[(41 * w + 71) * 4 + 1]);
            Assert.True(pixels[(10 * w + 10) * 4 + 2] > 180); // untouched base stays red
        }

        byte[] unknownBase = delta.Data.ToArray();
        // The test treats the four little-endian bytes at offset 48 as the delta's base sequence,
        // and points them at a frame the session never received.
        BinaryPrimitives.WriteUInt32LittleEndian(unknownBase.AsSpan(48), 99);
        SendFrame(session, 23, 6, w, h, unknownBase);
        // Given a zero pointer, the copy reports false but still returns the current frame's info.
        // That info shows frame 22 is still current after frame 23 was dropped.
        Assert.False(session.TryCopyCurrentFrame(IntPtr.Zero, w * 4, out LinuxRemoteFrameInfo last));
        Assert.Equal(22, last.Sequence); // a delta whose base is unknown is dropped
    }

    [Fact]
    public async Task DatagramsSealedUnderAnotherKeyOrForAnotherEndAreRefused()
    {
        await using LinuxRemoteSession session = await IdleSessionAsync();
        // Reads private fields of the session by reflection, so the test can seal datagrams with
        // the same token, master key and client ids the session uses.
        var field = (string name) => typeof(LinuxRemoteSession).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(session)!;
        string token = (string)field("token"), key = (string)field("masterKey");
        int me = (int)field("clientId"), target = (int)field("targetId");
        byte[] payload = [1, 2, 3];
        // Each sealed datagram uses its own counter, 1, 2 or 3, so a refusal can come only from
        // the changed key or target, not from a repeated counter.
        Assert.True(session.TryReadDatagram(P2PTransportCrypto.TryEncryptDatagram(token, key, session.SessionId, target, me, 1, payload), out byte[] opened));
        Assert.Equal(payload, opened);
        Assert.False(session.TryReadDatagram(P2PTransportCrypto.TryEncryptDatagram(token, new string('a', 64), session.SessionId, target, me, 2, payload), out _));
        Assert.False(session.TryReadDatagram(P2PTransportCrypto.TryEncryptDatagram(token, key, session.SessionId, target + 1, me, 3, payload), out _));
    }
}
