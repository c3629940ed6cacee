/*
 * Checks a remote update API for signed files that match this installation's kind and update
 * channel, compares them with the files in the application directory, removes local files that are
 * not on the allowed list, and downloads changed files as staged copies next to their targets. It
 * then writes and launches a batch script that stops the desktop process and the service, swaps
 * the staged files in, records the update preference and registry version, and restarts the
 * service. CheckAndApplyAsync is the entry point. It validates the directory, probes write access,
 * throttles with a per-channel marker file and an update lease, and then hands off to
 * RunCoreAsync. Log, summary and progress reach the caller through optional callbacks, and any
 * exception a callback throws is swallowed. TrySynchronizeInstalledVersion runs separately and
 * aligns the registry version values with the installed executable.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using elmetix;

namespace pl.elmetix.eViewCore;

// eViewUpdateManager
// Central update manager for eView.
// One manager is shared by MyDeskViewer and MyDeskViewerSvc.
//
// updateType=0 means normal/stable builds.
// updateType=1 means test/beta builds.

public static class eViewUpdateManager
{
    /// <summary>
    /// Passed as the first argument to every elog.log call in this class.
    /// </summary>
    private static readonly string ElogPrefix = "eViewUpdateManager.cs";
    /// <summary>
    /// Install key under HKLM, always opened through the 64-bit registry view. InstallDir,
    /// ManagedByMSI and InstallerPath are read from it, and the version marker value is rewritten
    /// in it.
    /// </summary>
    private const string InstallRegistrySubKey = @"SOFTWARE\elmetix.pl\eView";
    /// <summary>
    /// Uninstall entry whose Publisher, DisplayName and InstallLocation must match before
    /// DisplayVersion is ever rewritten.
    /// </summary>
    private const string UninstallRegistrySubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MyDeskViewer";
    /// <summary>
    /// The presence of this executable in the app directory selects the sender kind. Its file
    /// version (or its staged copy's) is what gets written to the registry.
    /// </summary>
    private const string SenderExecutableFileName = "MyDeskViewer.exe";
    /// <summary>
    /// Value under the install key that is kept equal to the sender executable's file version,
    /// alongside DisplayVersion.
    /// </summary>
    private const string VersionMarkerValueName = "NewInstallerMarkerVersion";

    /// <summary>
    /// Shared machine-wide folder for the marker files. It is also the fallback folder when the
    /// preference settings path has no directory part.
    /// </summary>
    public static string MarkerDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "elmetix.pl",
        "eView");

    /// <summary>
    /// This is the same file name GetMarkerPath returns for a non-beta request on the non-net9
    /// platform.
    /// </summary>
    public static string MarkerPath { get; } = Path.Combine(MarkerDirectory, "eViewUpdate.tmp");
    /// <summary>
    /// Goes into every signature check. A manifest entry signed for a different channel string
    /// fails verification and is dropped.
    /// </summary>
    private const string UpdateChannel = "stable";
    private const string ServiceName = "MyDeskViewerSvc";
    private const string SenderProcessName = "MyDeskViewer";
    private const string ServiceProcessName = "MyDeskViewerSvc";
    /// <summary>
    /// The apply script creates this file in the app directory before stopping processes and
    /// deletes it after the files are swapped.
    /// </summary>
    public const string UpdateShutdownSignalFileName = ".eview-update-shutdown.signal";
    /// <summary>
    /// Default throttle window used by the two shorter CheckAndApplyAsync overloads.
    /// </summary>
    private static readonly TimeSpan RecentMarkerAge = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Success=false carries a message that CheckAndApplyAsync returns as a Skipped result.
    /// </summary>
    private sealed class eViewDirectoryWriteProbeResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = "";
    }


    /// <summary>
    /// Uses the normal channel and the default marker age.
    /// </summary>
    public static Task<eViewUpdateResult> CheckAndApplyAsync(
        string appDir,
        string source,
        eViewUpdateCallbacks? callbacks = null,
        CancellationToken cancellationToken = default)
    {
        return CheckAndApplyAsync(appDir, source, eViewUpdatePreference.Normal, callbacks, cancellationToken);
    }

    /// <summary>
    /// Same as the full overload, with RecentMarkerAge as the throttle window.
    /// </summary>
    public static Task<eViewUpdateResult> CheckAndApplyAsync(
        string appDir,
        string source,
        int updateType,
        eViewUpdateCallbacks? callbacks = null,
        CancellationToken cancellationToken = default)
    {
        return CheckAndApplyAsync(appDir, source, updateType, RecentMarkerAge, callbacks, cancellationToken);
    }

    /// <summary>
    /// Returns Failed for a bad directory, and Skipped for an unwritable directory, a recent marker
    /// or a busy lease. Otherwise it returns whatever RunCoreAsync produces. Cancellation becomes
    /// Cancelled and any other exception becomes Failed, so callers get a result object instead of
    /// an exception.
    /// </summary>
    public static async Task<eViewUpdateResult> CheckAndApplyAsync(
        string appDir,
        string source,
        int updateType,
        TimeSpan recentMarkerAge,
        eViewUpdateCallbacks? callbacks = null,
        CancellationToken cancellationToken = default)
    {
        // The source text ends up in log lines and in the marker file, so it is made non-empty and
        // free of line breaks first.
        source = NormalizeSource(source);
        updateType = eViewUpdatePreference.Normalize(updateType);

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing or invalid directory is reported as Failed, not Skipped, because retrying
            // under another account would not help.
            if (!TryNormalizeAppDirectory(appDir, out string normalizedAppDir, out string appError))
            {
                return new eViewUpdateResult
                {
                    Status = eViewUpdateStatus.Failed,
                    Message = "Update failed: " + appError
                };
            }
            // From here on every path is built from the full path with its trailing separators
            // removed.
            appDir = normalizedAppDir;

            // Writing is tested before anything else, so an account without write rights stops
            // here. The service retries the update under its own account.
            var directoryWriteProbe = await ProbeDirectoryWriteAccessAsync(
                appDir,
                source,
                callbacks,
                cancellationToken);
            if (!directoryWriteProbe.Success)
            {
                return new eViewUpdateResult
                {
                    Status = eViewUpdateStatus.Skipped,
                    Message = directoryWriteProbe.Message
                };
            }
            // Registers TLS trust before the first HTTPS call to the update API.
            eViewPublicTlsTrust.EnsureRegisteredForCurrentProcess(appDir, source);

            // The runtime state decides between the net9 and net8 packages, and whether the
            // recent-marker throttle applies at all.
            var runtimeState = await eViewDotNetRuntimeLocator.DetectAsync(appDir, cancellationToken);
            await eViewDotNetRuntimeLocator.NotifyPeerIfNet8ModeAsync(appDir, source, runtimeState, cancellationToken);

            // The one-argument overload fixes the platform to net8, so the same per-channel marker
            // file is checked and written whichever platform is later chosen.
            string markerPath = GetMarkerPath(updateType);
            try
            {
                // The throttle only applies when the .NET 9 desktop runtime is present. Example: a
                // marker written 4 minutes ago with a 10-minute window gives Skipped. A negative
                // age, from a timestamp in the future, does not skip.
                if (runtimeState.Net9DesktopRuntimeAvailable && File.Exists(markerPath))
                {
                    FileInfo markerInfo = new FileInfo(markerPath);
                    TimeSpan markerAge = DateTime.Now - markerInfo.LastWriteTime;
                    if (markerAge >= TimeSpan.Zero && markerAge < recentMarkerAge)
                    {
                        string skipMessage = $"Update skipped because marker was checked recently ({markerAge.TotalMinutes:0.0} min ago).";
                        await LogAsync(callbacks, source, $"Update marker is recent: {markerPath}, age={markerAge.TotalMinutes:0.0} min.");
                        return new eViewUpdateResult { Status = eViewUpdateStatus.Skipped, Message = skipMessage };
                    }
                }

                // Rewriting the marker refreshes its last-write time, which is what the next call
                // measures against.
                File.WriteAllText(markerPath, source);
                await LogAsync(callbacks, source, $"Update marker written: {markerPath}");
            }
            catch (Exception markerEx)
            {
                await LogAsync(callbacks, source, "Update marker write error: " + markerEx.Message);
            }

            // Only the platform preference is set here. RunCoreAsync may still fall back to net8
            // if the server does not confirm net9.
            string platform = runtimeState.Net9DesktopRuntimeAvailable ? "net9" : "net8";
            // The marker is refreshed before the lease is tried, so a call turned away by an
            // active lease still counts as a recent check.
            // A zero recent age: the marker written just above never turns the call away; only a
            // lease held by another updater does.
            var leaseResult = await eViewUpdateLease.TryAcquireAsync(markerPath, source, TimeSpan.Zero, callbacks, cancellationToken);
            // A null lease means another updater holds the lease on this marker path. The call
            // ends as Skipped with the lease's message.
            if (leaseResult.Lease is not { } lease)
            {
                await LogAsync(callbacks, source, $"Update check skipped because another update is active: {leaseResult.Message}");
                return new eViewUpdateResult { Status = eViewUpdateStatus.Skipped, Message = leaseResult.Message };
            }

            try
            {
                // RunCoreAsync runs only while the lease is held.
                return await RunCoreAsync(appDir, source, updateType, platform, runtimeState, callbacks, cancellationToken);
            }
            finally
            {
                // The lease is released on every exit path, including exceptions and cancellation
                // from RunCoreAsync.
                await lease.DisposeAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // This also covers cancellation rethrown from the write probe and from any awaited
            // download or file write.
            await LogAsync(callbacks, source, "Update check cancelled.");
            return new eViewUpdateResult { Status = eViewUpdateStatus.Cancelled, Message = "Update check cancelled." };
        }
        catch (Exception ex)
        {
            // Catches everything else, such as API errors, a staged hash mismatch or a script
            // write failure, and returns it as Failed with the exception message.
            await LogAsync(callbacks, source, "Update check failed: " + ex.Message);
            return new eViewUpdateResult { Status = eViewUpdateStatus.Failed, Message = "Update check failed: " + ex.Message };
        }
    }

    /// <summary>
    /// Uses the net8 marker name for the given channel.
    /// </summary>
    public static string GetMarkerPath(int updateType) => GetMarkerPath(updateType, "net8");

    /// <summary>
    /// Picks one of four marker names from channel and platform. Example: a beta type with platform
    /// " NET9 " gives eViewUpdate-beta-net9.tmp. A null or other platform gives the non-net9 names.
    /// </summary>
    public static string GetMarkerPath(int updateType, string platform)
    {
        bool isBeta = eViewUpdatePreference.Normalize(updateType) == eViewUpdatePreference.Beta;
        string suffix = string.Equals((platform ?? "").Trim(), "net9", StringComparison.OrdinalIgnoreCase)
            ? isBeta ? "eViewUpdate-beta-net9.tmp" : "eViewUpdate-net9.tmp"
            : isBeta ? "eViewUpdate-beta.tmp" : "eViewUpdate.tmp";
        return Path.Combine(MarkerDirectory, suffix);
    }

    /// <summary>
    /// Returns false with an error text for an empty, malformed or non-existent directory. On
    /// success the path is absolute and has no trailing separator.
    /// </summary>
    private static bool TryNormalizeAppDirectory(string appDir, out string normalizedAppDir, out string error)
    {
        normalizedAppDir = "";
        error = "";

        if (string.IsNullOrWhiteSpace(appDir))
        {
            error = "Original app directory is empty.";
            return false;
        }

        try
        {
            normalizedAppDir = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex)
        {
            error = "Original app directory is invalid: " + ex.Message;
            return false;
        }

        if (!Directory.Exists(normalizedAppDir))
        {
            error = "Original app directory not found: " + normalizedAppDir;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes and immediately deletes a small file in the app directory. Any failure other than
    /// cancellation is treated as missing write access.
    /// </summary>
    private static async Task<eViewDirectoryWriteProbeResult> ProbeDirectoryWriteAccessAsync(
        string appDir,
        string source,
        eViewUpdateCallbacks? callbacks,
        CancellationToken cancellationToken)
    {
        // The process id in the name keeps two processes that probe the same directory from
        // touching each other's probe file.
        string probePath = Path.Combine(appDir, ".eViewUpdateWriteProbe-" + Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".tmp");
        try
        {
            // The content does not matter; the file only has to be created.
            string payload = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture) + "|" + source;
            await File.WriteAllTextAsync(probePath, payload, Encoding.UTF8, cancellationToken);
            File.Delete(probePath);
            return new eViewDirectoryWriteProbeResult { Success = true };
        }
        catch (Exception ex)
        {
            // Best-effort removal of a partly written probe file. A failure here is ignored so
            // that the original error is the one reported.
            try
            {
                if (File.Exists(probePath))
                {
                    File.Delete(probePath);
                }
            }
            catch
            {
            }

            // A cancelled write is the caller's cancellation, not a missing write permission.
            if (ex is OperationCanceledException)
                throw;

            // The message names the directory, executable, user and error. It is both logged and
            // returned as the Skipped message.
            string message =
                $"Update skipped because this process cannot write to the application directory. " +
                $"appDir={appDir}, process={Environment.ProcessPath}, user={Environment.UserName}, error={ex.Message}. " +
                $"{ServiceName} will retry the update as LocalSystem.";
            await LogAsync(callbacks, source, message);
            return new eViewDirectoryWriteProbeResult { Success = false, Message = message };
        }
    }

    /// <summary>
    /// Does the check and apply work once the lease is held. It fetches and filters the manifest,
    /// checks each file, cleans up, and then either completes or stages the files and launches the
    /// apply script. Total progress advances through fixed points: 0 at connect, 5 to 25 while
    /// checking, 30 after cleanup, 30 to 90 while downloading, then 94, 97 and 99.
    /// </summary>
    private static async Task<eViewUpdateResult> RunCoreAsync(string appDir, string source, int updateType, string preferredPlatform, eViewDotNetRuntimeState runtimeState, eViewUpdateCallbacks? callbacks, CancellationToken cancellationToken)
    {
        NotifySummary(callbacks, "Connecting to secure update API...");
        NotifyTotalProgress(callbacks, 0, 100);

        await LogAsync(callbacks, source, $"Starting update check through HTTPS API. appDir={appDir}, updateType={updateType} ({eViewUpdatePreference.Name(updateType)}), runningPlatform={runtimeState.RunningPlatform}, net9DesktopAvailable={runtimeState.Net9DesktopRuntimeAvailable}, net9DesktopVersion={runtimeState.Net9DesktopRuntimeVersion}, preferredPlatform={preferredPlatform}, marker={GetMarkerPath(updateType, preferredPlatform)}");

        // The installation kind drives both the manifest request and which remote files may be
        // kept or installed.
        string appKind = GetAppUpdateKind(appDir);
        using var apiClient = new api();
        // The requested type is the caller's channel. The selected type may switch to Normal when
        // the normal build is newer than the beta.
        int requestedUpdateType = updateType;
        int selectedUpdateType = updateType;
        string selectedPlatform = string.Equals(preferredPlatform, "net9", StringComparison.OrdinalIgnoreCase) ? "net9" : "net8";
        EViewApiUpdateManifestResponse manifest = new EViewApiUpdateManifestResponse();
        List<eViewRemoteUpdateFile> remoteFiles = new List<eViewRemoteUpdateFile>();
        List<eViewRemoteUpdateFile> allowedRemoteFiles = new List<eViewRemoteUpdateFile>();

        // Prefer .NET9 desktop only when the API actually returned a .NET9 package.
        // The API can fall back to .NET8, so the client must verify manifest.Platform.
        for (int platformAttempt = 0; platformAttempt < 2; platformAttempt++)
        {
            // Reset on each pass so that a beta-to-normal switch from a net9 pass does not carry
            // over into the net8 pass.
            selectedUpdateType = requestedUpdateType;
            var requestedManifest = await apiClient.GetUpdateManifestAsync(appKind, requestedUpdateType, selectedPlatform, cancellationToken);

            // The server may answer a net9 request with a net8 manifest. That answer is discarded
            // and the loop asks again for net8.
            if (selectedPlatform == "net9" && !string.Equals(requestedManifest.Platform, "net9", StringComparison.OrdinalIgnoreCase))
            {
                await LogAsync(callbacks, source, $"Server did not confirm NET9 manifest support (returned platform={requestedManifest.Platform}). Falling back to NET8.");
                selectedPlatform = "net8";
                continue;
            }

            manifest = requestedManifest;
            // A beta request also fetches the normal manifest, so a newer stable build wins over
            // an older beta. The user's Beta preference itself is kept.
            if (requestedUpdateType == eViewUpdatePreference.Beta)
            {
                var normalManifest = await apiClient.GetUpdateManifestAsync(appKind, eViewUpdatePreference.Normal, selectedPlatform, cancellationToken);
                string betaManifestVersion = ResolveManifestReleaseVersion(requestedManifest, appKind, eViewUpdatePreference.Beta);
                string normalManifestVersion = ResolveManifestReleaseVersion(normalManifest, appKind, eViewUpdatePreference.Normal);
                // Example: normal 2.1.0 against beta 2.0.5 selects the normal manifest. If the
                // beta version cannot be parsed but the normal one can, normal also wins; if
                // normal cannot be parsed, beta stays.
                if (IsStrictlyNewerVersion(normalManifestVersion, betaManifestVersion))
                {
                    selectedUpdateType = eViewUpdatePreference.Normal;
                    manifest = normalManifest;
                    await LogAsync(callbacks, source, $"Normal channel is newer than beta. Using normal package while preserving the user's Beta preference. platform={selectedPlatform}, normalVersion={normalManifestVersion}, betaVersion={betaManifestVersion}");
                    NotifySummary(callbacks, $"Normal update {normalManifestVersion} is newer than beta {betaManifestVersion}. Using normal update.");
                }
                else
                {
                    selectedUpdateType = eViewUpdatePreference.Beta;
                    manifest = requestedManifest;
                    await LogAsync(callbacks, source, $"Beta channel remains selected. platform={selectedPlatform}, normalVersion={normalManifestVersion}, betaVersion={betaManifestVersion}");
                }
            }
            // Keeps only entries of the selected type whose signature covers channel, type, kind,
            // file name, version, size and hash. Unsigned or altered entries disappear without an
            // error.
            remoteFiles = manifest.Files
                .Select(x => new eViewRemoteUpdateFile
                {
                    Id = x.Id,
                    Kind = x.AppKind,
                    FileName = x.FileName,
                    Version = x.Version,
                    Sha256 = x.Sha256,
                    SizeBytes = x.SizeBytes,
                    Signature = x.Signature,
                    UpdateType = x.UpdateType
                })
                .Where(x => x.UpdateType == selectedUpdateType &&
                            UpdateIntegrity.VerifySignatureBase64(x.Signature, UpdateChannel, selectedUpdateType, x.Kind, x.FileName, x.Version, x.SizeBytes, x.Sha256))
                .ToList();

            // Applies the kind and file-name rules. Sorting by name gives the check, download and
            // script steps a fixed order.
            allowedRemoteFiles = remoteFiles
                .Where(x => IsRemoteAllowedForKind(x, appKind))
                .OrderBy(x => x.FileName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Stops when files were found or net8 was already tried. A net9 manifest that leaves
            // no allowed files falls through to a net8 pass.
            if (allowedRemoteFiles.Count > 0 || selectedPlatform == "net8")
            {
                break;
            }

            await LogAsync(callbacks, source, $"No authenticated {selectedPlatform.ToUpperInvariant()} update files are available for selected update type {selectedUpdateType}. Falling back to NET8 for safety.");
            selectedPlatform = "net8";
        }

        await LogAsync(callbacks, source, $"Remote files loaded: {remoteFiles.Count}, allowed for this installation: {allowedRemoteFiles.Count}, kind={appKind}, requestedUpdateType={requestedUpdateType}, selectedUpdateType={selectedUpdateType}, selectedPlatform={selectedPlatform}, manifestPlatform={manifest.Platform}, normalVersion={manifest.NormalVersion}, betaVersion={manifest.BetaVersion}");

        // With no allowed files, cleanup is not run at all, so an empty or unverifiable manifest
        // never deletes local files.
        if (allowedRemoteFiles.Count == 0)
        {
            await LogAsync(callbacks, source, "No allowed remote files found. Cleanup skipped for safety.");
            NotifySummary(callbacks, "No authenticated update files available.");
            return new eViewUpdateResult
            {
                Status = eViewUpdateStatus.NoRemoteFiles,
                Message = "No allowed remote files found. Cleanup skipped for safety."
            };
        }

        // Hashes every top-level file; only its count is used, in the log line.
        var localFiles = BuildLocalFileSnapshot(appDir);
        await LogAsync(callbacks, source, "Initial local file snapshot: " + localFiles.Count + " files.");
        NotifyTotalProgress(callbacks, 5, 100);

        // The caller's file list gets local and remote version and hash for each allowed file
        // before the per-file checks start.
        var fileStates = BuildFileStates(appDir, allowedRemoteFiles);
        NotifyFilesLoaded(callbacks, fileStates);

        List<eViewRemoteUpdateFile> filesToUpdate = new List<eViewRemoteUpdateFile>();
        int checkedCount = 0;
        int skippedCount = 0;

        foreach (var remote in allowedRemoteFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            checkedCount++;

            string localPath = Path.Combine(appDir, remote.FileName);
            // The text "missing" stands in for the version and hash of a file that does not exist
            // locally.
            string localVersion = File.Exists(localPath) ? GetLocalFileVersion(localPath) : "missing";
            string localSha256 = File.Exists(localPath) ? GetFileSha256(localPath) : "missing";

            // A missing file always needs an update. Otherwise version order comes first and the
            // hash second; see IsUpdateNeeded.
            bool needsUpdate = IsUpdateNeeded(localPath, localVersion, localSha256, remote);

            // The md5 labels in this log line carry the first 8 characters of the SHA-256 values.
            await LogAsync(callbacks, source,
                $"Check: [{remote.Kind}] {remote.FileName}, localVer={localVersion}, remoteVer={remote.Version}, localMd5={ShortHash(localSha256)}, remoteMd5={ShortHash(remote.Sha256)}, update={needsUpdate}");

            if (needsUpdate) filesToUpdate.Add(remote);
            else skippedCount++;

            NotifyFileProgress(callbacks, new eViewUpdateFileProgress
            {
                FileName = remote.FileName,
                Status = needsUpdate ? "Update needed" : "OK, skipped",
                Progress = needsUpdate ? 30 : 100,
                Kind = needsUpdate ? eViewUpdateProgressKind.UpdateNeeded : eViewUpdateProgressKind.Skipped
            });

            // Spreads 20 points over the check loop. Example: 3 of 4 files checked gives 5 +
            // round(15.0) = 20.
            NotifyTotalProgress(callbacks, 5 + (int)Math.Round(20.0 * checkedCount / allowedRemoteFiles.Count), 100);
        }

        NotifySummary(callbacks, "Checking local update files and cleanup...");
        // Cleanup runs before any download, even when nothing needs updating. Leftover .bak or
        // staged files from earlier runs are not on the allowed list and are removed here.
        var cleanupResult = await CleanupUnrelatedLocalFilesAsync(appDir, allowedRemoteFiles, appKind, source, callbacks, cancellationToken);
        await LogAsync(callbacks, source, $"Cleanup done. deleted={cleanupResult.DeletedCount}, kept={cleanupResult.KeptCount}, errors={cleanupResult.ErrorCount}");
        NotifyTotalProgress(callbacks, 30, 100);

        // Nothing to update ends as Completed. Total progress stops at 99 instead of 100 when
        // cleanup reported errors.
        if (filesToUpdate.Count == 0)
        {
            if (cleanupResult.ErrorCount == 0)
            {
                // The installed channel is read only for the log. Nothing is written when no files
                // change.
                int installedUpdateType = eViewUpdatePreference.ReadInstalled(appDir);
                await LogAsync(callbacks, source,
                    $"No update applied. Preserving installed channel: {installedUpdateType} ({eViewUpdatePreference.Name(installedUpdateType)}); matching feed: {selectedUpdateType} ({eViewUpdatePreference.Name(selectedUpdateType)}).");
            }
            string doneMessage = $"Done. Checked: {checkedCount}, Updated: 0, Skipped: {skippedCount}, Deleted: {cleanupResult.DeletedCount}, Errors: {cleanupResult.ErrorCount}";
            NotifySummary(callbacks, doneMessage);
            await LogAsync(callbacks, source, doneMessage);
            NotifyTotalProgress(callbacks, cleanupResult.ErrorCount == 0 ? 100 : 99, 100);
            return new eViewUpdateResult
            {
                Status = eViewUpdateStatus.Completed,
                Message = doneMessage,
                CheckedCount = checkedCount,
                SkippedCount = skippedCount,
                DeletedCount = cleanupResult.DeletedCount,
                ErrorCount = cleanupResult.ErrorCount
            };
        }

        NotifySummary(callbacks, $"Downloading and staging {filesToUpdate.Count} update files...");
        // Any download, write or hash failure throws out of here, so the run ends as Failed before
        // a script exists.
        await StageBatchUpdateAsync(appDir, filesToUpdate, source, callbacks, cancellationToken);

        NotifySummary(callbacks, "Preparing update installation...");
        // The selected type, not the requested one, is passed on, so the script records the
        // channel that was actually installed.
        string applyScript = await CreateApplyScriptAsync(appDir, filesToUpdate, selectedUpdateType, source, callbacks, cancellationToken);
        await LogAsync(callbacks, source, "Apply script created: " + applyScript);
        NotifyTotalProgress(callbacks, 94, 100);

        string applySummary = $"Staged {filesToUpdate.Count} file(s). Restarting {ServiceName}/{SenderProcessName}...";
        NotifySummary(callbacks, applySummary);

        // Gives the caller a chance to act before processes are stopped. A throwing callback is
        // logged and the apply still goes ahead.
        if (callbacks?.BeforeApplyAsync != null)
        {
            try
            {
                await callbacks.BeforeApplyAsync(filesToUpdate.Count);
            }
            catch (Exception ex)
            {
                await LogAsync(callbacks, source, "BeforeApply callback error: " + ex.Message);
            }
        }

        NotifyTotalProgress(callbacks, 97, 100);
        // The script runs on its own and is not awaited. ApplyStarted only means it was launched,
        // not that the files were replaced.
        LaunchApplyScript(applyScript, source);
        await LogAsync(callbacks, source, "Apply script launched.");
        NotifyTotalProgress(callbacks, 99, 100);

        return new eViewUpdateResult
        {
            Status = eViewUpdateStatus.ApplyStarted,
            Message = applySummary,
            CheckedCount = checkedCount,
            UpdatedCount = filesToUpdate.Count,
            SkippedCount = skippedCount,
            DeletedCount = cleanupResult.DeletedCount,
            ErrorCount = cleanupResult.ErrorCount,
            ApplyScriptPath = applyScript
        };
    }

    /// <summary>
    /// Builds the per-file rows for FilesLoaded. The LocalMd5 and RemoteMd5 fields receive SHA-256
    /// hex strings.
    /// </summary>
    private static List<eViewUpdateFileState> BuildFileStates(
        string appDir,
        IEnumerable<eViewRemoteUpdateFile> allowedRemoteFiles)
    {
        var result = new List<eViewUpdateFileState>();

        foreach (var remote in allowedRemoteFiles)
        {
            string localPath = Path.Combine(appDir, remote.FileName);
            string localVersion = File.Exists(localPath) ? GetLocalFileVersion(localPath) : "missing";
            string localSha256 = File.Exists(localPath) ? GetFileSha256(localPath) : "missing";

            result.Add(new eViewUpdateFileState
            {
                FileName = remote.FileName,
                FilePath = localPath,
                LocalVersion = localVersion,
                RemoteVersion = remote.Version,
                LocalMd5 = localSha256,
                RemoteMd5 = remote.Sha256
            });
        }

        return result;
    }

    /// <summary>
    /// Downloads each file to its staged path and checks its hash, without touching the live file.
    /// The apply script later moves the staged copies into place.
    /// </summary>
    private static async Task StageBatchUpdateAsync(string appDir, IReadOnlyList<eViewRemoteUpdateFile> filesToUpdate, string source, eViewUpdateCallbacks? callbacks, CancellationToken cancellationToken)
    {
        using var apiClient = new api();

        // Each file weighs at least one byte, so zero-size entries still move progress and the
        // total is never zero for a non-empty list.
        long totalBytes = filesToUpdate.Sum(remote => Math.Max(1L, remote.SizeBytes));
        long completedBytes = 0;

        for (int i = 0; i < filesToUpdate.Count; i++)
        {
            var remote = filesToUpdate[i];
            cancellationToken.ThrowIfCancellationRequested();

            // Only the bare file name is used, so directory parts in the manifest name cannot
            // place a file outside the app directory.
            string fileName = Path.GetFileName(remote.FileName);
            string finalPath = Path.Combine(appDir, fileName);
            string tmpPath = GetStagedPath(finalPath);

            NotifySummary(callbacks, $"Downloading file {i + 1}/{filesToUpdate.Count}: {fileName}");

            NotifyFileProgress(callbacks, new eViewUpdateFileProgress
            {
                FileName = remote.FileName,
                Status = "Downloading...",
                Progress = 35,
                Kind = eViewUpdateProgressKind.UpdateNeeded
            });

            // A staged file left from an earlier run is removed so that only this download's bytes
            // are checked.
            if (File.Exists(tmpPath)) File.Delete(tmpPath);

            // The expected hash is passed to the API client along with the file id.
            byte[] data = await apiClient.DownloadUpdateFileAsync(remote.Id, remote.Sha256, cancellationToken);
            await File.WriteAllBytesAsync(tmpPath, data, cancellationToken);

            if (!File.Exists(tmpPath))
            {
                throw new FileNotFoundException("Staged update file was not created.", tmpPath);
            }

            // The written file is hashed again and compared in fixed time. A mismatch throws,
            // which ends the whole run as Failed. An entry without a hash skips this check.
            if (!string.IsNullOrWhiteSpace(remote.Sha256))
            {
                string tmpSha256 = GetFileSha256(tmpPath);
                if (!UpdateIntegrity.FixedTimeEqualsHex(tmpSha256, remote.Sha256))
                {
                    throw new InvalidDataException($"Staged SHA-256 mismatch for {fileName}. manifest={remote.Sha256}, TMP={tmpSha256}");
                }
            }

            await LogAsync(callbacks, source, $"Staged: [{remote.Kind}] {fileName}, sha256={ShortHash(remote.Sha256)}");
            completedBytes += Math.Max(1L, remote.SizeBytes);

            NotifyFileProgress(callbacks, new eViewUpdateFileProgress
            {
                FileName = remote.FileName,
                Status = "Staged",
                Progress = 100,
                Kind = eViewUpdateProgressKind.Success
            });

            // Example: sizes 0 and 300 give a total of 301. After the first file 30 + round(60 ×
            // 1/301) = 30, after the second 90.
            NotifyTotalProgress(callbacks, 30 + (int)Math.Round(60.0 * completedBytes / totalBytes), 100);
        }
    }

    /// <summary>
    /// Builds a .cmd script with a fixed order of steps. It signals and waits for the sender
    /// process, stops the service, swaps each staged file in with a .bak copy, and writes the
    /// preference file and registry version only if no swap failed. It then removes the signal,
    /// restarts the service and deletes itself.
    /// </summary>
    private static async Task<string> CreateApplyScriptAsync(
        string appDir,
        IEnumerable<eViewRemoteUpdateFile> filesToUpdate,
        int updateType,
        string source,
        eViewUpdateCallbacks? callbacks,
        CancellationToken cancellationToken)
    {
        // Each script gets a new folder with a random name under the temp path (owner-only on
        // Unix), so no other user can create or replace it before it runs.
        string tempDir = Directory.CreateTempSubdirectory("MyDeskViewerUpd").FullName;

        // The time stamp in the name is formatted with the invariant culture, so the name holds no
        // culture-specific characters.
        string scriptPath = Path.Combine(tempDir, "apply-eview-update-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".cmd");
        StringBuilder sb = new StringBuilder();

        sb.AppendLine("@echo off");
        sb.AppendLine("setlocal EnableExtensions");
        sb.AppendLine("echo eView update apply started %date% %time%");

        // Let any interactive MyDeskViewer user process close cooperatively before file replacement.
        string signalPath = Path.Combine(appDir, UpdateShutdownSignalFileName);
        // Creates the shutdown signal file in the app directory by redirecting an echo into it.
        sb.AppendLine(">\"" + signalPath + "\" echo shutdown");
        // Up to 16 rounds. Each ping -n 2 to the loopback address pauses about one second, and the
        // goto leaves early once tasklist no longer lists the process.
        sb.AppendLine("for /L %%G in (1,1,16) do (");
        sb.AppendLine("    tasklist /FI \"IMAGENAME eq MyDeskViewer.exe\" /FO CSV /NH | find /I \"MyDeskViewer.exe\" >nul");
        sb.AppendLine("    if errorlevel 1 goto EViewSenderStopped");
        sb.AppendLine("    ping -n 2 127.0.0.1 >nul");
        sb.AppendLine(")");
        // A final check after the wait. A sender process that is still running is force-killed.
        sb.AppendLine("tasklist /FI \"IMAGENAME eq MyDeskViewer.exe\" /FO CSV /NH | find /I \"MyDeskViewer.exe\" >nul");
        sb.AppendLine("if not errorlevel 1 (");
        sb.AppendLine("    echo MyDeskViewer did not exit gracefully; applying emergency fallback");
        sb.AppendLine("    taskkill /f /im \"MyDeskViewer.exe\" >nul 2>nul");
        sb.AppendLine(")");
        sb.AppendLine(":EViewSenderStopped");

        // Stop the service cooperatively.
        sb.AppendLine("sc stop \"MyDeskViewerSvc\" >nul 2>nul");

        // Let file handles close before replacing DLL/EXE.
        sb.AppendLine("for /L %%G in (1,1,12) do (");
        // Same wait pattern for the service, up to 12 rounds after sc stop.
        sb.AppendLine("    tasklist /FI \"IMAGENAME eq MyDeskViewerSvc.exe\" /FO CSV /NH | find /I \"MyDeskViewerSvc.exe\" >nul");
        sb.AppendLine("    if errorlevel 1 goto EViewServiceStopped");
        sb.AppendLine("    ping -n 2 127.0.0.1 >nul");
        sb.AppendLine(")");
        // A service process that is still present is force-killed.
        sb.AppendLine("tasklist /FI \"IMAGENAME eq MyDeskViewerSvc.exe\" /FO CSV /NH | find /I \"MyDeskViewerSvc.exe\" >nul");
        sb.AppendLine("if not errorlevel 1 (");
        sb.AppendLine("    echo Service did not exit after SCM stop; applying emergency fallback");
        sb.AppendLine("    taskkill /f /im \"MyDeskViewerSvc.exe\" >nul 2>nul");
        sb.AppendLine(")");
        sb.AppendLine(":EViewServiceStopped");

        // A short extra pause after both processes are gone, before the files are touched.
        sb.AppendLine("ping -n 2 127.0.0.1 >nul");
        // The flag gates every later preference and registry step. It is set by any failed move or
        // missing target.
        sb.AppendLine("set \"APPLY_FAILED=0\"");

        // For each file: delete the old .bak, move the live file to .bak, then move the staged
        // copy into place. A failure only sets the flag, and the remaining files are still
        // processed.
        foreach (var remote in filesToUpdate)
        {
            string fileName = Path.GetFileName(remote.FileName);
            string finalPath = Path.Combine(appDir, fileName);
            string tmpPath = GetStagedPath(finalPath);
            string bakPath = finalPath + ".bak";

            // The escaped name is used only in the echo text. All paths on the command lines are
            // wrapped in double quotes.
            sb.AppendLine("echo Applying " + EscapeCmdText(fileName));
            sb.AppendLine("if exist \"" + bakPath + "\" del /f /q \"" + bakPath + "\" >nul 2>nul");
            sb.AppendLine("if exist \"" + finalPath + "\" move /y \"" + finalPath + "\" \"" + bakPath + "\" >nul");
            sb.AppendLine("move /y \"" + tmpPath + "\" \"" + finalPath + "\" >nul");
            sb.AppendLine("if errorlevel 1 set \"APPLY_FAILED=1\"");
            sb.AppendLine("if not exist \"" + finalPath + "\" set \"APPLY_FAILED=1\"");
        }

        // Persist the per-machine update preference only after the payload replacement has succeeded.
        int previousUpdateType = eViewUpdatePreference.Read();
        // updateType keeps the preference read before this run, and installedUpdateType gets the
        // channel that was applied. With a Beta preference and a normal package chosen, the file
        // keeps Beta as the preference and records Normal as installed.
        int normalizedUpdateType = eViewUpdatePreference.Normalize(updateType);
        string preferencePath = eViewUpdatePreference.SettingsPath;
        // Falls back to MarkerDirectory if the settings path has no directory part.
        string preferenceDir = Path.GetDirectoryName(preferencePath) ?? MarkerDirectory;
        // Writing to a temporary file and then moving it means the settings file is replaced in
        // one step, not built line by line.
        string preferenceTempPath = preferencePath + ".apply.tmp";
        // The JSON is built from two integers and fixed text, so it needs no escaping on the echo
        // line.
        string preferenceJson = "{\"version\":1,\"updateType\":" + previousUpdateType.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",\"installedUpdateType\":" + normalizedUpdateType.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
        // These older preference and installed-type files are deleted only after the new settings
        // file was moved into place.
        string legacyInstalledTypePath = eViewUpdatePreference.GetInstalledTypePath(appDir);
        string legacyAppDirInstalledTypePath = eViewUpdatePreference.SharedInstalledTypePath;
        string legacyPreferencePath = eViewUpdatePreference.LegacyPreferencePath;

        // Each of these lines runs only when the flag is still 0.
        sb.AppendLine("if \"%APPLY_FAILED%\"==\"0\" if not exist \"" + preferenceDir + "\" mkdir \"" + preferenceDir + "\" >nul 2>nul");
        sb.AppendLine("if \"%APPLY_FAILED%\"==\"0\" >\"" + preferenceTempPath + "\" echo " + preferenceJson);
        sb.AppendLine("if \"%APPLY_FAILED%\"==\"0\" move /y \"" + preferenceTempPath + "\" \"" + preferencePath + "\" >nul");
        // A failed move of the settings file also marks the run as failed, which suppresses the
        // legacy deletes and the registry writes.
        sb.AppendLine("if errorlevel 1 set \"APPLY_FAILED=1\"");
        sb.AppendLine("if \"%APPLY_FAILED%\"==\"0\" if exist \"" + legacyInstalledTypePath + "\" del /f /q \"" + legacyInstalledTypePath + "\" >nul 2>nul");
        sb.AppendLine("if \"%APPLY_FAILED%\"==\"0\" if exist \"" + legacyAppDirInstalledTypePath + "\" del /f /q \"" + legacyAppDirInstalledTypePath + "\" >nul 2>nul");
        sb.AppendLine("if \"%APPLY_FAILED%\"==\"0\" if exist \"" + legacyPreferencePath + "\" del /f /q \"" + legacyPreferencePath + "\" >nul 2>nul");

        // Update the installer registry version only when the install directory,
        // Publisher and DisplayName match the known installation.
        if (TryGetOwnedInstalledVersion(appDir, out string installedVersion))
        {
            // TryGetOwnedInstalledVersion has already checked ownership. The version written comes
            // from the sender executable that will be live after the swap.
            string senderExePath = Path.Combine(appDir, SenderExecutableFileName);
            string stagedSenderExePath = GetStagedPath(senderExePath);
            // Uses the staged executable when this run replaces it, otherwise the current one.
            string registeredVersion = GetLocalFileVersion(File.Exists(stagedSenderExePath) ? stagedSenderExePath : senderExePath);
            // The version is only digits and dots, so it can be placed straight into the reg
            // command line.
            if (IsSafeInstalledVersion(registeredVersion))
            {
                sb.AppendLine("if \"%APPLY_FAILED%\"==\"0\" (");
                // /reg:64 writes the 64-bit view, the same view TrySynchronizeInstalledVersion and
                // the ownership check read.
                sb.AppendLine("    reg add \"HKLM\\" + UninstallRegistrySubKey + "\" /v DisplayVersion /t REG_SZ /d \"" + registeredVersion + "\" /f /reg:64 >nul 2>nul");
                sb.AppendLine("    if errorlevel 1 echo WARNING: Could not synchronize MyDeskViewer DisplayVersion");
                sb.AppendLine("    reg add \"HKLM\\" + InstallRegistrySubKey + "\" /v NewInstallerMarkerVersion /t REG_SZ /d \"" + registeredVersion + "\" /f /reg:64 >nul 2>nul");
                sb.AppendLine("    if errorlevel 1 echo WARNING: Could not synchronize MyDeskViewer installation marker");
                sb.AppendLine(")");
            }
        }

        // Keep the update signal while the service is stopped.  It is removed after file replacement.
        sb.AppendLine("if exist \"" + signalPath + "\" del /f /q \"" + signalPath + "\" >nul 2>nul");

        // Pauses about one second after the signal file is removed and before the service is
        // started.
        sb.AppendLine("ping -n 2 127.0.0.1 >nul");
        // Only the service is started again; the sender process is not relaunched by the script.
        sb.AppendLine("sc start \"MyDeskViewerSvc\" >nul 2>nul");
        sb.AppendLine("echo eView update apply finished %date% %time%");
        // %~f0 is the script's own full path, so the script deletes itself; its temp folder
        // remains.
        sb.AppendLine("del /f /q \"%~f0\" >nul 2>nul");

        // Encoding.ASCII writes no byte-order mark, so cmd sees @echo off as the very first bytes.
        await File.WriteAllTextAsync(scriptPath, sb.ToString(), Encoding.ASCII, cancellationToken);
        await LogAsync(callbacks, source, "Apply script written: " + scriptPath);
        return scriptPath;
    }

    /// <summary>
    /// Starts the script hidden and does not wait for it or keep the process handle.
    /// </summary>
    private static void LaunchApplyScript(string scriptPath, string source)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c \"\"" + scriptPath + "\"\"",
            WorkingDirectory = Path.GetDirectoryName(scriptPath) ?? Path.GetTempPath(),
            UseShellExecute = false,
            CreateNoWindow = true
        };

        Process.Start(psi);
        elog.log(ElogPrefix, source, "Apply script process started.", false, "LaunchApplyScript");
    }


    /// <summary>
    /// Aligns DisplayVersion and the marker value with the sender executable's file version. It
    /// writes only values that differ, returns true when they already match, and returns false when
    /// ownership fails, a key is missing or a write key cannot be opened. Exceptions, such as
    /// lacking HKLM write access, are logged and give false.
    /// </summary>
    public static bool TrySynchronizeInstalledVersion(string appDir, string source)
    {
        try
        {
            if (!TryGetOwnedInstalledVersion(appDir, out string installedVersion))
            {
                return false;
            }

            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var uninstallKey = baseKey.OpenSubKey(UninstallRegistrySubKey, false);
            using var installKey = baseKey.OpenSubKey(InstallRegistrySubKey, false);
            if (uninstallKey == null || installKey == null)
            {
                return false;
            }

            // A missing value reads as an empty string, so it counts as changed and is written.
            bool changed = !string.Equals(Convert.ToString(uninstallKey.GetValue("DisplayVersion"), System.Globalization.CultureInfo.InvariantCulture) ?? "", installedVersion, StringComparison.Ordinal);
            bool markerChanged = !string.Equals(Convert.ToString(installKey.GetValue(VersionMarkerValueName), System.Globalization.CultureInfo.InvariantCulture) ?? "", installedVersion, StringComparison.Ordinal);
            if (!changed && !markerChanged)
            {
                return true;
            }

            if (changed)
            {
                using var writeableUninstallKey = baseKey.OpenSubKey(UninstallRegistrySubKey, true);
                if (writeableUninstallKey == null)
                {
                    return false;
                }
                // Write keys are opened only for values that differ, so a matching installation
                // needs no registry write access.
                writeableUninstallKey.SetValue("DisplayVersion", installedVersion, RegistryValueKind.String);
            }
            if (markerChanged)
            {
                using var writeableInstallKey = baseKey.OpenSubKey(InstallRegistrySubKey, true);
                if (writeableInstallKey == null)
                {
                    return false;
                }
                writeableInstallKey.SetValue(VersionMarkerValueName, installedVersion, RegistryValueKind.String);
            }
            elog.log(ElogPrefix, source, "Installed EXE registration synchronized to " + installedVersion, false, "TrySynchronizeInstalledVersion");
            return true;
        }
        catch (Exception ex)
        {
            elog.log(ElogPrefix, source, "Installed EXE registration synchronization skipped: " + ex.Message, false, "TrySynchronizeInstalledVersion");
            return false;
        }
    }

    /// <summary>
    /// Returns true only when every check passes. The sender executable exists with a version of at
    /// least 1.x made of digits and dots, both keys exist, and ManagedByMSI is zero or absent.
    /// Publisher and DisplayName must match, and both InstallDir and InstallLocation must resolve
    /// to appDir. Any exception returns false.
    /// </summary>
    private static bool TryGetOwnedInstalledVersion(string appDir, out string installedVersion)
    {
        installedVersion = "";

        try
        {
            string normalizedAppDir = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string senderExePath = Path.Combine(normalizedAppDir, SenderExecutableFileName);
            if (!File.Exists(senderExePath))
            {
                return false;
            }

            string fileVersion = GetLocalFileVersion(senderExePath);
            if (!IsSafeInstalledVersion(fileVersion))
            {
                return false;
            }

            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var installKey = baseKey.OpenSubKey(InstallRegistrySubKey, false);
            using var uninstallKey = baseKey.OpenSubKey(UninstallRegistrySubKey, false);
            if (installKey == null || uninstallKey == null)
            {
                return false;
            }

            // An absent value defaults to 0. Any non-zero value leaves the version to whatever
            // manages the install.
            int managedByMsi = Convert.ToInt32(installKey.GetValue("ManagedByMSI", 0), System.Globalization.CultureInfo.InvariantCulture);
            if (managedByMsi != 0)
            {
                return false;
            }

            string registeredInstallDir = Convert.ToString(installKey.GetValue("InstallDir"), System.Globalization.CultureInfo.InvariantCulture) ?? "";
            string registeredInstallLocation = Convert.ToString(uninstallKey.GetValue("InstallLocation"), System.Globalization.CultureInfo.InvariantCulture) ?? "";
            string publisher = Convert.ToString(uninstallKey.GetValue("Publisher"), System.Globalization.CultureInfo.InvariantCulture) ?? "";
            string displayName = Convert.ToString(uninstallKey.GetValue("DisplayName"), System.Globalization.CultureInfo.InvariantCulture) ?? "";
            // Publisher and DisplayName are compared case-insensitively, and both registered
            // directories must equal the normalized app directory.
            if (!string.Equals(publisher, "elmetix.pl", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(displayName, SenderProcessName, StringComparison.OrdinalIgnoreCase) ||
                !IsSameDirectory(normalizedAppDir, registeredInstallDir) ||
                !IsSameDirectory(normalizedAppDir, registeredInstallLocation))
            {
                return false;
            }

            installedVersion = fileVersion.Trim();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares after trimming spaces and quotes, making the path absolute and dropping trailing
    /// separators, ignoring case. Example: a value of "C:\Apps\X\" in quotes matches C:\Apps\X. An
    /// empty or malformed value never matches.
    /// </summary>
    private static bool IsSameDirectory(string expectedDirectory, string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }
        try
        {
            string normalizedDirectory = Path.GetFullPath(directory.Trim().Trim('"'))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(expectedDirectory, normalizedDirectory, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsSafeInstalledVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version) || version.Length > 64 || version.Any(ch => !((ch >= '0' && ch <= '9') || ch == '.')))
        {
            return false;
        }
        return Version.TryParse(version, out Version? parsed) && parsed.Major > 0;
    }

    /// <summary>
    /// Staged copies sit next to their target in the same folder, so the script's move is a rename
    /// on one volume.
    /// </summary>
    private static string GetStagedPath(string finalPath)
    {
        return finalPath + ".MyDeskViewerUpd.tmp";
    }

    /// <summary>
    /// Replaces each of &amp;, |, &gt; and &lt; with a caret character, so these characters never
    /// reach the echo line. Example: "a&amp;b.dll" becomes "a^b.dll".
    /// </summary>
    private static string EscapeCmdText(string text)
    {
        return (text ?? "").Replace("&", "^").Replace("|", "^").Replace(">", "^").Replace("<", "^");
    }

    /// <summary>
    /// A missing local file always updates. When both versions parse, an older remote never updates
    /// and a newer one always does. With equal or unparseable versions, a non-empty remote hash
    /// decides by fixed-time comparison with the local hash; without one, IsRemoteNewer decides.
    /// Example: local 2.0 and remote 1.9 give false even if the hashes differ.
    /// </summary>
    private static bool IsUpdateNeeded(string localPath, string localVersion, string localSha256, eViewRemoteUpdateFile? remote)
    {
        if (remote == null)
            return false;

        if (!File.Exists(localPath))
            return true;

        if (TryGetVersionNumber(remote.Version, out Version remoteVersion) &&
            TryGetVersionNumber(localVersion, out Version localVersionNumber))
        {
            if (remoteVersion < localVersionNumber)
                return false;

            if (remoteVersion > localVersionNumber)
                return true;
        }

        if (!string.IsNullOrWhiteSpace(remote.Sha256))
            return !UpdateIntegrity.FixedTimeEqualsHex(localSha256 ?? "", remote.Sha256);

        return IsRemoteNewer(localVersion, remote.Version);
    }

    /// <summary>
    /// Checks in order: the sender executable in the directory, then the service executable, then
    /// the running process name, then the directory name. If none decides, it falls back to the
    /// sender kind.
    /// </summary>
    private static string GetAppUpdateKind(string appDir)
    {
        string normalizedAppDir;
        try
        {
            normalizedAppDir = Path.GetFullPath(appDir ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            normalizedAppDir = appDir ?? "";
        }

        if (!string.IsNullOrWhiteSpace(normalizedAppDir) && File.Exists(Path.Combine(normalizedAppDir, SenderExecutableFileName)))
        {
            return SenderProcessName;
        }

        if (!string.IsNullOrWhiteSpace(normalizedAppDir) && File.Exists(Path.Combine(normalizedAppDir, "MyDeskViewerSvc.exe")))
        {
            return ServiceProcessName;
        }

        string exeName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
        if (exeName.Equals(SenderProcessName, StringComparison.OrdinalIgnoreCase))
            return SenderProcessName;

        if (exeName.Equals(ServiceProcessName, StringComparison.OrdinalIgnoreCase))
            return ServiceProcessName;

        string directoryName = "";
        try
        {
            directoryName = new DirectoryInfo(normalizedAppDir).Name;
        }
        catch
        {
        }

        if (directoryName.Equals(ServiceProcessName, StringComparison.OrdinalIgnoreCase))
            return ServiceProcessName;

        return SenderProcessName;
    }

    /// <summary>
    /// Rejects unsupported or forbidden names first. Entries of kind "app" may only be .dll files.
    /// Entries of this installation's kind must be its own project files. Project files catalogued
    /// under the service kind are also allowed for any installation. Example: "app" with a .exe is
    /// rejected.
    /// </summary>
    private static bool IsRemoteAllowedForKind(eViewRemoteUpdateFile remote, string appKind)
    {
        string remoteKind = (remote.Kind ?? "").Trim();
        string fileName = Path.GetFileName(remote.FileName ?? "");

        if (!IsSupportedFileName(fileName))
            return false;

        // app manifest may contain only shared DLL files.
        if (remoteKind.Equals("app", StringComparison.OrdinalIgnoreCase))
            return IsSharedFile(fileName);

        if (remoteKind.Equals(appKind, StringComparison.OrdinalIgnoreCase))
            return IsProjectFileForKind(fileName, appKind);

        // Project files catalogued under the service kind are permitted for every installation.
        if (remoteKind.Equals(ServiceProcessName, StringComparison.OrdinalIgnoreCase) &&
            IsProjectFileForKind(fileName, ServiceProcessName))
            return true;

        return false;
    }

    /// <summary>
    /// Matches when the base name equals the kind or starts with the kind followed by a dot.
    /// Example for kind K: K.exe and K.Core.dll match, KExtra.dll does not.
    /// </summary>
    private static bool IsProjectFileForKind(string fileName, string appKind)
    {
        string baseName = Path.GetFileNameWithoutExtension(fileName);
        appKind = (appKind ?? "").Trim();

        if (string.IsNullOrWhiteSpace(baseName) || string.IsNullOrWhiteSpace(appKind))
            return false;

        return baseName.Equals(appKind, StringComparison.OrdinalIgnoreCase) ||
               baseName.StartsWith(appKind + ".", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSharedFile(string fileName)
    {
        fileName = Path.GetFileName(fileName);

        return !string.IsNullOrWhiteSpace(fileName) &&
               fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only .exe, .dll, .json and .config files that pass the forbidden-name check are supported.
    /// </summary>
    private static bool IsSupportedFileName(string fileName)
    {
        fileName = Path.GetFileName(fileName);

        if (IsForbiddenFileName(fileName))
            return false;

        string ext = Path.GetExtension(fileName).ToLowerInvariant();

        return ext == ".exe" ||
               ext == ".dll" ||
               ext == ".json" ||
               ext == ".config";
    }

    /// <summary>
    /// Empty names, names containing the listed markers, temporary, backup, debug-symbol, XML-doc
    /// and shortcut files, and two build-output JSON names are always refused. Such files are
    /// therefore never installed and never on the cleanup allow list.
    /// </summary>
    private static bool IsForbiddenFileName(string fileName)
    {
        fileName = Path.GetFileName(fileName);

        if (string.IsNullOrWhiteSpace(fileName))
            return true;

        if (fileName.Contains("BROKN", StringComparison.OrdinalIgnoreCase))
            return true;

        if (fileName.Contains("BROKEN", StringComparison.OrdinalIgnoreCase))
            return true;

        if (fileName.Contains(".new.", StringComparison.OrdinalIgnoreCase))
            return true;

        if (fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            return true;

        if (fileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
            return true;

        if (fileName.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase))
            return true;

        if (fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            return true;

        if (fileName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            return true;

        if (fileName.Equals("project.assets.json", StringComparison.OrdinalIgnoreCase))
            return true;

        if (fileName.EndsWith(".dgspec.json", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Deletes each top-level file whose name is not allowed, then each empty top-level folder.
    /// Subfolders with content and nested files are left alone. A failure on one entry is counted
    /// as an error and the loop continues.
    /// </summary>
    private static async Task<eViewCleanupResult> CleanupUnrelatedLocalFilesAsync(
        string appDir,
        IEnumerable<eViewRemoteUpdateFile> allowedRemoteFiles,
        string appKind,
        string source,
        eViewUpdateCallbacks? callbacks,
        CancellationToken cancellationToken)
    {
        var result = new eViewCleanupResult();

        if (string.IsNullOrWhiteSpace(appDir) || !Directory.Exists(appDir))
            return result;

        string fullAppDir = Path.GetFullPath(appDir)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // The allowed set is the manifest names plus the installer file, or the two fallback
        // installer names.
        var allowedNames = BuildAllowedLocalFileNames(allowedRemoteFiles, appKind, fullAppDir);

        if (allowedNames.Count == 0)
        {
            await LogAsync(callbacks, source,
                "Cleanup skipped because allowed file list is empty.");
            return result;
        }

        foreach (string filePath in Directory.GetFiles(fullAppDir, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();

            string fileName = Path.GetFileName(filePath);

            if (allowedNames.Contains(fileName))
            {
                result.KeptCount++;
                continue;
            }

            try
            {
                FileInfo info = new FileInfo(filePath);
                // The hash is taken only for the log line, which prints its first 8 characters.
                string sha256 = info.Exists ? GetFileSha256(filePath) : "";

                await LogAsync(callbacks, source,
                    $"Cleanup deleting unrelated file: {fileName}, size={info.Length}, md5={ShortHash(sha256)}");

                File.Delete(filePath);

                // File.Delete does not throw for a missing file, so the file is checked again to
                // count a delete that did not take effect.
                if (File.Exists(filePath))
                {
                    result.ErrorCount++;
                    await LogAsync(callbacks, source,
                        "Cleanup delete failed, file still exists: " + fileName);
                }
                else
                {
                    result.DeletedCount++;
                }
            }
            catch (Exception ex)
            {
                result.ErrorCount++;
                await LogAsync(callbacks, source,
                    "Cleanup delete error for " + fileName + ": " + ex.Message);
            }
        }

        // Cleanup for subdirectories in app folder root only.
        foreach (string dirPath in Directory.GetDirectories(fullAppDir, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();

            string dirName = Path.GetFileName(dirPath);

            try
            {
                // No manifest names a folder, so a folder that holds anything (logs, resources,
                // user data) is kept; only empty ones are removed.
                if (Directory.EnumerateFileSystemEntries(dirPath).Any())
                {
                    result.KeptCount++;
                    continue;
                }

                await LogAsync(callbacks, source,
                    "Cleanup deleting unrelated directory: " + dirName);

                // Non-recursive delete. If something appeared since the check, it throws and is
                // counted as an error.
                Directory.Delete(dirPath);
                result.DeletedCount++;
            }
            catch (Exception ex)
            {
                result.ErrorCount++;
                await LogAsync(callbacks, source,
                    "Cleanup directory error for " + dirName + ": " + ex.Message);
            }
        }

        return result;
    }

    /// <summary>
    /// Case-insensitive, so a local file differing only in case from a manifest name is kept.
    /// </summary>
    private static HashSet<string> BuildAllowedLocalFileNames(
        IEnumerable<eViewRemoteUpdateFile> allowedRemoteFiles,
        string appKind,
        string appDir)
    {
        var allowedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var remote in allowedRemoteFiles)
        {
            if (!IsRemoteAllowedForKind(remote, appKind))
                continue;

            string fileName = Path.GetFileName(remote.FileName ?? "");
            if (!string.IsNullOrWhiteSpace(fileName))
                allowedNames.Add(fileName);
        }

        AddInstalledMaintenanceFile(allowedNames, appDir);
        return allowedNames;
    }

    /// <summary>
    /// Keeps the registered installer when its path lies inside the app directory. The trailing
    /// separator stops C:\App2 from matching C:\App. If the value is missing, outside the directory
    /// or unreadable, the two fixed installer names are kept instead.
    /// </summary>
    private static void AddInstalledMaintenanceFile(HashSet<string> allowedNames, string appDir)
    {
        bool maintenanceFileAllowed = false;
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(InstallRegistrySubKey, false);
            string installerPath = Convert.ToString(key?.GetValue("InstallerPath"), System.Globalization.CultureInfo.InvariantCulture) ?? "";
            if (!string.IsNullOrWhiteSpace(installerPath))
            {
                string appDirWithSeparator = Path.GetFullPath(appDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string installerFullPath = Path.GetFullPath(installerPath.Trim());
                if (installerFullPath.StartsWith(appDirWithSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    string installerFileName = Path.GetFileName(installerFullPath);
                    if (!string.IsNullOrWhiteSpace(installerFileName))
                    {
                        allowedNames.Add(installerFileName);
                        maintenanceFileAllowed = true;
                    }
                }
            }
        }
        catch
        {
        }

        if (!maintenanceFileAllowed)
        {
            // Last-resort compatibility with older installs whose registry marker may be absent.
            allowedNames.Add("MyDeskViewerIns.exe");
            allowedNames.Add("MyDeskViewerOffline.exe");
        }
    }


    /// <summary>
    /// Collects name, size and hash for every top-level file. Files that cannot be read are left
    /// out instead of failing the update.
    /// </summary>
    private static List<eViewLocalFileState> BuildLocalFileSnapshot(string appDir)
    {
        var result = new List<eViewLocalFileState>();

        if (!Directory.Exists(appDir))
        {
            return result;
        }

        foreach (string filePath in Directory.GetFiles(appDir, "*", SearchOption.TopDirectoryOnly))
        {
            try
            {
                FileInfo info = new FileInfo(filePath);

                result.Add(new eViewLocalFileState
                {
                    FileName = info.Name,
                    SizeBytes = info.Length,
                    Sha256 = GetFileSha256(filePath)
                });
            }
            catch
            {
                // Locked or protected local files should not break the whole update flow.
            }
        }

        return result;
    }

    private static string GetLocalFileVersion(string filePath)
    {
        try
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(filePath);

            if (!string.IsNullOrWhiteSpace(info.FileVersion))
            {
                return info.FileVersion.Trim();
            }

            if (!string.IsNullOrWhiteSpace(info.ProductVersion))
            {
                return info.ProductVersion.Trim();
            }
        }
        catch
        {
        }

        try
        {
            AssemblyName asm = AssemblyName.GetAssemblyName(filePath);

            if (asm.Version != null)
            {
                return asm.Version.ToString();
            }
        }
        catch
        {
        }

        return "0.0.0.0";
    }



    /// <summary>
    /// Picks the release version of a channel: first the kind's main .exe entry of that type, then
    /// the manifest's BetaVersion or NormalVersion field, then the first non-empty version of any
    /// file of that type, else an empty string.
    /// </summary>
    private static string ResolveManifestReleaseVersion(EViewApiUpdateManifestResponse manifest, string appKind, int updateType)
    {
        updateType = eViewUpdatePreference.Normalize(updateType);
        string normalizedKind = (appKind ?? "").Trim();
        string expectedExe = normalizedKind.Length == 0 ? "" : normalizedKind + ".exe";

        var primaryFile = manifest.Files.FirstOrDefault(x =>
            eViewUpdatePreference.Normalize(x.UpdateType) == updateType &&
            string.Equals((x.AppKind ?? "").Trim(), normalizedKind, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Path.GetFileName(x.FileName ?? ""), expectedExe, StringComparison.OrdinalIgnoreCase));

        if (primaryFile != null && !string.IsNullOrWhiteSpace(primaryFile.Version))
        {
            return primaryFile.Version.Trim();
        }

        string manifestVersion = updateType == eViewUpdatePreference.Beta
            ? manifest.BetaVersion
            : manifest.NormalVersion;
        if (!string.IsNullOrWhiteSpace(manifestVersion))
        {
            return manifestVersion.Trim();
        }

        return manifest.Files
            .Where(x => eViewUpdatePreference.Normalize(x.UpdateType) == updateType)
            .Select(x => (x.Version ?? "").Trim())
            .FirstOrDefault(x => x.Length > 0) ?? "";
    }

    /// <summary>
    /// Example: 2.1 against 2.0 is true and 2.0 against 2.0 is false. An unparseable candidate is
    /// never newer, while an unparseable reference makes any parseable candidate newer.
    /// </summary>
    private static bool IsStrictlyNewerVersion(string candidateVersion, string referenceVersion)
    {
        if (!TryGetVersionNumber(candidateVersion, out Version candidate))
        {
            return false;
        }
        if (!TryGetVersionNumber(referenceVersion, out Version reference))
        {
            // If the reference version cannot be parsed, treat the candidate as newer.
            return true;
        }
        return candidate > reference;
    }

    /// <summary>
    /// When both versions parse, only a higher remote counts. Otherwise any case-insensitive
    /// difference in the text counts as newer, and "missing" against "1.0" gives true.
    /// </summary>
    private static bool IsRemoteNewer(string localVersion, string remoteVersion)
    {
        if (TryGetVersionNumber(remoteVersion, out Version remote) && TryGetVersionNumber(localVersion, out Version local))
        {
            return remote > local;
        }

        return !string.Equals(localVersion ?? "", remoteVersion ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wraps eViewVersion.TryParseComparable. On false the out value is null, so callers use it
    /// only after a true result.
    /// </summary>
    private static bool TryGetVersionNumber(string text, out Version version)
    {
        if (eViewVersion.TryParseComparable(text, out Version parsed))
        {
            version = parsed;
            return true;
        }

        version = null!;
        return false;
    }

    /// <summary>
    /// Returns 64 lowercase hex characters, or an empty string when the file cannot be opened or
    /// read.
    /// </summary>
    private static string GetFileSha256(string filePath)
    {
        try
        {
            using FileStream stream = File.OpenRead(filePath);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Same lowercase hex SHA-256, computed over a byte array.
    /// </summary>
    private static string GetBytesSha256(byte[] data)
    {
        try
        {
            return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns at most the first 8 characters for log lines. Example: a full 64-character hash
    /// prints as its first 8; empty input gives an empty string.
    /// </summary>
    private static string ShortHash(string hash)
    {
        if (string.IsNullOrWhiteSpace(hash))
            return "";

        hash = hash.Trim();

        if (hash.Length > 8)
            return hash.Substring(0, 8);

        return hash;
    }

    /// <summary>
    /// Null or blank input becomes "unknown". Carriage returns and line feeds become spaces, so
    /// "svc\nmain" becomes "svc main" and each log entry stays on one line.
    /// </summary>
    private static string NormalizeSource(string source)
    {
        source = (source ?? "").Trim();

        if (!string.IsNullOrWhiteSpace(source))
            return source.Replace("\r", " ").Replace("\n", " ");

        return "unknown";
    }

    /// <summary>
    /// Always writes to elog first, then forwards the text to the caller's log callback if one is
    /// set. An exception from the callback is swallowed.
    /// </summary>
    private static async Task LogAsync(eViewUpdateCallbacks? callbacks, string source, string text)
    {
        await global::elmetix.elog.log(ElogPrefix, source, text, false, "LogAsync");

        if (callbacks?.LogAsync == null) return;

        try
        {
            await callbacks.LogAsync(text);
        }
        catch
        {
        }
    }

    /// <summary>
    /// This and the other Notify helpers swallow callback exceptions, so a failing UI handler never
    /// aborts an update.
    /// </summary>
    private static void NotifySummary(eViewUpdateCallbacks? callbacks, string text)
    {
        try
        {
            callbacks?.SummaryChanged?.Invoke(text);
        }
        catch
        {
        }
    }

    private static void NotifyFilesLoaded(eViewUpdateCallbacks? callbacks, IReadOnlyList<eViewUpdateFileState> files)
    {
        try
        {
            callbacks?.FilesLoaded?.Invoke(files);
        }
        catch
        {
        }
    }

    private static void NotifyFileProgress(eViewUpdateCallbacks? callbacks, eViewUpdateFileProgress progress)
    {
        try
        {
            callbacks?.FileProgressChanged?.Invoke(progress);
        }
        catch
        {
        }
    }

    private static void NotifyTotalProgress(eViewUpdateCallbacks? callbacks, int done, int total)
    {
        try
        {
            callbacks?.TotalProgressChanged?.Invoke(done, total);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sha256 carries the manifest's SHA-256 hex, and the signature check and download use that value.
    /// </summary>
    private sealed class eViewRemoteUpdateFile
    {
        /// <summary>
        /// Download key passed to the API client when staging.
        /// </summary>
        public long Id { get; init; }
        /// <summary>
        /// Defaults to "app", the kind that may carry only shared .dll files.
        /// </summary>
        public string Kind { get; init; } = "app";
        public string FileName { get; init; } = "";
        public string Version { get; init; } = "0.0.0.0";
        public string Sha256 { get; init; } = "";
        public string Signature { get; init; } = "";
        /// <summary>
        /// Compared with the selected type before the signature check, so entries of the other
        /// channel never get that far.
        /// </summary>
        public int UpdateType { get; init; }
        /// <summary>
        /// Covered by the signature and used to weight download progress, counted as at least 1.
        /// </summary>
        public long SizeBytes { get; init; }
    }

    /// <summary>
    /// KeptCount counts both allowed files and non-empty folders that were left in place.
    /// </summary>
    private sealed class eViewCleanupResult
    {
        public int DeletedCount { get; set; }
        public int KeptCount { get; set; }
        public int ErrorCount { get; set; }
    }

    /// <summary>
    /// One entry of the initial local snapshot: a file's name, size and SHA-256 hex.
    /// </summary>
    private sealed class eViewLocalFileState
    {
        public string FileName { get; init; } = "";
        public long SizeBytes { get; init; }
        public string Sha256 { get; init; } = "";
    }
}
