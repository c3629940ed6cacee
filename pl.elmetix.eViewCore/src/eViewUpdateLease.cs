/*
 * Holds an exclusive update lease on a marker file so that only one updater runs at a time. The
 * marker is opened read-write but shared for reading only, so a second updater cannot open it
 * while the first holds it. An attempt is refused if the file was written within recentAge.
 * Otherwise the lease writes a "start" record and keeps the stream open. A background heartbeat
 * rewrites the record every minute. Disposal stops the heartbeat, writes "finish" and closes the
 * file. Every outcome is logged to elog and, when given, to the caller's callback.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace pl.elmetix.eViewCore;

/// <summary>
/// Lease is set only on success. IsBusy is true for a lock conflict or an error. Both stay unset
/// when the marker is too recent, and Message says why.
/// </summary>
internal sealed class eViewUpdateLeaseAcquireResult
{
    public eViewUpdateLease? Lease { get; init; }
    public bool IsBusy { get; init; }
    public string Message { get; init; } = "";
}

internal sealed class eViewUpdateLease : IAsyncDisposable
{
    /// <summary>
    /// This open handle is what blocks other updaters, so it stays open for the whole lease.
    /// </summary>
    private readonly FileStream stream;
    private readonly string markerPath;
    private readonly string source;
    private readonly CancellationTokenSource heartbeatCts = new();
    private readonly Task heartbeatTask;
    /// <summary>
    /// A 0/1 flag switched with Interlocked.Exchange so that disposal runs only once.
    /// </summary>
    private int disposed;

    private eViewUpdateLease(FileStream stream, string markerPath, string source)
    {
        this.stream = stream;
        this.markerPath = markerPath;
        this.source = source;
        heartbeatTask = Task.Run(HeartbeatLoopAsync);
    }

    public static async Task<eViewUpdateLeaseAcquireResult> TryAcquireAsync(
        string markerPath,
        string source,
        TimeSpan recentAge,
        eViewUpdateCallbacks? callbacks,
        CancellationToken cancellationToken)
    {
        try
        {
            string? dir = Path.GetDirectoryName(markerPath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            // Checked before opening, because OpenOrCreate creates the file, and a file created
            // here would otherwise look freshly written.
            bool existed = File.Exists(markerPath);
            FileStream stream;
            try
            {
                // With FileShare.Read, another updater's read-write open fails with IOException
                // while this handle lives. WriteThrough pushes each record through to disk.
                stream = new FileStream(
                    markerPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.Read,
                    bufferSize: 4096,
                    options: FileOptions.WriteThrough | FileOptions.Asynchronous);
            }
            catch (IOException ex)
            {
                string busy = $"Update skipped: eViewUpdate.tmp is locked by another updater. {ex.Message}";
                await LogLeaseAsync(callbacks, source, busy);
                return new eViewUpdateLeaseAcquireResult { IsBusy = true, Message = busy };
            }

            DateTime lastWriteUtc = existed ? File.GetLastWriteTimeUtc(markerPath) : DateTime.MinValue;
            // A missing file gives MaxValue. For a file written 90 s ago with recentAge of 5 min,
            // 90 s ≤ 300 s, so the attempt is skipped. A future timestamp clamps to zero and also
            // counts as recent.
            TimeSpan age = lastWriteUtc == DateTime.MinValue ? TimeSpan.MaxValue : DateTime.UtcNow - lastWriteUtc;
            if (age < TimeSpan.Zero)
                age = TimeSpan.Zero;

            // Heartbeat and "finish" writes also refresh the last-write time, so a new attempt
            // within recentAge of a finished update is refused too.
            if (lastWriteUtc != DateTime.MinValue && age <= recentAge)
            {
                stream.Dispose();
                string busyMessage = $"Update skipped: marker is recent, age={age.TotalSeconds:F0}s, limit={recentAge.TotalMinutes:F0}m, path={markerPath}";
                await LogLeaseAsync(callbacks, source, busyMessage);
                // IsBusy stays false here, which separates a recent marker from a locked or
                // failing one.
                return new eViewUpdateLeaseAcquireResult { IsBusy = false, Message = busyMessage };
            }

            // The marker is closed before a cancellation leaves, so it is not kept locked.
            if (cancellationToken.IsCancellationRequested)
                stream.Dispose();
            cancellationToken.ThrowIfCancellationRequested();

            // The constructor starts the heartbeat at once, so the lease is live before the
            // "start" write. A failed first write releases it again (heartbeat and marker).
            var lease = new eViewUpdateLease(stream, markerPath, source);
            try
            {
                await lease.TouchAsync("start", cancellationToken);
            }
            catch
            {
                await lease.DisposeAsync();
                throw;
            }
            // previousAge reads "missing" when the marker did not exist before this attempt.
            await LogLeaseAsync(callbacks, source, "Update marker acquired: path=" + markerPath + ", previousAge=" + (age == TimeSpan.MaxValue ? "missing" : age.TotalSeconds.ToString("F0", CultureInfo.InvariantCulture) + "s"));
            return new eViewUpdateLeaseAcquireResult { Lease = lease, Message = "Update marker acquired." };
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller as such, not as a busy marker.
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            string busy = "Update marker permission error: " + ex.Message + ", path=" + markerPath;
            await LogLeaseAsync(callbacks, source, busy);
            return new eViewUpdateLeaseAcquireResult { IsBusy = true, Message = busy };
        }
        catch (Exception ex)
        {
            string busy = "Update marker error: " + ex + ", path=" + markerPath;
            await LogLeaseAsync(callbacks, source, busy);
            return new eViewUpdateLeaseAcquireResult { IsBusy = true, Message = busy };
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;

        // The heartbeat is cancelled and awaited first, so its write cannot overlap the "finish"
        // write on the same stream.
        heartbeatCts.Cancel();

        try
        {
            await heartbeatTask;
        }
        catch
        {
            // Heartbeat nie powinien wysypac finalizacji.
        }

        try
        {
            // Uses CancellationToken.None so the final record is always attempted. Its failure is
            // ignored so the stream still gets closed.
            await TouchAsync("finish", CancellationToken.None);
        }
        catch
        {
        }

        stream.Dispose();
        heartbeatCts.Dispose();
    }

    private async Task HeartbeatLoopAsync()
    {
        // The first heartbeat comes one minute after "start", then one every minute.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));

        try
        {
            // Any write error ends only the heartbeat; the lease and its open handle stay held.
            while (await timer.WaitForNextTickAsync(heartbeatCts.Token))
                await TouchAsync("heartbeat", heartbeatCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Normalne zakonczenie.
        }
        catch
        {
            // Heartbeat jest diagnostyczny; nie przerywamy update przez blad write markera.
        }
    }

    private async Task TouchAsync(string state, CancellationToken cancellationToken)
    {
        string processName;
        try
        {
            processName = Process.GetCurrentProcess().ProcessName;
        }
        catch
        {
            processName = "unknown";
        }

        // The record holds the UTC time in "O" format, then state, source, process ID, process
        // name and user, joined by '|'.
        string text = string.Join('|', DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), state, source, Environment.ProcessId.ToString(CultureInfo.InvariantCulture), processName, Environment.UserName);
        byte[] buffer = Encoding.UTF8.GetBytes(text);
        // Rewinding and truncating keeps only the latest record, so a shorter record leaves no
        // tail of the previous one.
        stream.Position = 0;
        stream.SetLength(0);
        await stream.WriteAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    private static async Task LogLeaseAsync(eViewUpdateCallbacks? callbacks, string source, string text)
    {
        // elog always gets the entry first. Exceptions from the caller's callback are swallowed so
        // that logging cannot abort the update.
        await global::elmetix.elog.log("eViewUpdateManager.cs", source, text, false);
        if (callbacks?.LogAsync == null)
            return;

        try
        {
            await callbacks.LogAsync(text);
        }
        catch
        {
            // Lease nie moze wysypac update przez blad loggera.
        }
    }
}
