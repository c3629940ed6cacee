namespace pl.elmetix.MyDeskViewerL;

/// <summary>
/// The client's log. Important lines (failures and changes to the account) go to stdout; every
/// line is copied to the redacted stability log while debug mode is on.
/// </summary>
internal static class LinuxLog
{
    private static readonly SemaphoreSlim Sync = new(1, 1);

    public static async Task WriteAsync(string source, string message, bool important = false)
    {
        await Sync.WaitAsync();
        try
        {
            if (important)
                await Console.Out.WriteLineAsync($"{DateTime.Now:HH:mm:ss.fff} [{source}] {message}");
            StabilityDiagnostics.Write(source, message);
        }
        finally
        {
            Sync.Release();
        }
    }
}
