using System.Text.Json;

namespace pl.elmetix.eViewCore;

/// <summary>
/// The per-machine update channel: 0 = normal/stable, 1 = beta. The settings file is written by the
/// apply script as {"version":1,"updateType":N,"installedUpdateType":M}.
/// </summary>
public static class eViewUpdatePreference
{
    public const int Normal = 0;
    public const int Beta = 1;

    public static string SettingsPath => Path.Combine(eViewUpdateManager.MarkerDirectory, "eViewUpdateSettings.json");
    public static string SharedInstalledTypePath => Path.Combine(eViewUpdateManager.MarkerDirectory, "eViewInstalledUpdateType.txt");
    public static string LegacyPreferencePath => Path.Combine(eViewUpdateManager.MarkerDirectory, "eViewUpdateType.txt");

    public static string GetInstalledTypePath(string appDir) => Path.Combine(appDir, "eViewUpdateType.txt");

    public static int Normalize(int updateType) => updateType == Beta ? Beta : Normal;

    public static string Name(int updateType) => Normalize(updateType) == Beta ? "beta" : "normal";

    /// <summary>
    /// The chosen channel: the settings file, else the legacy preference file, else normal.
    /// </summary>
    public static int Read()
        => ReadSetting("updateType") ?? ReadNumberFile(LegacyPreferencePath) ?? Normal;

    /// <summary>
    /// The channel actually installed in appDir: the settings file, else the legacy files, else normal.
    /// </summary>
    public static int ReadInstalled(string appDir)
        => ReadSetting("installedUpdateType") ?? ReadNumberFile(GetInstalledTypePath(appDir)) ?? ReadNumberFile(SharedInstalledTypePath) ?? Normal;

    private static int? ReadSetting(string name)
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return null;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            return document.RootElement.TryGetProperty(name, out JsonElement value) && value.TryGetInt32(out int number)
                ? Normalize(number)
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static int? ReadNumberFile(string path)
    {
        try
        {
            return File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out int number) ? Normalize(number) : null;
        }
        catch
        {
            return null;
        }
    }
}
