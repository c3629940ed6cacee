namespace elmetix;

/// <summary>
/// Shared log of the eView programs. Each entry is one line in elog.log under the user's local
/// application data folder; entries that would show a message box on Windows also go to stderr.
/// </summary>
public static class elog
{
    private static readonly object Sync = new();

    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "elmetix.pl",
        "eView",
        "logs",
        "elog.log");

    public static Task log(string prefix, string from, string message, bool showMessageBox, string method = "")
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{prefix}] {from}{(string.IsNullOrWhiteSpace(method) ? "" : "/" + method)}: {(message ?? "").Replace('\r', ' ').Replace('\n', ' ')}";
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Logging never breaks the caller.
        }

        if (showMessageBox)
            Console.Error.WriteLine(line);
        return Task.CompletedTask;
    }
}
