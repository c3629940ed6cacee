using System.Security.Cryptography;
using System.Text.Json;

namespace pl.elmetix.MyDeskViewerL;

/// <summary>
/// The client's settings, a JSON file beside language.txt. No server address is built in: the
/// control server and the sign-in providers' endpoints come from this file.
/// </summary>
public sealed class AppConfig
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly object SecretSync = new();

    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "elmetix.pl", "MyDeskViewerL", "settings.json");

    public string ServerHost { get; set; } = "";
    public int ServerPort { get; set; } = 5443;
    /// <summary>0 = detect from the desktop.</summary>
    public int InterfaceScalePercent { get; set; }
    public string GoogleClientId { get; set; } = "";
    public string GoogleAuthorizeUrl { get; set; } = "";
    public string GoogleTokenUrl { get; set; } = "";
    public string MicrosoftClientId { get; set; } = "";
    public string MicrosoftAuthorizeUrl { get; set; } = "";
    public string MicrosoftTokenUrl { get; set; } = "";
    /// <summary>Machine ids of the computers marked as favourites.</summary>
    public List<string> Favorites { get; set; } = new();

    /// <summary>
    /// A missing file gives the defaults; a damaged one is reported, not silently replaced.
    /// </summary>
    public static AppConfig Load()
    {
        if (!File.Exists(SettingsPath))
            return new AppConfig();
        return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(SettingsPath), Json) ?? new AppConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        string tmp = SettingsPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, SettingsPath, true);
    }

    /// <summary>
    /// A random secret that proves this computer's claim on its machine id to the account API,
    /// kept in an owner-only (0600) file beside the settings.
    /// </summary>
    public static string GetOrCreateMachineSecret()
    {
        string path = Path.Combine(Path.GetDirectoryName(SettingsPath)!, "machine-secret");
        lock (SecretSync)
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: 64 } existing)
                return existing;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            File.WriteAllText(path, secret);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return secret;
        }
    }
}
