/*
 * Appends redacted, single-line diagnostic entries to a per-user log file, but only while a debug
 * switch is on. Initialize stores an optional callback and data directory, hooks unhandled and
 * unobserved task exceptions once per process, and logs a start line. Write checks Enabled on
 * every call, redacts, then appends under a lock, moving the file to a .previous copy once it
 * would pass 8 MiB. Failures are swallowed, so logging never throws to the caller.
 */
using System.Text.RegularExpressions;

namespace pl.elmetix.MyDeskViewerL;

/// <summary>
/// Local opt-in diagnostics for field failures that normally manifest as the whole process exiting.
/// The log is in the OS user log directory, redacted, size-bounded, and enabled only by a user-owned
/// .debug marker/toggle.
/// </summary>
internal static class StabilityDiagnostics
{
    private static readonly object Sync = new();
    private static Func<bool>? _userDebugEnabled;
    private static string? _dataDirectory;
    /// <summary>
    /// Interlocked.Exchange lets the handlers be installed only once, even though each Initialize
    /// call replaces the callback and directory.
    /// </summary>
    private static int _installed;
    private const long MaxLogBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Group 1 keeps the key and separator and only the value is replaced, so token=abc123 becomes
    /// token=[REDACTED]; the 100 ms timeout makes slow matches throw, which Redact catches.
    /// </summary>
    private static readonly Regex KeyValueSecret = new(
        @"(?i)(\b(?:password|passwd|passphrase|token|access_token|refresh_token|secret|authorization|cookie|cryptokey|p2p_key|guestpass|api_key|apikey|pin)\b\s*[:=]\s*)(?:""[^""]*""|'[^']*'|[^\s,;]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// The keyword and its value are replaced together: Bearer xyz becomes [AUTH REDACTED].
    /// </summary>
    private static readonly Regex AuthSecret = new(
        @"(?i)\b(?:Bearer|Basic|AUTH|GUESTPASS|TOKEN|CRYPTOKEY|P2P_KEY)\s+[^\s,;]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// ?key=abc&amp;x=1 becomes ?key=[REDACTED]&amp;x=1.
    /// </summary>
    private static readonly Regex UrlSecret = new(
        @"(?i)([?&](?:password|token|access_token|refresh_token|key|secret)=)[^\s&#]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Evaluated on every Write, so toggling takes effect at once; checks the callback, a
    /// home-folder marker, a fixed Windows marker, then data-directory markers, and any exception
    /// reads as disabled.
    /// </summary>
    public static bool Enabled
    {
        get
        {
            try
            {
                if (_userDebugEnabled?.Invoke() == true) return true;
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(home) && File.Exists(Path.Combine(home, ".debug"))) return true;
                if (OperatingSystem.IsWindows() && File.Exists(@"C:\SYS\debug")) return true;
                if (!string.IsNullOrEmpty(_dataDirectory) &&
                    (File.Exists(Path.Combine(_dataDirectory, ".debug")) ||
                     File.Exists(Path.Combine(_dataDirectory, "debug")))) return true;
            }
            catch { }
            return false;
        }
    }

    public static string LogPath
    {
        get
        {
            string userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // On Android the data directory from Initialize is used when set.
            string root = OperatingSystem.IsMacOS()
                ? Path.Combine(userHome, "Library", "Logs", "MyDeskViewerP")
                : OperatingSystem.IsWindows()
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "elmetix.pl", "MyDeskViewer", "logs")
                    : OperatingSystem.IsAndroid()
                        ? Path.Combine(_dataDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "logs")
                        : Path.Combine(userHome, ".local", "state", "elmetix.pl", "MyDeskViewerL", "logs");
            return Path.Combine(root, "stability.log");
        }
    }

    public static void Initialize(Func<bool>? userDebugEnabled = null, string? dataDirectory = null)
    {
        _userDebugEnabled = userDebugEnabled;
        _dataDirectory = dataDirectory;
        if (Interlocked.Exchange(ref _installed, 1) == 0)
        {
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                Write("Crash", $"Unhandled exception; terminating={args.IsTerminating}; {SafeException(args.ExceptionObject as Exception)}", "ERROR");
            TaskScheduler.UnobservedTaskException += (_, args) =>
                Write("Task", $"Unobserved task exception: {SafeException(args.Exception)}", "ERROR");
        }
        Write("Lifecycle", $"Diagnostics active; version={typeof(StabilityDiagnostics).Assembly.GetName().Version}; os={Environment.OSVersion.Platform}; path={LogPath}");
    }

    public static void Write(string stage, string message, string level = "INFO")
    {
        if (!Enabled) return;
        try
        {
            string safeMessage = Redact(message);
            string path = LogPath;
            string line = $"{DateTimeOffset.UtcNow:O} pid={Environment.ProcessId} tid={Environment.CurrentManagedThreadId} {level} [{Redact(stage)}] {safeMessage}{Environment.NewLine}";
            // One lock covers directory creation, rotation and append, so lines from threads in
            // this process do not interleave.
            lock (Sync)
            {
                string? directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                    // Limits directory and file to owner access on non-Windows systems; failures
                    // there are ignored.
                    if (!OperatingSystem.IsWindows())
                        try { new DirectoryInfo(directory).UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute; } catch { }
                }
                // Bound interrupted-session disk use too; rotate before a large append rather than after.
                if (File.Exists(path) && new FileInfo(path).Length + line.Length > MaxLogBytes)
                {
                    string previous = path + ".previous";
                    // Only one earlier generation is kept; overwrite replaces any older .previous
                    // file.
                    File.Move(path, previous, overwrite: true);
                }
                File.AppendAllText(path, line);
                if (!OperatingSystem.IsWindows())
                    try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { }
            }
        }
        catch { }
    }

    public static void Error(string stage, Exception exception)
    {
        Write(stage, SafeException(exception), "ERROR");
    }

    /// <summary>
    /// The stack trace goes through Redact in Write, so entries over 2400 characters are cut.
    /// </summary>
    private static string SafeException(Exception? exception)
    {
        if (exception is null) return "unknown";
        return $"{exception.GetType().FullName}: {exception.Message}; stack={exception.StackTrace}";
    }

    private static string Redact(string? input)
    {
        try
        {
            // Line breaks become spaces so each entry stays on one line; the three patterns then
            // run in order.
            string output = (input ?? "").Replace('\r', ' ').Replace('\n', ' ');
            output = KeyValueSecret.Replace(output, "$1[REDACTED]");
            output = AuthSecret.Replace(output, "[AUTH REDACTED]");
            output = UrlSecret.Replace(output, "$1[REDACTED]");
            return output.Length <= 2400 ? output : output[..2400] + " [TRUNCATED]";
        }
        catch { return "[LOG REDACTED: invalid or unsafe content]"; }
    }
}
