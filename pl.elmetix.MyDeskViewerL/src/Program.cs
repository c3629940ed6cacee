/*
 * Starts the desktop viewer. Main sets up interface scaling, debug mode and stability diagnostics
 * before Avalonia starts. The classic desktop lifetime then runs App, which applies the light
 * Fluent theme and opens the main window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace pl.elmetix.MyDeskViewerL;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Must run before Avalonia reads AVALONIA_SCREEN_SCALE_FACTORS.
        LinuxInterfaceScale.Configure();
        LinuxDebugMode.Initialize();
        // Diagnostics get LinuxDebugMode.RefreshFromMarker as a callback only after debug mode has
        // been initialized.
        StabilityDiagnostics.Initialize(LinuxDebugMode.RefreshFromMarker);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}

internal sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Light;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window; under any other lifetime none is
        // created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
