/*
 * Builds and parses the small binary control packets used for remote administration. Each packet
 * starts with a one-byte type tag, followed by fields that depend on the type.
 * IsReliableControlPacket accepts a payload only when its first byte is one of the listed tags and
 * the payload fits the relay size cap. The Create methods produce packets, and the TryRead methods
 * parse them starting at a caller-given offset; for a packet built here, offset 1 points at the
 * action byte. The Get*Actions methods return fixed lists of action definitions with display text.
 */
using System.Buffers.Binary;
using System.Text;

namespace pl.elmetix.eViewCore;

public static class RemoteAdminProtocol
{
    public const byte MouseMovePacketType = 0x14;
    public const byte MouseButtonPacketType = 0x15;
    public const byte MouseWheelPacketType = 0x16;
    public const byte TextPacketType = 0x28;
    public const byte KeyPacketType = 0x29;
    public const byte InputBlockPacketType = 0x32;
    public const byte SystemActionPacketType = 0x3E;
    public const byte SystemActionResultPacketType = 0x3F;

    public const string ReliableRelayCommand = "ADMINBIN";
    /// <summary>
    /// 64 * 1024 = 65536 bytes; IsReliableControlPacket rejects anything longer.
    /// </summary>
    public const int MaxReliableRelayPayloadBytes = 64 * 1024;
    /// <summary>
    /// The same byte bound is used for truncation when writing and for rejection when reading, so
    /// every packet written here also passes the read check.
    /// </summary>
    public const int MaxSystemActionResultTextBytes = 700;
    public const string RebootLabel = "Reboot";
    public const string BlockLabel = "Block input";
    public const string UnblockLabel = "Unblock input";
    public const string ConsoleAdminLabel = "Admin console";
    public const string ToolsLabel = "Tools";

    /// <summary>
    /// Builds a new array on each call, so a caller that changes it does not affect later calls.
    /// </summary>
    public static RemoteSystemActionDefinition[] GetToolActions()
    {
        return
        [
            new(RemoteSystemAction.ExploreC, "Explore C:\\", false),
            new(RemoteSystemAction.ExploreIntel, "Explore C:\\Intel", false),
            new(RemoteSystemAction.ExploreSys, "Explore C:\\SYS", false),
            new(RemoteSystemAction.CmdSys, "cmd C:\\SYS", true),
            new(RemoteSystemAction.CmdIntel, "cmd C:\\Intel", false),
            new(RemoteSystemAction.CmdC, "cmd C:\\", false),
        ];
    }

    public static RemoteSystemActionDefinition[] GetAdminScriptActions()
    {
        return
       [
            new(RemoteSystemAction.CleanTempAdmin, "Clean TMP", false),
        ];
    }

    /// <summary>
    /// Only the first byte is inspected; the body of a known packet type is not validated here.
    /// Null, empty or oversized payloads return false.
    /// </summary>
    public static bool IsReliableControlPacket(byte[] payload)
    {
        if (payload == null || payload.Length == 0 || payload.Length > MaxReliableRelayPayloadBytes)
            return false;

        byte type = payload[0];
        return type is MouseMovePacketType
            or MouseButtonPacketType
            or MouseWheelPacketType
            or TextPacketType
            or KeyPacketType
            or InputBlockPacketType
            or SystemActionPacketType
            or SystemActionResultPacketType;
    }

    public static byte[] CreateSystemActionPacket(RemoteSystemAction action)
    {
        // Two bytes: the tag, then the action's value narrowed to a byte.
        return [SystemActionPacketType, (byte)action];
    }

    public static byte[] CreateInputBlockPacket(bool blocked)
    {
        // For example, blocked = true gives { 0x32, 1 }.
        return [InputBlockPacketType, blocked ? (byte)1 : (byte)0];
    }

    /// <summary>
    /// Layout: [0] tag, [1] action, [2] success flag, [3..6] big-endian Int32 text length, [7..]
    /// UTF-8 text. For example, message "OK" gives a 9-byte packet whose length bytes are 00 00 00
    /// 02. A null message is written as empty text.
    /// </summary>
    public static byte[] CreateSystemActionResultPacket(RemoteSystemAction action, bool success, string message)
    {
        byte[] messageBytes = Encoding.UTF8.GetBytes(message ?? "");
        if (messageBytes.Length > MaxSystemActionResultTextBytes)
            messageBytes = messageBytes[..MaxSystemActionResultTextBytes];

        byte[] packet = new byte[1 + 1 + 1 + 4 + messageBytes.Length];
        packet[0] = SystemActionResultPacketType;
        packet[1] = (byte)action;
        packet[2] = success ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(3, 4), messageBytes.Length);
        messageBytes.AsSpan().CopyTo(packet.AsSpan(7));
        return packet;
    }

    public static bool TryReadSystemAction(byte[] payload, int offset, out RemoteSystemAction action)
    {
        action = RemoteSystemAction.Unknown;
        // An offset at or past the end is rejected before indexing, so no IndexOutOfRangeException
        // can occur.
        if (payload == null || offset < 0 || offset >= payload.Length)
            return false;

        byte value = payload[offset];
        if (!Enum.IsDefined(typeof(RemoteSystemAction), value))
            return false;

        action = (RemoteSystemAction)value;
        return true;
    }

    public static bool TryReadSystemActionResult(byte[] payload, int offset, out RemoteSystemAction action, out bool success, out string message)
    {
        action = RemoteSystemAction.Unknown;
        success = false;
        message = "";
        // At least six bytes must remain from the offset: action, success flag and the 4-byte
        // length.
        if (payload == null || offset < 0 || offset + 1 + 1 + 4 > payload.Length)
            return false;

        byte value = payload[offset];
        if (!Enum.IsDefined(typeof(RemoteSystemAction), value))
            return false;

        // The length is read at offset + 2. This matches the write at packet[3] when offset is 1.
        int length = BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(offset + 2, 4));
        // For example, with offset 1 and length 2, the payload must be at least 1 + 6 + 2 = 9
        // bytes. Negative lengths and lengths over the cap fail even if enough bytes follow.
        if (length < 0 || length > MaxSystemActionResultTextBytes || offset + 6 + length > payload.Length)
            return false;

        // The out values are only filled after every check passes, so a false return always leaves
        // Unknown, false and "".
        action = (RemoteSystemAction)value;
        success = payload[offset + 1] != 0;
        message = length == 0 ? "" : Encoding.UTF8.GetString(payload, offset + 6, length);
        return true;
    }
}
