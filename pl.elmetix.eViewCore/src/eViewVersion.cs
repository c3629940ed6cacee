namespace pl.elmetix.eViewCore;

/// <summary>
/// Pomocniki do porownywania numerow wersji typu:
/// 101
/// 25.1125
/// 25.1125.2121.NL.1
///
/// Format 25.1125 oznacza:
/// - 25   = rok
/// - 1125 = miesiac 11 + dzien 25
///
/// W porownaniu 25.1125 jest traktowany jako 25.1125.0.
/// </summary>
public static class eViewVersion
{
    /// <summary>
    /// Only the leading digits and dots are parsed. "25.1125.2121.NL.1" compares as 25.1125.2121.0.
    /// </summary>
    public static bool TryParseComparable(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);

        string numeric = GetNumericPrefix(text);
        if (numeric.Length == 0)
            return false;

        // Version.TryParse needs at least two parts, so a bare "101" is read as major version 101.0.
        if (!Version.TryParse(numeric.Contains('.') ? numeric : numeric + ".0", out Version? parsed))
            return false;

        version = Normalize(parsed);
        return true;
    }

    public static Version Normalize(Version version)
    {
        int build = version.Build < 0 ? 0 : version.Build;
        int revision = version.Revision < 0 ? 0 : version.Revision;

        // Format z pelnym rokiem: 2025.11.25 -> 25.1125.0.
        // Nie konwertujemy starego formatu 1.2.3.4, bo tam naprawde jest revision.
        if (version.Major >= 2000 && version.Major <= 2099 &&
            version.Minor >= 1 && version.Minor <= 12 &&
            build >= 1 && build <= 31)
        {
            // 2025.11.25.7 becomes 25.1125.7.0. The revision moves into the build position.
            return new Version(version.Major % 100, version.Minor * 100 + build, revision, 0);
        }

        // Missing build and revision become 0, so 25.1125 equals 25.1125.0.0.
        return new Version(version.Major, version.Minor, build, revision);
    }

    public static int Compare(string? left, string? right)
    {
        bool leftOk = TryParseComparable(left, out Version leftVersion);
        bool rightOk = TryParseComparable(right, out Version rightVersion);

        if (leftOk && rightOk)
            return leftVersion.CompareTo(rightVersion);

        // An unparseable version ranks below any parseable one. Two unparseable versions compare
        // equal.
        if (leftOk)
            return 1;

        if (rightOk)
            return -1;

        return 0;
    }

    public static bool IsNewer(string? candidate, string? reference)
    {
        return Compare(candidate, reference) > 0;
    }

    private static string GetNumericPrefix(string? text)
    {
        string value = (text ?? string.Empty).Trim();
        int i = 0;

        while (i < value.Length && (char.IsDigit(value[i]) || value[i] == '.'))
            i++;

        // Trimming dots lets "25.1125." parse. Text with no leading digit gives an empty result.
        return value[..i].Trim('.');
    }
}
