/*
 * Keeps a process-wide debug flag that mirrors whether an empty ".debug" marker file exists in the
 * user's home directory, with the current directory as a fallback. RefreshFromMarker reads the
 * marker into the flag, SetEnabled creates or deletes the marker and updates the flag, and
 * IsEnabled reads the flag without touching the disk.
 */
using System;
using System.IO;
using System.Threading;

namespace pl.elmetix.MyDeskViewerL;

internal static class LinuxDebugMode
{
      /// <summary>
      /// Stored as an int so Volatile reads and writes can share it across threads; 1 means
      /// enabled.
      /// </summary>
      private static int enabled;


    public static string MarkerPath
    {
        get
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(home))
                home = Environment.CurrentDirectory;

            return Path.Combine(home, ".debug");
        }
    }

    public static bool IsEnabled => Volatile.Read(ref enabled) != 0;

    public static bool Initialize()
    {
        return RefreshFromMarker();
    }

    public static bool RefreshFromMarker()
    {
        var value = false;

        try
        {
            value = File.Exists(MarkerPath);
        }
        catch
        {
            // Marker probing must never interfere with normal product startup.
        }

        Volatile.Write(ref enabled, value ? 1 : 0);
        return value;
    }

    public static void SetEnabled(bool value)
    {
        if (value)
        {
            var path = MarkerPath;
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            if (!File.Exists(path))
                File.WriteAllBytes(path, Array.Empty<byte>());

            try
            {
                // Outside Windows, the marker is limited to owner read and write.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch
            {
                // Windows and some mounted filesystems expose fixed marker permissions.
            }
        }
        else
        {
            if (File.Exists(MarkerPath))
                File.Delete(MarkerPath);
        }

        Volatile.Write(ref enabled, value ? 1 : 0);
    }
}
