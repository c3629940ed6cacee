/*
 * Defines a small message with a type, three integers and two strings, sent as Base64 of its UTF-8
 * JSON. Encoding and decoding both apply IsValid and a 4096-byte JSON cap. The constants are type
 * values for temp-cleaning requests, progress and results.
 */
using System.Text;
using System.Text.Json;

namespace pl.elmetix.eViewCore;

public sealed class ServerMessage
{
    public string Type { get; set; } = "";
    /// <summary>
    /// System.Text.Json leaves initializer values for properties the JSON omits, so missing
    /// integers read back as -1.
    /// </summary>
    public int Int1 { get; set; } = -1;
    public int Int2 { get; set; } = -1;
    public int Int3 { get; set; } = -1;
    public string String1 { get; set; } = "";
    public string String2 { get; set; } = "";
}

public static class ServerMessageProtocol
{
    public const string CleanTempRequest = "clnTemp";
    public const string CleanUserTempResult = "clnTemp1";
    public const string CleanTempProgress = "clnTempProgress";
    public const string CleanWindowsTempResult = "clnTemp2";

    /// <summary>
    /// This caps the raw JSON bytes, not the Base64 text.
    /// </summary>
    public const int MaxPayloadBytes = 4096;
    /// <summary>
    /// throwOnInvalidBytes makes malformed UTF-8 raise DecoderFallbackException, which TryDecode
    /// catches.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Throws on invalid or oversized input instead of returning false.
    /// </summary>
    public static string Encode(ServerMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (!IsValid(message))
            throw new ArgumentException("Invalid server message payload.", nameof(message));

        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        if (bytes.Length > MaxPayloadBytes)
            throw new ArgumentException("Server message exceeds payload limit.", nameof(message));

        return Convert.ToBase64String(bytes);
    }

    public static bool TryDecode(string? encoded, out ServerMessage message)
    {
        message = new ServerMessage();
        // The 6000-character precheck is above the largest valid encoding: 4096 bytes become 4 ×
        // 1366 = 5464 Base64 characters.
        if (string.IsNullOrWhiteSpace(encoded) || encoded.Length > 6000)
            return false;

        try
        {
            byte[] bytes = Convert.FromBase64String(encoded);
            if (bytes.Length == 0 || bytes.Length > MaxPayloadBytes)
                return false;

            // A JSON literal null yields a default message, which then fails IsValid because Type
            // is empty.
            message = JsonSerializer.Deserialize<ServerMessage>(StrictUtf8.GetString(bytes)) ?? new ServerMessage();
            return IsValid(message);
        }
        catch (Exception ex) when (ex is FormatException or DecoderFallbackException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Type must be 1–64 characters of ASCII letters, digits, '-' or '_', so "clnTemp" passes and
    /// "cln Temp" fails. String1 and String2 must be non-null and at most 1024 characters each.
    /// </summary>
    private static bool IsValid(ServerMessage message)
    {
        return !string.IsNullOrWhiteSpace(message.Type) &&
               message.Type.Length <= 64 &&
               message.Type.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') &&
               message.String1 != null && message.String1.Length <= 1024 &&
               message.String2 != null && message.String2.Length <= 1024;
    }
}
