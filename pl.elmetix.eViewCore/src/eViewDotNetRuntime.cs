using System.Runtime.InteropServices;
using elmetix;

namespace pl.elmetix.eViewCore;

public sealed class eViewDotNetRuntimeState
{
    public string RunningPlatform { get; init; } = "";
    public bool Net9DesktopRuntimeAvailable { get; init; }
    public string Net9DesktopRuntimeVersion { get; init; } = "";
}

/// <summary>
/// Looks for a .NET 9 desktop runtime (shared/Microsoft.WindowsDesktop.App/9.*) under DOTNET_ROOT,
/// or else under the root of the runtime this process runs on.
/// </summary>
public static class eViewDotNetRuntime
{
    public static eViewDotNetRuntimeState Refresh()
    {
        string version = "";
        foreach (string root in GetDotNetRoots())
        {
            string desktop = Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App");
            if (!Directory.Exists(desktop))
                continue;
            version = Directory.GetDirectories(desktop)
                .Select(Path.GetFileName)
                .Where(name => name != null && name.StartsWith("9.", StringComparison.Ordinal) && Version.TryParse(name.Split('-')[0], out _))
                .OrderByDescending(name => Version.Parse(name!.Split('-')[0]))
                .FirstOrDefault() ?? "";
            if (version.Length > 0)
                break;
        }

        return new eViewDotNetRuntimeState
        {
            RunningPlatform = "net" + Environment.Version.Major,
            Net9DesktopRuntimeAvailable = version.Length > 0,
            Net9DesktopRuntimeVersion = version
        };
    }

    private static IEnumerable<string> GetDotNetRoots()
    {
        string? fromEnvironment = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
            yield return fromEnvironment;
        // The runtime directory is <root>/shared/Microsoft.NETCore.App/<version>/.
        string? runtimeRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(RuntimeEnvironment.GetRuntimeDirectory().TrimEnd(Path.DirectorySeparatorChar))));
        if (!string.IsNullOrWhiteSpace(runtimeRoot))
            yield return runtimeRoot;
    }
}

public static class eViewDotNetRuntimeLocator
{
    public static string RuntimeModePath => Path.Combine(eViewUpdateManager.MarkerDirectory, "eViewRuntimeMode.txt");

    public static Task<eViewDotNetRuntimeState> DetectAsync(string appDir, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.Run(eViewDotNetRuntime.Refresh, ct);
    }

    /// <summary>
    /// Without the .NET 9 desktop runtime the other eView program (viewer or service) must stay on
    /// the net8 packages; the mode is left in the shared marker folder for it and logged.
    /// </summary>
    public static async Task NotifyPeerIfNet8ModeAsync(string appDir, string source, eViewDotNetRuntimeState state, CancellationToken ct)
    {
        if (state.Net9DesktopRuntimeAvailable)
            return;
        try
        {
            Directory.CreateDirectory(eViewUpdateManager.MarkerDirectory);
            await File.WriteAllTextAsync(RuntimeModePath, $"net8|{source}|{appDir}|{DateTime.UtcNow:O}", ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await elog.log("eViewDotNetRuntime.cs", source, "Runtime mode note not written: " + ex.Message, false, nameof(NotifyPeerIfNet8ModeAsync));
        }
        await elog.log("eViewDotNetRuntime.cs", source, $"NET9 desktop runtime not found; running in NET8 mode (running={state.RunningPlatform}).", false, nameof(NotifyPeerIfNet8ModeAsync));
    }
}

/// <summary>
/// Makes this process use the system's public certificate trust for HTTPS with TLS 1.2 or 1.3 and no
/// custom validation callback. Runs once per process.
/// </summary>
public static class eViewPublicTlsTrust
{
    private static int registered;

    public static void EnsureRegisteredForCurrentProcess(string appDir, string source)
    {
        if (Interlocked.Exchange(ref registered, 1) != 0)
            return;
#pragma warning disable SYSLIB0014
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
        System.Net.ServicePointManager.ServerCertificateValidationCallback = null;
#pragma warning restore SYSLIB0014
        elog.log("eViewPublicTlsTrust.cs", source, "Public TLS trust registered for " + appDir, false, nameof(EnsureRegisteredForCurrentProcess));
    }
}
