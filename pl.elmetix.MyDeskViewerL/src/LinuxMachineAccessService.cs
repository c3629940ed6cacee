/*
 * Reads and changes this machine's access password, its allow-without-password preference and its
 * custom alias on the server. Every request sends the machine id and a locally stored machine
 * secret. All public calls go through RunAsync, which builds a new api client for each call and
 * retries only on the machine_claim_race code. Password calls share one semaphore and preference
 * calls share another, so a get and a set of the same setting never overlap; alias calls take no
 * lock. A non-Ok reply becomes an InvalidOperationException that carries the server code.
 */
using pl.elmetix.eViewCore;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace pl.elmetix.MyDeskViewerL;

internal static class LinuxMachineAccessService
{
    /// <summary>
    /// With RetryCount 4, a call that keeps hitting the race waits three times, about 750 ms in
    /// total, and then the fourth result or exception goes to the caller.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(250);
    private const int RetryCount = 4;

    /// <summary>
    /// The semaphore is held for the whole RunAsync call, retries included. WaitAsync is awaited
    /// before the try, so a wait cancelled through ct throws without reaching the finally and never
    /// releases a lock it did not take.
    /// </summary>
    private static readonly SemaphoreSlim PasswordSync = new(1, 1);

    public static async Task<string> GetPasswordAsync(CancellationToken ct = default)
    {
        await PasswordSync.WaitAsync(ct);
        try
        {
            var result = await RunAsync(
                (client, id, secret, token) => client.GetMachineAccessPasswordAsync(id, secret, token),
                x => x.Ok,
                x => x.Code,
                ct);
            // A reply that is Ok but has a blank password or one under 3 characters is still
            // rejected, which matches the lower bound SetPasswordAsync enforces.
            if (!result.Ok || string.IsNullOrWhiteSpace(result.Password) || result.Password.Length < 3)
                throw new InvalidOperationException("The server did not return a valid machine password: " + result.Code);
            return result.Password;
        }
        finally { PasswordSync.Release(); }
    }

    public static async Task<string> SetPasswordAsync(string password, CancellationToken ct = default)
    {
        // The argument is checked before the lock, so a bad value never waits behind another
        // password call.
        if (password == null || password.Length < 3 || password.Length > 128)
            throw new ArgumentException("Machine password must contain 3 to 128 characters.", nameof(password));
        await PasswordSync.WaitAsync(ct);
        try
        {
            var result = await RunAsync(
                (client, id, secret, token) => client.SetMachineAccessPasswordAsync(id, secret, password, token),
                x => x.Ok,
                x => x.Code,
                ct);
            // The call succeeds only if the server echoes back exactly the password that was sent.
            // The comparison is ordinal, so a difference in case fails.
            if (!result.Ok || !string.Equals(result.Password, password, StringComparison.Ordinal))
                throw new InvalidOperationException("The server did not confirm the machine password: " + result.Code);
            return result.Password;
        }
        finally { PasswordSync.Release(); }
    }

    private static readonly SemaphoreSlim PreferenceSync = new(1, 1);

    public static async Task<bool> GetAllowWithoutPasswordAsync(CancellationToken ct = default)
    {
        await PreferenceSync.WaitAsync(ct);
        try
        {
            var result = await RunAsync(
                (client, id, secret, token) => client.GetMachineAccessPreferenceAsync(id, secret, token),
                x => x.Ok,
                x => x.Code,
                ct);
            if (!result.Ok)
                throw new InvalidOperationException("The server did not return the access preference: " + result.Code);
            return result.AllowWithoutPrompt;
        }
        finally { PreferenceSync.Release(); }
    }

    public static async Task<bool> SetAllowWithoutPasswordAsync(bool allowed, CancellationToken ct = default)
    {
        await PreferenceSync.WaitAsync(ct);
        try
        {
            var result = await RunAsync(
                (client, id, secret, token) => client.SetMachineAccessPreferenceAsync(id, secret, allowed, token),
                x => x.Ok,
                x => x.Code,
                ct);
            if (!result.Ok)
                throw new InvalidOperationException("The server did not save the access preference: " + result.Code);
            // This returns the value the server reports after saving, not the allowed argument.
            return result.AllowWithoutPrompt;
        }
        finally { PreferenceSync.Release(); }
    }

