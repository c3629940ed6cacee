/*
 * Checks the shared core rules through their public entry points. It covers admin and
 * system-action packet building and parsing, the size and type limits on reliable control packets,
 * server message encoding, version comparison, the cleanup of session marker files, and access-QR
 * links. Each test feeds well-formed input first and then one malformed variant per rule, so a
 * refusal points at a single rule.
 */
using System.Diagnostics;
using System.Text;
using pl.elmetix.eViewCore;
using Xunit;

namespace MyDeskViewer.Tests;

public class CoreRulesTests
{
    [Fact]
    public void SystemActionPacketsRoundTripAndRejectBadInput()
    {
        byte[] packet = RemoteAdminProtocol.CreateSystemActionPacket(RemoteSystemAction.CleanTempAdmin);
        // The packet built just above must read back as the same action when the second argument
        // is 1.
        Assert.True(RemoteAdminProtocol.TryReadSystemAction(packet, 1, out RemoteSystemAction action));
        Assert.Equal(RemoteSystemAction.CleanTempAdmin, action);
        // A hand-built two-byte packet is refused, and so is the valid packet when it is read with
        // 2 instead of 1 as the second argument.
        Assert.False(RemoteAdminProtocol.TryReadSystemAction([0x3E, 200], 1, out _));
        Assert.False(RemoteAdminProtocol.TryReadSystemAction(packet, 2, out _));

        // The 900-character message is longer than the result text cap. The next two asserts show
        // it is cut to the cap: the packet is a 7-byte header plus the cap, and 700 one-byte
        // characters come back.
        byte[] result = RemoteAdminProtocol.CreateSystemActionResultPacket(RemoteSystemAction.CmdC, false, new string('x', 900));
        Assert.Equal(7 + RemoteAdminProtocol.MaxSystemActionResultTextBytes, result.Length);
        Assert.True(RemoteAdminProtocol.TryReadSystemActionResult(result, 1, out action, out bool success, out string message));
        Assert.Equal((RemoteSystemAction.CmdC, false, 700), (action, success, message.Length));
        result[6] = 0xFF; // length now past the payload
        Assert.False(RemoteAdminProtocol.TryReadSystemActionResult(result, 1, out _, out _, out _));
        // A five-byte packet is shorter than the seven-byte result header, so it must be refused
        // before any field is read.
        Assert.False(RemoteAdminProtocol.TryReadSystemActionResult([0x3F, 1, 1, 0, 0], 1, out _, out _, out _));
    }

    [Fact]
    public void ReliableControlPacketsAreBoundedByTypeAndSize()
    {
        // A key packet built from its type byte and three more bytes counts as reliable control
        // traffic, while an unknown type byte and an empty array do not.
        Assert.True(RemoteAdminProtocol.IsReliableControlPacket([RemoteAdminProtocol.KeyPacketType, 0, 65, 1]));
        Assert.False(RemoteAdminProtocol.IsReliableControlPacket([0x99]));
        Assert.False(RemoteAdminProtocol.IsReliableControlPacket([]));
        // The limit is inclusive. One byte over MaxReliableRelayPayloadBytes is refused, and the
        // same buffer trimmed to exactly the limit is accepted.
        var big = new byte[RemoteAdminProtocol.MaxReliableRelayPayloadBytes + 1];
        big[0] = RemoteAdminProtocol.TextPacketType;
        Assert.False(RemoteAdminProtocol.IsReliableControlPacket(big));
        Assert.True(RemoteAdminProtocol.IsReliableControlPacket(big[..^1]));
    }

