using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace pl.elmetix.eViewCore;

/// <summary>
/// Update files are signed with ECDSA P-256 over SHA-256 of the UTF-8 line
/// "channel|updateType|kind|fileName|version|sizeBytes|sha256" (hash in lower-case hex).
/// </summary>
public static class UpdateIntegrity
{
    private const string PublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEN8Uoi4iKqcc87aOw4xLwscELLdMGqMRTjuZBMOaCX+XCHwHOigOq0WQsg+caHXTuxK76arVDaOhN+xgNqPM/6Q==";

    public static string BuildSignedText(string channel, int updateType, string kind, string fileName, string version, long sizeBytes, string sha256Hex)
        => string.Join('|', channel, updateType.ToString(CultureInfo.InvariantCulture), kind, fileName, version, sizeBytes.ToString(CultureInfo.InvariantCulture), (sha256Hex ?? "").Trim().ToLowerInvariant());

    public static bool VerifySignatureBase64(string signature, string channel, int updateType, string kind, string fileName, string version, long sizeBytes, string sha256Hex)
    {
        try
        {
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
            byte[] data = Encoding.UTF8.GetBytes(BuildSignedText(channel, updateType, kind, fileName, version, sizeBytes, sha256Hex));
            return key.VerifyData(data, Convert.FromBase64String(signature ?? ""), HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares two hex strings ignoring case and surrounding spaces, in time that does not depend
    /// on where they differ. Text that is not hex never matches.
    /// </summary>
    public static bool FixedTimeEqualsHex(string a, string b)
    {
        try
        {
            byte[] left = Convert.FromHexString((a ?? "").Trim());
            byte[] right = Convert.FromHexString((b ?? "").Trim());
            return left.Length > 0 && CryptographicOperations.FixedTimeEquals(left, right);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
