using elmetix;

namespace pl.elmetix.eViewCore;

/// <summary>
/// Usuwa martwe marker update poza eViewUpdate.Core.
///
/// eViewRemote_adb nie tworzy wlasnego markera update. W tej konfiguracji marker
/// jest wspolny dla aplikacji eView, wiec Remote wykonuje tylko cleanup, gdy
/// API zglasza nowsza generacje update niz ta, przy ktorej marker zostal zapisany.
/// </summary>
public static class eViewUpdateMarkerGuard
{
    private const string LogPrefix = "eViewUpdateMarkerGuard.cs";
    private const int NewerGenerationToleranceSeconds = 2;
    /// <summary>
    /// Path for the normal update type.
    /// </summary>
    public static string MarkerPath => eViewUpdateManager.GetMarkerPath(eViewUpdatePreference.Normal);

    public static Task<bool> ClearIfRemoteGenerationIsNewerAsync(
        string source,
        CancellationToken cancellationToken = default)
        => ClearIfRemoteGenerationIsNewerAsync(source, eViewUpdatePreference.Normal, cancellationToken);

    public static async Task<bool> ClearIfRemoteGenerationIsNewerAsync(
        string source,
        int updateType,
        CancellationToken cancellationToken = default)
    {
        string from = string.IsNullOrWhiteSpace(source) ? "ClearIfRemoteGenerationIsNewerAsync" : source.Trim();
        // Normalized first so the marker path and the manifest request use the same type.
        updateType = eViewUpdatePreference.Normalize(updateType);
        string platform = eViewDotNetRuntime.Refresh().Net9DesktopRuntimeAvailable ? "net9" : "net8";
        // When the .NET 9 desktop runtime is present, both the net9 and net8 markers are checked.
        // Otherwise only net8 is checked.
        string[] platforms = platform == "net9" ? new[] { "net9", "net8" } : new[] { "net8" };
        bool removedAny = false;

        foreach (string candidatePlatform in platforms)
        {
            string markerPath = eViewUpdateManager.GetMarkerPath(updateType, candidatePlatform);
            if (!File.Exists(markerPath))
                continue;

            try
            {
                if (await ClearOneMarkerAsync(from, updateType, candidatePlatform, markerPath, cancellationToken))
                    removedAny = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller. Any other failure keeps the marker and is
                // logged.
                throw;
            }
            catch (Exception ex)
            {
                await elog.log(LogPrefix, from, $"Update marker API generation check failed; existing marker is retained. updateType={updateType}, platform={candidatePlatform}, path={markerPath}, error={ex.Message}", showMessageBox: true);
            }
        }

        return removedAny;
    }

    private static async Task<bool> ClearOneMarkerAsync(
        string from,
        int updateType,
        string platform,
        string markerPath,
        CancellationToken cancellationToken)
    {
        DateTime markerWriteUtc = File.GetLastWriteTimeUtc(markerPath);
        using var apiClient = new api();
        EViewApiUpdateManifestResponse manifest = await apiClient.GetUpdateManifestAsync(
            "MyDeskViewer",
            updateType,
            platform,
            cancellationToken);

        // AsUtc only relabels the kind. MinValue is kept as the sign of a missing timestamp.
        DateTime serverUtc = AsUtc(manifest.ServerUtc);
        DateTime generationUtc = AsUtc(manifest.GenerationUtc);

        // Remote shares this marker with eView. An active eView release installer
        // can refresh the combined update.zip after Remote started. In that case
        // eView's API generation is newer than this Remote marker even though the
        // Remote manifest itself still points at the older combined zip. Do not
        // delete a fresh marker in that cross-application overlap window: the older of the two
        // generations is compared, so only a marker older than both is removed.
        if (updateType == eViewUpdatePreference.Beta)
        {
            EViewApiUpdateManifestResponse companionManifest = await apiClient.GetUpdateManifestAsync(
                "MyDeskViewer",
                eViewUpdatePreference.Normal,
                platform,
                cancellationToken);
            DateTime companionGenerationUtc = AsUtc(companionManifest.GenerationUtc);
            if (companionGenerationUtc < generationUtc)
                generationUtc = companionGenerationUtc;

            DateTime companionServerUtc = AsUtc(companionManifest.ServerUtc);
            if (companionServerUtc > serverUtc)
                serverUtc = companionServerUtc;
        }

        // A failed response, a different update type or a missing timestamp keeps the marker.
        if (!manifest.Ok || manifest.UpdateType != updateType || serverUtc == DateTime.MinValue || generationUtc == DateTime.MinValue)
        {
            await elog.log(LogPrefix, from, $"Update marker retained because API generation timestamp is unavailable. updateType={updateType}, platform={platform}, marker={markerPath}", false);
            return false;
        }

        // Ages are compared instead of raw times. The remote age is measured on the server's
        // clock, so an offset between local and server clocks cancels out.
        long markerAgeSeconds = Math.Max(0, (long)(DateTime.UtcNow - markerWriteUtc).TotalSeconds);
        long remoteGenerationAgeSeconds = Math.Max(0, (long)(serverUtc - generationUtc).TotalSeconds);

        // A marker 600 s old with a generation 100 s old gives 102 < 600, so it is removed. A
        // generation 599 s old gives 601, not below 600, so it is kept. The 2 s tolerance treats
        // near-equal ages as one generation.
        if (!(remoteGenerationAgeSeconds + NewerGenerationToleranceSeconds < markerAgeSeconds))
        {
            await elog.log(LogPrefix, from, $"Update marker retained for the same generation. updateType={updateType}, platform={platform}, markerAge={markerAgeSeconds}s, remoteAge={remoteGenerationAgeSeconds}s, path={markerPath}", false);
            return false;
        }

        // If the delete throws, the caller logs it and the marker stays.
        File.Delete(markerPath);
        await elog.log(LogPrefix, from, $"Update marker removed because a newer relevant API generation exists. updateType={updateType}, platform={platform}, markerAge={markerAgeSeconds}s, remoteAge={remoteGenerationAgeSeconds}s, path={markerPath}", showMessageBox: true);
        return true;
    }

    private static DateTime AsUtc(DateTime value)
    {
        if (value == DateTime.MinValue)
            return DateTime.MinValue;

        return value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }
}
