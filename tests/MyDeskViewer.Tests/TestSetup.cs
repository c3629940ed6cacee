/*
 * Sets up the shared test environment. A module initializer moves HOME to a per-process scratch
 * folder and puts the stub commands first on PATH before any test runs, and test parallelism is
 * turned off because the tests share that environment, the console and one stub host. Stub starts
 * the host once, on first use of Host, and sets EVIEW_API_URL on every read, so client code that
 * reads the environment finds the stub. Ui drives the headless Avalonia windows by pumping the UI
 * dispatcher until a condition holds.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using eViewStub;
using pl.elmetix.MyDeskViewerL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(MyDeskViewer.Tests.TestApp))]

namespace MyDeskViewer.Tests;

public sealed class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    /// <summary>
    /// Skia is used with headless drawing off, so windows really render and an image's source
    /// carries frame pixels.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>
/// One stand-in server for the whole run, on free loopback ports, with a scratch HOME so the
/// client's settings and caches stay out of the real one.
/// </summary>
public static class Stub
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The lazy value starts the host once, on the first Host read, and blocks until it is ready.
    /// Its second path is the folder of SSL_CERT_FILE, for example /tmp/certs for
    /// /tmp/certs/ca.pem, or a temp subfolder when that variable is unset or has no folder.
    /// </summary>
    private static readonly Lazy<StubHost> host = new(() => StubHost.StartAsync(
        Path.Combine(Root, "stubs", "data"),
        Path.GetDirectoryName(Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? "") is { Length: > 0 } dir ? dir : Path.Combine(Path.GetTempPath(), "eview-stub")).GetAwaiter().GetResult());

    /// <summary>
    /// Runs before any other code in the test assembly, so the client's settings and caches never
    /// see the real HOME. Putting the stub commands first on PATH makes them shadow system commands
    /// of the same name.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        string home = Path.Combine(Path.GetTempPath(), "eview-tests-home-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "cmd") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("EVIEW_CMD_LOG", Path.Combine(home, "cmd.log"));
    }

    public static StubHost Host
    {
        get
        {
            // EVIEW_API_URL is set on every read, not only at startup, so any test that touches
            // Host before connecting gets the stub's URL.
            StubHost value = host.Value;
            Environment.SetEnvironmentVariable("EVIEW_API_URL", value.ApiUrl);
            return value;
        }
    }

    /// <summary>Client settings pointing at the stand-in, saved where the client reads them.</summary>
    public static AppConfig Config()
    {
        var config = new AppConfig
        {
            ServerHost = "127.0.0.1",
            ServerPort = Host.Control.Port,
            GoogleClientId = "test-google", GoogleAuthorizeUrl = Host.ApiUrl + "/oauth/google/authorize", GoogleTokenUrl = Host.ApiUrl + "/oauth/google/token",
            MicrosoftClientId = "test-ms", MicrosoftAuthorizeUrl = Host.ApiUrl + "/oauth/microsoft/authorize", MicrosoftTokenUrl = Host.ApiUrl + "/oauth/microsoft/token"
        };
        // Saving writes the settings under the scratch HOME, where the client code reads them
        // back.
        config.Save();
        return config;
    }

    public static async Task SignInAsync(string email = "ann@example.com", string password = "ann-pass-2026")
    {
        // Reading Host first starts the stub and sets the API URL before the password sign-in
        // calls it.
        _ = Host;
        await LinuxLoginSessionService.CreatePasswordSessionAsync(email, password, CancellationToken.None);
    }

    private static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        // Walks up from the build output until the solution file is found. It throws once
        // GetDirectoryName returns null at the file-system root.
        while (!File.Exists(Path.Combine(dir, "MyDeskViewer.slnx")))
            dir = Path.GetDirectoryName(dir) ?? throw new InvalidOperationException("Repository root not found.");
        return dir;
    }
}

/// <summary>Drives headless windows as a user would: clicks by caption, waits for what shows.</summary>
public static class Ui
{
    /// <summary>
    /// Raises Click on the first button whose string content matches, without any pointer input.
    /// First throws when no button has that caption.
    /// </summary>
    public static void Click(Control root, string caption)
        => root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == caption).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Runs the UI jobs until the condition holds; fails after 20 s.</summary>
    public static async Task UntilAsync(Func<bool> condition, string what)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            // Each round runs pending UI jobs and then pauses 20 ms, so both dispatcher work and
            // background callbacks can progress before the condition is checked again.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
