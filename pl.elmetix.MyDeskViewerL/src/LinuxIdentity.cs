namespace pl.elmetix.MyDeskViewerL;

internal static class LinuxIdentity
{
    /// <summary>
    /// This machine's id from /etc/machine-id (or D-Bus's copy) as a lower-case GUID; "" if none.
    /// </summary>
    public static string GetMachineId()
    {
        foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(path) && Guid.TryParseExact(File.ReadAllText(path).Trim(), "N", out Guid id))
                    return id.ToString("D");
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return "";
    }
}