    public static async Task<string> GetAliasAsync(CancellationToken ct = default)
    {
        // This runs without a semaphore, so it can overlap SetAliasAsync.
        var result = await RunAsync(
            (client, id, secret, token) => client.GetMachineAliasAsync(id, secret, token),
            x => x.Ok,
            x => x.Code,
            ct);
        if (!result.Ok)
            throw new InvalidOperationException("Custom ID read failed: " + result.Code);
        // A null alias from a successful reply is returned as an empty string.
        return result.Alias ?? "";
    }

    public static async Task<string> SetAliasAsync(string alias, CancellationToken ct = default)
    {
        // Null is treated as empty and surrounding spaces are trimmed before validation. For
        // example, " abc1 " becomes "abc1" and passes, while "Ab1" fails on the uppercase A.
        alias = (alias ?? "").Trim();
        if (alias.Length < 3 || alias.Length > 32
            || alias.Any(c => (c < 'a' || c > 'z') && (c < '0' || c > '9')))
            throw new ArgumentException(
                "Custom ID must be 3-32 lowercase letters or digits.",
                nameof(alias));

        var availability = await RunAsync(
            (client, id, secret, token) => client.CheckMachineAliasAsync(id, secret, alias, token),
            x => x.Ok,
            x => x.Code,
            ct);
        // The alias_taken code gets a readable message. Any other code, including an Ok reply with
        // Available false, is reported as a raw check failure.
        if (!availability.Ok || !availability.Available)
            throw new InvalidOperationException(
                availability.Code == "alias_taken"
                    ? "This custom ID is already in use."
                    : "Alias check failed: " + availability.Code);

        // The save is a separate request made after the availability check.
        var update = await RunAsync(
            (client, id, secret, token) => client.SetMachineAliasAsync(id, secret, alias, token),
            x => x.Ok,
            x => x.Code,
            ct);
        // The save counts only if the server echoes the trimmed alias exactly.
        if (!update.Ok || !string.Equals(update.Alias, alias, StringComparison.Ordinal))
            throw new InvalidOperationException("Alias save failed: " + update.Code);
        return update.Alias;
    }

    private const string PasswordAlphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// This gives 10 lowercase letters or digits, which is 36^10 (about 3.7 * 10^15) possible
    /// values. The length is within the 3-128 range that SetPasswordAsync accepts.
    /// </summary>
    public static string GeneratePassword()
    {
        Span<char> chars = stackalloc char[10];
        // RandomNumberGenerator.GetInt32(36) returns a uniform index from 0 to 35, so each of the
        // 36 symbols is equally likely.
        for (var i = 0; i < chars.Length; i++)
            chars[i] = PasswordAlphabet[RandomNumberGenerator.GetInt32(PasswordAlphabet.Length)];
        return new string(chars);
    }

    /// <summary>
    /// The id and secret are read once per call, not once per attempt. The client is disposed when
    /// the loop exits. A race code, matched case-insensitively, is retried whether it arrives as a
    /// non-Ok result or as an EViewApiException. On attempt 4 the non-Ok result is returned
    /// unchanged and the exception propagates. Any other code returns at once, and any other
    /// exception propagates at once.
    /// </summary>
    private static async Task<T> RunAsync<T>(
        Func<api, string, string, CancellationToken, Task<T>> action,
        Func<T, bool> isOk,
        Func<T, string> getCode,
        CancellationToken ct)
    {
        var machineId = LinuxIdentity.GetMachineId();
        var machineSecret = AppConfig.GetOrCreateMachineSecret();
        using var machineApi = new api();

        // The loop has no exit condition; it ends only by return or throw.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var result = await action(machineApi, machineId, machineSecret, ct);
                if (!isOk(result) &&
                    string.Equals(getCode(result), "machine_claim_race", StringComparison.OrdinalIgnoreCase) &&
                    attempt < RetryCount)
                {
                    // A cancelled ct during this delay throws OperationCanceledException out of
                    // RunAsync.
                    await Task.Delay(RetryDelay, ct);
                    continue;
                }
                return result;
            }
            catch (EViewApiException ex) when (
                string.Equals(ex.Code, "machine_claim_race", StringComparison.OrdinalIgnoreCase) &&
                attempt < RetryCount)
            {
                await Task.Delay(RetryDelay, ct);
            }
        }
    }
}
