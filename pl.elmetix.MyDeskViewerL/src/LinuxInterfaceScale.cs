/*
 * Works out a UI scale factor on Linux and hands it to Avalonia by writing
 * AVALONIA_SCREEN_SCALE_FACTORS as one name=scale pair per active X11 monitor. Configure decides
 * the factor: a nonzero configured percent wins, and zero triggers GetDesktopScale, which tries
 * environment variables, then xrdb, then gsettings, in that order. The monitor names come from
 * xrandr. Both external commands run through short, time-limited child processes whose failures
 * turn into empty results. Setting the variable in-process only affects code that reads it
 * afterwards, so Configure has to run before that point.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace pl.elmetix.MyDeskViewerL
{
    internal static class LinuxInterfaceScale
    {
        /// <summary>
        /// Avalonia's X11 per-monitor scale variable; its value has the form
        /// "name=scale;name=scale".
        /// </summary>
        private const string AvaloniaScaleEnvironment = "AVALONIA_SCREEN_SCALE_FACTORS";

        /// <summary>
        /// Does nothing off Linux or when the user already set the variable, so an explicit
        /// environment setting always takes priority over config and detection.
        /// </summary>
        public static void Configure()
        {
            if (!OperatingSystem.IsLinux()) return;
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(AvaloniaScaleEnvironment))) return;

            // Zero means automatic detection; any other value is a percent, e.g. 150 gives 1.5.
            int configuredPercent = AppConfig.Load().InterfaceScalePercent;
            double scale = configuredPercent == 0
                ? GetDesktopScale()
                : configuredPercent / 100.0;
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) return;
            // An auto-detected factor of 1.0 or less is dropped, because 1.0 is also the fallback
            // when nothing is found. An explicit setting such as 100 is still written out.
            if (configuredPercent == 0 && scale <= 1.0) return;
            List<string> monitorNames = GetActiveX11MonitorNames();
            if (monitorNames.Count == 0)
            {
                Console.Error.WriteLine("MyDeskViewer UI scale: X11 monitor names unavailable. Keeping Avalonia DPI defaults.");
                return;
            }

            // Invariant culture keeps the decimal separator a dot; "0.##" gives 1.25 -> "1.25",
            // 1.5 -> "1.5", 2.0 -> "2".
            string textScale = scale.ToString("0.##", CultureInfo.InvariantCulture);
            // Every monitor gets the same factor, e.g. "eDP-1=1.5;HDMI-1=1.5".
            string value = string.Join(";", monitorNames.Select(name => $"{name}={textScale}"));
            Environment.SetEnvironmentVariable(AvaloniaScaleEnvironment, value);
            Console.WriteLine("MyDeskViewer UI scale: " + value);
        }

        /// <summary>
        /// Returns the first plausible factor from the sources below, or 1.0. A value outside a
        /// source's range (1.0, say) is ignored rather than returned, so detection falls through to
        /// the next source.
        /// </summary>
        private static double GetDesktopScale()
        {
            foreach (string variableName in new[] { "GDK_SCALE", "QT_SCALE_FACTOR" })
            {
                // AllowDecimalPoint rejects signs and exponents, so "-2" or "2e0" fail to parse
                // and are skipped.
                if (double.TryParse(Environment.GetEnvironmentVariable(variableName),
                    NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double value) &&
                    value >= 1.25 && value <= 2.5)
                {
                    return value;
                }
            }

            // An empty result (command missing, failed or timed out) simply yields no lines.
            string xresources = ReadShortCommandOutput("xrdb", "-query");
            foreach (string rawLine in xresources.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                string line = rawLine.Trim();
                if (!line.StartsWith("Xft.dpi:", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (double.TryParse(line["Xft.dpi:".Length..].Trim(), NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out double dpi) && dpi >= 120 && dpi <= 240)
                {
                    // The DPI is converted relative to 96, e.g. 144 -> 1.5, 120 -> 1.25, 240 ->
                    // 2.5. The clamp can't change a value already limited to 120-240.
                    return Math.Clamp(Math.Round(dpi / 96.0, 2), 1.0, 2.5);
                }
            }

            string gnomeScale = ReadShortCommandOutput("gsettings", "get org.gnome.desktop.interface scaling-factor");
            // The last whitespace-separated token is taken, so output such as "uint32 2" parses as
            // 2.
            string token = gnomeScale.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            if (double.TryParse(token, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double gnome) &&
                gnome >= 1.25 && gnome <= 2.5)
            {
                return gnome;
            }
            return 1.0;
        }

        /// <summary>
        /// Runs a command and returns its stdout only if it exits with code 0 within 1100 ms.
        /// Otherwise, including when it can't be started at all, it returns "". Stdout is read only
        /// after exit, and stderr is never read.
        /// </summary>
        private static string ReadShortCommandOutput(string executable, string arguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo(executable, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using var process = Process.Start(startInfo);
                if (process == null) return "";
                if (!process.WaitForExit(1100))
                {
                    // A kill failure (for example, the process exited just now) is ignored; the
                    // result is "" either way.
                    try { process.Kill(); } catch { }
                    return "";
                }
                return process.ExitCode == 0 ? process.StandardOutput.ReadToEnd() : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the distinct output names of active monitors from xrandr, in listed order. It
        /// returns an empty list on failure, timeout or non-zero exit. An exception is logged, and
        /// the names gathered before it are still returned.
        /// </summary>
        private static List<string> GetActiveX11MonitorNames()
        {
            var names = new List<string>();
            try
            {
                var startInfo = new ProcessStartInfo("xrandr", "--listactivemonitors")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using var process = Process.Start(startInfo);
                if (process == null) return names;
                if (!process.WaitForExit(1500))
                {
                    try { process.Kill(); } catch { }
                    return names;
                }
                if (process.ExitCode != 0) return names;

                string output = process.StandardOutput.ReadToEnd();
                // Skip(1) drops xrandr's leading count line; the monitor name is the last token of
                // each remaining line.
                foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1))
                {
                    var parts = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 3)
                        continue;
                    string name = parts[^1].Trim();
                    // The allowed character set also keeps '=' and ';' out of the name, so it
                    // can't break the name=scale;... format built in Configure.
                    if (!Regex.IsMatch(name, "^[A-Za-z0-9_.-]+$", RegexOptions.CultureInvariant))
                        continue;
                    if (!names.Contains(name, StringComparer.Ordinal))
                        names.Add(name);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("MyDeskViewer UI scale detection: " + ex.Message);
            }
            return names;
        }
    }
}
