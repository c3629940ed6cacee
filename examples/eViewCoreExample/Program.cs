// The core library's calls that the Linux client does not make itself, as a Windows program makes
// them: eViewCoreExample update|marker|capture|helpers [args]. EVIEW_API_URL points at the API.
using pl.elmetix.eViewCore;

// With no argument, and for any unknown command, the default branch runs the helper calls.
string command = args.FirstOrDefault() ?? "helpers";
switch (command)
{
    case "update":
    {
        // update <appDir> [beta]
        string appDir = args.ElementAtOrDefault(1) ?? throw new ArgumentException("update needs an application folder (use a scratch folder).");
        // Only the exact word "beta" as the third argument picks the beta channel; anything else,
        // or nothing, picks Normal.
        int type = args.ElementAtOrDefault(2) == "beta" ? eViewUpdatePreference.Beta : eViewUpdatePreference.Normal;
        var callbacks = new eViewUpdateCallbacks
        {
            SummaryChanged = text => Console.WriteLine("  summary: " + text),
            FileProgressChanged = p => Console.WriteLine($"  file: {p.FileName} {p.Status} {p.Progress}% ({p.Kind})"),
        };
        // Zero marker age: every run checks, so the example can be repeated at once.
        eViewUpdateResult result = await eViewUpdateManager.CheckAndApplyAsync(appDir, "eViewCoreExample", type, TimeSpan.Zero, callbacks);
        Console.WriteLine($"Result: {result.Status}: {result.Message}");
        Console.WriteLine($"Checked {result.CheckedCount}, updated {result.UpdatedCount}, skipped {result.SkippedCount}, deleted {result.DeletedCount}, errors {result.ErrorCount}");
        if (result.Status == eViewUpdateStatus.ApplyStarted)
        {
            Console.WriteLine("Apply script: " + result.ApplyScriptPath);
            // No cmd.exe runs the script here; move the staged files into place as its move lines do.
            foreach (string staged in Directory.GetFiles(appDir, "*.MyDeskViewerUpd.tmp"))
            {
                // Strips the staging suffix to get the target name, e.g.
                // "app.dll.MyDeskViewerUpd.tmp" becomes "app.dll"; the move overwrites because the
                // target usually exists already.
                string target = staged[..^".MyDeskViewerUpd.tmp".Length];
                File.Move(staged, target, true);
                Console.WriteLine("  installed " + Path.GetFileName(target));
            }
        }
        // Runs whether or not anything was updated, so the registry sync can be tried on its own.
        Console.WriteLine("Installed-version sync (registry): " + eViewUpdateManager.TrySynchronizeInstalledVersion(appDir, "eViewCoreExample"));
        break;
    }
    case "marker":
    {
        // marker <ageMinutes>: a marker of that age, then the guard's check against the API's generation.
        double age = double.Parse(args.ElementAtOrDefault(1) ?? "60", System.Globalization.CultureInfo.InvariantCulture);
        // The marker goes where the update manager looks for it, so the guard below sees this
        // file.
        string path = eViewUpdateManager.GetMarkerPath(0);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "eViewCoreExample");
        // The age comes only from the UTC last-write time; the file's text is just a placeholder.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-age));
        bool removed = await eViewUpdateMarkerGuard.ClearIfRemoteGenerationIsNewerAsync("eViewCoreExample");
        Console.WriteLine($"Marker {age} min old: {(removed ? "removed" : "kept")}; exists now: {File.Exists(path)}");
        break;
    }
    case "capture":
    {
        using var capture = new ScreenCaptureService();
        bool initialized = capture.Initialize();
        // The error text is printed only when LastError is not empty.
        Console.WriteLine("Initialize: " + initialized + (capture.LastError.Length > 0 ? " (" + capture.LastError + ")" : ""));
        if (!initialized)
        {
            // A non-zero exit code lets a calling script see the failure; the break skips the
            // other capture calls, and the using still disposes the service.
            Environment.ExitCode = 1;
            break;
        }
        for (int i = 0; i < 2; i++)
            Console.WriteLine($"Streaming packet: {capture.CaptureStreamingPacket()} kind={capture.LastPacketKind} bytes={capture.GetLastCaptureData().Length} error='{capture.LastError}'");
        // From here on, the next streaming packet is taken without EcoDX, so both paths are shown.
        capture.useEcoDX = false;
        Console.WriteLine($"Without EcoDX: {capture.CaptureStreamingPacket()} kind={capture.LastPacketKind} bytes={capture.GetLastCaptureData().Length}");
        Console.WriteLine($"DX JPEG q60: {capture.CaptureDxFullJpeg(60)} kind={capture.LastPacketKind} bytes={capture.GetLastCaptureData().Length}, native copy {ScreenCaptureService.LastNativeCopyBytes} bytes");
        Console.WriteLine($"Static sizes: frame={ScreenCaptureService.GetLastFrameSize()} eco={ScreenCaptureService.GetLastEcoDxSize()} copy={ScreenCaptureService.GetLastFrameData().Length}");
        // In C# source, "\\\\.\\DISPLAY2" is the Windows device name \\.\DISPLAY2.
        Console.WriteLine($"Select \\\\.\\DISPLAY2: {capture.SelectOutputDevice("\\\\.\\DISPLAY2")}, then JPEG: {capture.CaptureDxFullJpeg(60)} bytes={capture.GetLastCaptureData().Length}");
        // Shows what SelectOutputDevice returns, and what LastError then holds, for a display that
        // may not be present.
        Console.WriteLine($"Select \\\\.\\DISPLAY9: {capture.SelectOutputDevice("\\\\.\\DISPLAY9")} error='{capture.LastError}'");
        capture.ResetNative();
        Console.WriteLine($"After reset: initialized={capture.IsInitialized} error='{capture.LastError}'");
        break;
    }
    default:
    {
        Console.WriteLine("Remote session active: " + eViewRemoteSessionState.IsAnyActive());
        Console.WriteLine($"Version 25.1201 vs 2025.11.25: {eViewVersion.Compare("25.1201", "2025.11.25")}; 25.1125.2121.NL.1 newer than 25.1125: {eViewVersion.IsNewer("25.1125.2121.NL.1", "25.1125")}");
        string encoded = ServerMessageProtocol.Encode(new ServerMessage { Type = ServerMessageProtocol.CleanTempRequest, Int1 = 1 });
        Console.WriteLine($"Server message: {encoded} -> {ServerMessageProtocol.TryDecode(encoded, out ServerMessage message)} {message.Type} {message.Int1}");
        byte[] action = RemoteAdminProtocol.CreateSystemActionPacket(RemoteSystemAction.CmdSys);
        RemoteAdminProtocol.TryReadSystemAction(action, 1, out RemoteSystemAction read);
        byte[] result = RemoteAdminProtocol.CreateSystemActionResultPacket(read, true, "OK");
        RemoteAdminProtocol.TryReadSystemActionResult(result, 1, out RemoteSystemAction done, out bool success, out string text);
        Console.WriteLine($"System action: {Convert.ToHexString(action)} -> {read}; result {Convert.ToHexString(result)} -> {done} {success} '{text}'");
        Console.WriteLine("Tools: " + string.Join(", ", RemoteAdminProtocol.GetToolActions().Select(a => a.Label)));
        break;
    }
}
