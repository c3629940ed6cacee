namespace pl.elmetix.eViewCore;

public enum eViewUpdateStatus
{
    /// <summary>
    /// Failed is 0, so an unset Status or default(eViewUpdateStatus) reads as Failed.
    /// </summary>
    Failed,
    Skipped,
    Cancelled,
    NoRemoteFiles,
    Completed,
    ApplyStarted
}

public enum eViewUpdateProgressKind
{
    /// <summary>
    /// UpdateNeeded is 0, so it is the Kind of any progress entry that never sets one.
    /// </summary>
    UpdateNeeded,
    Skipped,
    Success
}

public sealed class eViewUpdateResult
{
    public eViewUpdateStatus Status { get; init; }
    public string Message { get; init; } = "";
    public int CheckedCount { get; init; }
    public int UpdatedCount { get; init; }
    public int SkippedCount { get; init; }
    public int DeletedCount { get; init; }
    public int ErrorCount { get; init; }
    public string ApplyScriptPath { get; init; } = "";
}

/// <summary>
/// Optional hooks of an update run; each one may be left null.
/// </summary>
public sealed class eViewUpdateCallbacks
{
    public Func<string, Task>? LogAsync { get; init; }
    public Action<string>? SummaryChanged { get; init; }
    public Action<IReadOnlyList<eViewUpdateFileState>>? FilesLoaded { get; init; }
    public Action<eViewUpdateFileProgress>? FileProgressChanged { get; init; }
    public Action<int, int>? TotalProgressChanged { get; init; }
    public Func<int, Task>? BeforeApplyAsync { get; init; }
}

public sealed class eViewUpdateFileState
{
    public string FileName { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string LocalVersion { get; init; } = "";
    public string RemoteVersion { get; init; } = "";
    public string LocalMd5 { get; init; } = "";
    public string RemoteMd5 { get; init; } = "";
}

public sealed class eViewUpdateFileProgress
{
    public string FileName { get; init; } = "";
    public string Status { get; init; } = "";
    public int Progress { get; init; }
    public eViewUpdateProgressKind Kind { get; init; }
}
