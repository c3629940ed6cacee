namespace pl.elmetix.MyDeskViewerL;

/// <summary>
/// The client's log: one line on stdout (stderr for errors), and a copy in the redacted stability
/// log while debug mode is on.
/// </summary>
internal static class LinuxLog
{
    private static readonly SemaphoreSlim Sync = new(1, 1);

    public static async Task WriteAsync(string source, string message, bool isError = false)
    {
        await Sync.WaitAsync();
        try
        {
            string line = $"{DateTime.Now:HH:mm:ss.fff} {(isError ? "ERROR" : "INFO")} [{source}] {message}";
            await (isError ? Console.Error : Console.Out).WriteLineAsync(line);
            StabilityDiagnostics.Write(source, message, isError ? "ERROR" : "INFO");
        }
        finally
        {
            Sync.Release();
        }
    }
}
