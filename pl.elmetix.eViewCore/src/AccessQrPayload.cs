/*
 * Builds and parses the link carried in an access QR code. CreateLink escapes id, password and
 * name into the query. TryParse splits it back, requiring the prefix, unique keys and a non-blank
 * id and non-empty password.
 */
namespace pl.elmetix.eViewCore;

/// <summary>
/// The text inside an access QR code: mydeskviewer://connect?id=…&amp;pw=…&amp;name=…, each value
/// URI-escaped. Any other text is refused.
/// </summary>
public sealed class AccessQrPayload
{
    private const string Prefix = "mydeskviewer://connect?";

    public string MachineId { get; private init; } = "";
    public string Password { get; private init; } = "";
    public string DisplayName { get; private init; } = "";

    /// <summary>
    /// A null argument becomes an empty value rather than being left out.
    /// </summary>
    public static string CreateLink(string machineId, string password, string name)
        => Prefix + "id=" + Uri.EscapeDataString(machineId ?? "") + "&pw=" + Uri.EscapeDataString(password ?? "") + "&name=" + Uri.EscapeDataString(name ?? "");

    public static bool TryParse(string text, out AccessQrPayload? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return false;

        // Keys match case-sensitively, though the prefix check ignores case.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string part in text[Prefix.Length..].Split('&'))
        {
            int equals = part.IndexOf('=');
            // A part with no '=', an empty key or a repeated key refuses the whole text; e.g. a
            // trailing '&' leaves an empty part whose IndexOf is -1, and "id=a&id=b" fails on
            // TryAdd.
            if (equals <= 0 || !values.TryAdd(part[..equals], Uri.UnescapeDataString(part[(equals + 1)..])))
                return false;
        }

        if (!values.TryGetValue("id", out string? id) || string.IsNullOrWhiteSpace(id) ||
            !values.TryGetValue("pw", out string? password) || string.IsNullOrEmpty(password))
            return false;

        // Id and name are trimmed, but the password is kept exactly, so its spaces survive.
        payload = new AccessQrPayload
        {
            MachineId = id.Trim(),
            Password = password,
            DisplayName = values.GetValueOrDefault("name", "").Trim()
        };
        return true;
    }
}