    [Fact]
    public void ServerMessagesRoundTripWithinTheirLimits()
    {
        string encoded = ServerMessageProtocol.Encode(new ServerMessage { Type = "clnTemp1", Int1 = 3, String1 = "done" });
        Assert.True(ServerMessageProtocol.TryDecode(encoded, out ServerMessage message));
        // Int2 was never set, yet it decodes as -1, which shows the default the round trip keeps.
        Assert.Equal(("clnTemp1", 3, -1, "done"), (message.Type, message.Int1, message.Int2, message.String1));

        // Encoding validates its input and throws. A Type with a space and punctuation, or a
        // String1 of 1025 characters, is rejected rather than truncated.
        Assert.Throws<ArgumentException>(() => ServerMessageProtocol.Encode(new ServerMessage { Type = "bad type!" }));
        Assert.Throws<ArgumentException>(() => ServerMessageProtocol.Encode(new ServerMessage { Type = "x", String1 = new string('a', 1025) }));
        // Decoding never throws. It refuses a 6004-character string made only of Base64 letters, a
        // Base64 body that is not valid text, a Type that decodes to empty, and input that is not
        // Base64 at all.
        Assert.False(ServerMessageProtocol.TryDecode(new string('A', 6004), out _));
        Assert.False(ServerMessageProtocol.TryDecode(Convert.ToBase64String([0x7B, 0xFF, 0x7D]), out _));
        Assert.False(ServerMessageProtocol.TryDecode(Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Type\":\"\"}")), out _));
        Assert.False(ServerMessageProtocol.TryDecode("not base64", out _));
    }

    /// <summary>
    /// Only the sign of Compare is checked. The cases pin equal forms, a numeric order where "102"
    /// beats "101", and two strings that do not parse comparing as equal.
    /// </summary>
    [Theory]
    [InlineData("2025.11.25", "25.1125", 0)]
    [InlineData("25.1125.2121.NL.1", "25.1125.2121", 0)]
    [InlineData("102", "101", 1)]
    [InlineData("abc", "xyz", 0)]
    public void VersionsParseAndOrder(string left, string right, int expected)
        => Assert.Equal(expected, Math.Sign(eViewVersion.Compare(left, right)));

    [Fact]
    public void SessionMarkersCountOnlyLiveProcesses()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "elmetix.pl", "eView", "active-sessions");
        Directory.CreateDirectory(dir);
        string bad = Path.Combine(dir, "abc.session");
        // The `true` command exits at once, and waiting for it leaves a process id that no longer
        // runs, which gives a marker for a dead session.
        using var finished = Process.Start("true")!;
        finished.WaitForExit();
        string dead = Path.Combine(dir, finished.Id + ".session");
        File.WriteAllText(bad, "");
        File.WriteAllText(dead, "");
        // Here IsAnyActive is called only for its side effect. It must delete both the marker
        // whose name is not a number and the marker of the finished process.
        eViewRemoteSessionState.IsAnyActive();
        Assert.False(File.Exists(bad));
        Assert.False(File.Exists(dead));

        // A marker named after this test process is live, so IsAnyActive must report true. The
        // marker is deleted afterwards so it does not outlast the run.
        string live = Path.Combine(dir, Environment.ProcessId + ".session");
        File.WriteAllText(live, "");
        Assert.True(eViewRemoteSessionState.IsAnyActive());
        File.Delete(live);
    }

    [Fact]
    public void AccessQrLinksRoundTripAndRefuseForeignText()
    {
        // The values hold &, =, spaces, an apostrophe and a slash, so the round trip proves the
        // link escapes query characters and restores them.
        string link = AccessQrPayload.CreateLink("ab12-cd34", "p&ss=word 1", "Anna's PC / anna");
        Assert.True(AccessQrPayload.TryParse(link, out AccessQrPayload? payload));
        Assert.Equal(("ab12-cd34", "p&ss=word 1", "Anna's PC / anna"), (payload!.MachineId, payload.Password, payload.DisplayName));

        // Parsing refuses a different scheme, an empty id, a missing pw and a repeated id, so only
        // one exact link shape is accepted.
        Assert.False(AccessQrPayload.TryParse("https://example.com/?id=1&pw=2", out _));
        Assert.False(AccessQrPayload.TryParse("mydeskviewer://connect?id=&pw=2", out _));
        Assert.False(AccessQrPayload.TryParse("mydeskviewer://connect?id=1", out _));
        Assert.False(AccessQrPayload.TryParse("mydeskviewer://connect?id=1&id=2&pw=3", out _));
    }
}
