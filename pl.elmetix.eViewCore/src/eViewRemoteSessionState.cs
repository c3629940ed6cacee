/*
 * Reports whether any eView session is still running, using marker files named
 * "<processId>.session" in a shared folder under common application data. It checks each marker's
 * process, returns true at the first live one or one it cannot query, and deletes stale markers as
 * it goes.
 */
using System.Diagnostics;
using System.Globalization;

namespace pl.elmetix.eViewCore;

public static class eViewRemoteSessionState
{
    private static readonly string MarkerDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "elmetix.pl",
        "eView",
        "active-sessions");

    public static bool IsAnyActive()
    {
        try
        {
            if (!Directory.Exists(MarkerDirectory))
                return false;

            foreach (string path in Directory.EnumerateFiles(MarkerDirectory, "*.session", SearchOption.TopDirectoryOnly))
            {
                // "1234.session" gives process 1234; "abc.session" or "0.session" is deleted as
                // unusable.
                if (!int.TryParse(Path.GetFileNameWithoutExtension(path), NumberStyles.Integer, CultureInfo.InvariantCulture, out int processId) || processId <= 0)
                {
                    TryDelete(path);
                    continue;
                }

                try
                {
                    using Process process = Process.GetProcessById(processId);
                    if (!process.HasExited)
                        return true;
                }
                catch (ArgumentException)
                {
                    TryDelete(path);
                }
                catch
                {
                    // The process exists but cannot be queried, for example another user's: its
                    // session is still live.
                    return true;
                }
            }
        }
        catch
        {
        }

        // Reached when the folder is missing, no marker has a live process, or the scan itself
        // failed.
        return false;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Ignore races with releasing sessions.
        }
    }
}
