/*
 * Tests the core library against the same stub host: the update manager's check, verify and stage
 * run, the feed filters for file kind, channel and .NET runtime, the update-marker guard, API
 * error mapping and the native screen-capture fallback chain. UpdateAsync runs one update check
 * into a given app directory and collects the file states reported through FilesLoaded.
 * WithFeedAsync copies the stub's update feed under its lock, lets a test change it and restores
 * it even when the test fails, so feed changes do not reach other tests. The capture test switches
 * failures on in the native capture library through SetFailures and resets them at the end.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using eViewStub;
using pl.elmetix.eViewCore;
using Xunit;

namespace MyDeskViewer.Tests;

/// <summary>The core library's jobs: the account API client, updates, the marker guard and capture.</summary>
public class CoreJobsTests
{
    /// <summary>
    /// Runs one check-and-apply with zero delay and "tests" as the second argument. It returns the
    /// result together with each file state that FilesLoaded reported.
    /// </summary>
    private static async Task<(eViewUpdateResult Result, List<eViewUpdateFileState> Files)> UpdateAsync(string appDir, int type = eViewUpdatePreference.Normal)
    {
        _ = Stub.Host;
        var files = new List<eViewUpdateFileState>();
        var result = await eViewUpdateManager.CheckAndApplyAsync(appDir, "tests", type, TimeSpan.Zero, new eViewUpdateCallbacks { FilesLoaded = f => files.AddRange(f) });
        return (result, files);
    }

    /// <summary>
    /// A fresh directory per call, named with a GUID, so runs never see each other's files.
    /// </summary>
    private static string ScratchDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "eview-app-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs a test against a changed feed and puts the seeded feed back afterwards.</summary>
    private static async Task WithFeedAsync(Action<StubState> change, Func<Task> test)
    {
        StubState state = Stub.Host.State;
        List<StubUpdateFile> saved;
        // The copy is taken under state.Sync, the same lock held while restoring.
        lock (state.Sync)
            saved = state.UpdateFiles.ToList();
        try
        {
            change(state);
            await test();
        }
        finally
        {
            lock (state.Sync)
            {
                // The list is cleared and refilled in place, so the state keeps the same list
                // object.
                state.UpdateFiles.Clear();
                state.UpdateFiles.AddRange(saved);
            }
        }
    }

    [Fact]
    public async Task UpdateStagesSignedFilesThenCompletesOnceInstalled()
    {
        string appDir = ScratchDir();
        // old-notes.txt is not in the feed, so the update deletes it. The logs folder and its file
        // must survive.
        File.WriteAllText(Path.Combine(appDir, "old-notes.txt"), "unrelated");
        Directory.CreateDirectory(Path.Combine(appDir, "Languages"));
        Directory.CreateDirectory(Path.Combine(appDir, "logs"));
        File.WriteAllText(Path.Combine(appDir, "logs", "app.log"), "kept");

        var (result, files) = await UpdateAsync(appDir);

        Assert.Equal(eViewUpdateStatus.ApplyStarted, result.Status);
        // Against the seeded feed, three files are staged for update and two deletions are
        // counted.
        Assert.Equal(3, result.UpdatedCount);
        Assert.Equal(2, result.DeletedCount);
        // A file whose signature does not verify is dropped before it is reported.
        Assert.DoesNotContain(files, f => f.FileName == "MyDeskViewer.Tools.dll"); // tampered signature
        string script = File.ReadAllText(result.ApplyScriptPath);
        string exe = Path.Combine(appDir, "MyDeskViewer.exe");
        // The apply script moves each staged .MyDeskViewerUpd.tmp file over its target.
        Assert.Contains($"move /y \"{exe}.MyDeskViewerUpd.tmp\" \"{exe}\"", script);
        // EVIEW_CMD_LOG records launched commands, so finding the script path there shows the
        // script was started.
        Assert.Contains(result.ApplyScriptPath, File.ReadAllText(Environment.GetEnvironmentVariable("EVIEW_CMD_LOG")!));
        Assert.False(File.Exists(Path.Combine(appDir, "old-notes.txt")));
        Assert.True(File.Exists(Path.Combine(appDir, "logs", "app.log")));
        // The script's directory is readable, writable and executable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(Path.GetDirectoryName(result.ApplyScriptPath)!));

        // Renaming the staged files acts as the installer, and the next check then finds every
        // file current.
        foreach (string staged in Directory.GetFiles(appDir, "*.MyDeskViewerUpd.tmp"))
            File.Move(staged, staged[..^".MyDeskViewerUpd.tmp".Length]);
        File.WriteAllText(Path.Combine(appDir, "MyDeskViewerIns.exe"), "installer");
        (result, _) = await UpdateAsync(appDir);
        Assert.Equal(eViewUpdateStatus.Completed, result.Status);
        // The second run skips all three files and updates or deletes nothing. MyDeskViewerIns.exe
        // is not removed.
        Assert.Equal((3, 0, 0), (result.SkippedCount, result.UpdatedCount, result.DeletedCount));
        Assert.True(File.Exists(Path.Combine(appDir, "MyDeskViewerIns.exe")));

        // Cancelled once the marker is written: the run says so and leaves the marker closed.
        using var cts = new CancellationTokenSource();
        // Cancels as soon as the log reports that the marker was written.
        var callbacks = new eViewUpdateCallbacks { LogAsync = text => { if (text.StartsWith("Update marker written")) cts.Cancel(); return Task.CompletedTask; } };
        result = await eViewUpdateManager.CheckAndApplyAsync(appDir, "tests", 0, TimeSpan.Zero, callbacks, cts.Token);
        Assert.Equal(eViewUpdateStatus.Cancelled, result.Status);
        // Opening the marker with FileShare.None succeeds only if the cancelled run left no handle
        // open on it.
        using (new FileStream(eViewUpdateManager.GetMarkerPath(0), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
    }

    [Fact]
    public async Task RemoteFilesAreFilteredByKindAndForbiddenNames()
    {
        await WithFeedAsync(state =>
        {
            // Of the six entries added, only MyDeskViewerSvc.Core.dll, of kind MyDeskViewerSvc,
            // joins the three seeded files.
            state.AddUpdateFile(20, "app", "Other.exe", 0, "net8", [1], false);
            state.AddUpdateFile(21, "MyDeskViewer", "MyDeskViewer.pdb", 0, "net8", [2], false);
            state.AddUpdateFile(22, "MyDeskViewer", "MyDeskViewerSvc.exe", 0, "net8", [3], false);
            state.AddUpdateFile(23, "MyDeskViewerSvc", "MyDeskViewerSvc.Core.dll", 0, "net8", [4], false);
            state.AddUpdateFile(24, "MyDeskViewer", "MyDeskViewer.new.dll", 0, "net8", [5], false);
            state.AddUpdateFile(25, "MyDeskViewer", "MyDeskViewer.Plugin.dll", 1, "net8", [6], false);
        }, async () =>
        {
            var (_, files) = await UpdateAsync(ScratchDir());
            Assert.Equal(["eViewShared.dll", "MyDeskViewer.Core.dll", "MyDeskViewer.exe", "MyDeskViewerSvc.Core.dll"],
                files.Select(f => f.FileName).Order(StringComparer.OrdinalIgnoreCase).ToArray());
        });
    }

    [Fact]
    public async Task BetaChannelYieldsToANewerNormalRelease()
    {
        var (_, betaFiles) = await UpdateAsync(ScratchDir(), eViewUpdatePreference.Beta);
        // On the beta channel a single file is reported, and its RemoteMd5 equals the Sha256 of
        // feed entry 5.
        Assert.Equal(Stub.Host.State.UpdateFiles.Single(f => f.Dto.Id == 5).Dto.Sha256, betaFiles.Single().RemoteMd5);

        await WithFeedAsync(state =>
        {
            state.AddUpdateFile(5, "MyDeskViewer", "MyDeskViewer.exe", 1, "net8", Encoding.UTF8.GetBytes("beta 25.1210"), false, "25.1210");
            // The normal release 26.0105 is newer than the beta 25.1210, so a Beta check takes the
            // normal file, and the script records installedUpdateType 0.
            state.AddUpdateFile(1, "MyDeskViewer", "MyDeskViewer.exe", 0, "net8", Encoding.UTF8.GetBytes("normal 26.0105"), false, "26.0105");
        }, async () =>
        {
            var (result, files) = await UpdateAsync(ScratchDir(), eViewUpdatePreference.Beta);
            Assert.Equal(eViewUpdateStatus.ApplyStarted, result.Status);
            Assert.Contains(files, f => f.FileName == "MyDeskViewer.exe" && f.RemoteVersion == "26.0105");
            Assert.Contains("\"installedUpdateType\":0", File.ReadAllText(result.ApplyScriptPath));
        });
    }

    [Fact]
    public async Task Net9FeedIsUsedOnlyWhenTheServerConfirmsIt()
    {
        string root = ScratchDir();
        // An empty runtime folder under DOTNET_ROOT is enough for Refresh to report the .NET 9
        // desktop runtime.
        Directory.CreateDirectory(Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App", "9.0.4"));
        Environment.SetEnvironmentVariable("DOTNET_ROOT", root);
        try
        {
            Assert.True(eViewDotNetRuntime.Refresh().Net9DesktopRuntimeAvailable);
            var (_, net9Files) = await UpdateAsync(ScratchDir());
            // With .NET 9 present, only the net9 entry, the exe, is reported.
            Assert.Equal(["MyDeskViewer.exe"], net9Files.Select(f => f.FileName).ToArray());

            // Without net9 entries, the check falls back to the three-file feed.
            await WithFeedAsync(state => state.UpdateFiles.RemoveAll(f => f.Platform == "net9"), async () =>
            {
                var (_, files) = await UpdateAsync(ScratchDir());
                Assert.Equal(3, files.Count);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("DOTNET_ROOT", null);
        }
        // Refresh reads the environment again, so clearing DOTNET_ROOT removes the runtime.
        Assert.False(eViewDotNetRuntime.Refresh().Net9DesktopRuntimeAvailable);
    }

    [Fact]
    public async Task ShaMismatchAbortsBeforeAnyScript()
    {
        await WithFeedAsync(state =>
        {
            StubUpdateFile signed = state.UpdateFiles.Single(f => f.Dto.Id == 2);
            state.UpdateFiles.Remove(signed);
            // Entry 2 keeps its DTO and recorded hash, but its content changes. The downloaded
            // bytes then no longer match that hash.
            state.UpdateFiles.Add(new StubUpdateFile { Dto = signed.Dto, Platform = signed.Platform, Content = Encoding.UTF8.GetBytes("swapped on the way") });
        }, async () =>
        {
            var (result, _) = await UpdateAsync(ScratchDir());
            Assert.Equal(eViewUpdateStatus.Failed, result.Status);
            Assert.Contains("SHA-256 mismatch", result.Message);
            // The failure comes before any apply script is written, so the path is empty.
            Assert.Equal("", result.ApplyScriptPath);
        });
    }

    [Fact]
    public async Task MarkerGuardRemovesOnlyMarkersOlderThanTheFeed()
    {
        _ = Stub.Host;
        // Marker paths are per update type: 0 for normal and 1 for beta.
        string marker = eViewUpdateManager.GetMarkerPath(0), aside = marker + ".before-tests", beta = eViewUpdateManager.GetMarkerPath(1);
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        if (File.Exists(marker))
            File.Move(marker, aside, true); // the machine's own marker is put back afterwards
        try
        {
            File.WriteAllText(marker, "old");
            // The marker is made two hours old, older than the feed's generation, so the guard
            // deletes it and returns true.
            File.SetLastWriteTimeUtc(marker, DateTime.UtcNow.AddHours(-2));
            Assert.True(await eViewUpdateMarkerGuard.ClearIfRemoteGenerationIsNewerAsync("tests"));
            Assert.False(File.Exists(marker));

            // A marker just written is newer than the feed, so it stays and the guard returns
            // false.
            File.WriteAllText(marker, "fresh");
            Assert.False(await eViewUpdateMarkerGuard.ClearIfRemoteGenerationIsNewerAsync("tests"));
            Assert.True(File.Exists(marker));

            // A beta marker newer than the beta feed stays, although the normal feed is newer.
            File.WriteAllText(beta, "beta");
            File.SetLastWriteTimeUtc(beta, DateTime.UtcNow.AddHours(-1));
            // The beta feed is dated two hours back, while the beta marker is one hour old, so the
            // marker is the newer of the two.
            Stub.Host.State.GenerationUtc[1] = DateTime.UtcNow.AddHours(-2);
            Assert.False(await eViewUpdateMarkerGuard.ClearIfRemoteGenerationIsNewerAsync("tests", 1));
            Assert.True(File.Exists(beta));
        }
        finally
        {
            // Puts the beta generation back to equal the normal one.
            Stub.Host.State.GenerationUtc[1] = Stub.Host.State.GenerationUtc[0];
            File.Delete(beta);
            File.Delete(marker);
            if (File.Exists(aside))
                File.Move(aside, marker);
        }
    }

    [Fact]
    public async Task ApiErrorsCarryStatusAndServerCode()
    {
        _ = Stub.Host;
        // A client with no session, used for both refusals below.
        using var anonymous = new api();
        var wrong = await Assert.ThrowsAsync<EViewApiException>(() => anonymous.LoginWithPasswordAsync("ann@example.com", "nope", default));
        // The exception carries both the HTTP status and the server's error code.
        Assert.Equal((HttpStatusCode.Unauthorized, "invalid_credentials"), (wrong.StatusCode, wrong.Code));
        var noSession = await Assert.ThrowsAsync<EViewApiException>(() => anonymous.GetBootstrapAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, noSession.StatusCode);

        Environment.SetEnvironmentVariable(api.BaseUrlVariable, null);
        try
        {
            // With the base URL variable cleared, the constructor throws, and the message names
            // the variable.
            Assert.Contains(api.BaseUrlVariable, Assert.Throws<InvalidOperationException>(() => new api()).Message);
        }
        finally
        {
            // Stub.Host is read again so the base URL variable cleared above is in place for later
            // tests.
            _ = Stub.Host;
        }
    }

    [DllImport(ScreenCaptureService.DllPath, EntryPoint = "eviewdx_stub_set_failures")]
    private static extern void SetFailures([MarshalAs(UnmanagedType.LPUTF8Str)] string list);

    [Fact]
    public void CaptureReturnsFramesAndFallsBackInOrder()
    {
        try
        {
            using var capture = new ScreenCaptureService();
            SetFailures("");
            Assert.True(capture.CaptureStreamingPacket());
            // With no failures, the first stage tried produces an eco frame.
            Assert.Equal(ScreenCapturePacketKind.EcoDxFrame, capture.LastPacketKind);
            Assert.Equal(0x45, capture.GetLastCaptureData()[0]);

            SetFailures("eco");
            Assert.True(capture.CaptureStreamingPacket());
            Assert.Equal(ScreenCapturePacketKind.DxFullFrame, capture.LastPacketKind);
            // The DX full frame starts with the JPEG start-of-image marker.
            Assert.Equal([0xFF, 0xD8], capture.GetLastCaptureData()[..2]);

            SetFailures("eco,dx");
            Assert.True(capture.CaptureStreamingPacket());
            // With eco and dx failing, capture falls back to GDI.
            Assert.Equal(ScreenCapturePacketKind.GdiFullFrame, capture.LastPacketKind);

            SetFailures("eco,securedesktop");
            Assert.True(capture.CaptureStreamingPacket());
            // With eco and securedesktop failing, the result is a magnification frame even though
            // dx is not listed.
            Assert.Equal(ScreenCapturePacketKind.MagnificationFullFrame, capture.LastPacketKind);

            SetFailures("eco,dx,gdi,mag");
            // When all four stages fail, the call returns false with kind Error, and LastError
            // holds the magnification stage's message.
            Assert.False(capture.CaptureStreamingPacket());
            Assert.Equal(ScreenCapturePacketKind.Error, capture.LastPacketKind);
            Assert.Equal("mag capture failed (stand-in)", capture.LastError);

            SetFailures("init,gdi,mag");
            // ResetNative makes the init failure take effect. Capture still returns a secure frame
            // while the service stays uninitialised, and a DX JPEG fails with no output.
            capture.ResetNative();
            Assert.True(capture.CaptureStreamingPacket());
            Assert.Equal(ScreenCapturePacketKind.SecureFullFrame, capture.LastPacketKind);
            Assert.False(capture.IsInitialized);
            Assert.False(capture.CaptureDxFullJpeg(50));
            Assert.Equal("No DXGI output available (stand-in)", capture.LastError);

            SetFailures("");
            Assert.False(capture.SelectOutputDevice("\\\\.\\DISPLAY7"));
            // An unknown output device is refused, and its name is given in LastError.
            Assert.Equal("Unknown output device: \\\\.\\DISPLAY7", capture.LastError);
            Assert.True(capture.SelectOutputDevice("\\\\.\\DISPLAY2"));
            Assert.True(capture.CaptureDxFullJpeg(200));
            // LastNativeCopyBytes matches the size of the last captured data.
            Assert.Equal(capture.GetLastCaptureData().Length, ScreenCaptureService.LastNativeCopyBytes);
        }
        finally
        {
            // The failure list is kept in the native library, so it is cleared even when an
            // assertion fails.
            SetFailures("");
        }
    }
}
