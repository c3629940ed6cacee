/*
 * Obtains a short friendly id for this machine from the server, caches it in a JSON file next to
 * the settings file, and decides whether the friendly or the raw machine id is shown. Every cache
 * access holds the Sync lock and lazily loads the file at most once per process. Changes to what
 * is shown raise Changed on the Avalonia UI thread. ResolveForContactsAsync turns an entered code
 * into a canonical machine id, asking the server when the input is not already canonical.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerL;

internal static class LinuxFriendlyMachineIdService
{
      private static readonly object Sync = new();
      /// <summary>
      /// Allows one EnsureAssignedAsync loop at a time; a call made while one runs returns at once
      /// because it waits with a zero timeout.
      /// </summary>
      private static readonly SemaphoreSlim RequestGate = new(1, 1);
      private static readonly string CacheFile = Path.Combine(
          Path.GetDirectoryName(AppConfig.SettingsPath)!,
          "friendly-machine-id.json");
      private static FriendlyCache cache = new();
      private static bool loaded;

      internal static event Action? Changed;

      /// <summary>
      /// The friendly id replaces the given id only when display is on, the cached id passes
      /// HasValidId, and the cache belongs to that same machine id, compared case-insensitively.
      /// </summary>
      internal static string GetDisplayId(string original)
      {
          lock (Sync)
          {
              Load();
              return cache.ShowFriendly && HasValidId(cache.FriendlyId)
                     && string.Equals(cache.MachineId, original, StringComparison.OrdinalIgnoreCase)
                  ? cache.FriendlyId
                  : original;
          }
      }

      internal static bool CanChange
      {
          get
          {
              lock (Sync)
              {
                  Load();
                  return HasValidId(cache.FriendlyId)
                         && string.Equals(cache.MachineId, LinuxIdentity.GetMachineId(), StringComparison.OrdinalIgnoreCase);
              }
          }
      }

      internal static void ChangeDisplayMode()
      {
          lock (Sync)
          {
              Load();
              if (!HasValidId(cache.FriendlyId)
                  || !string.Equals(cache.MachineId, LinuxIdentity.GetMachineId(), StringComparison.OrdinalIgnoreCase))
              {
                  return;
              }

              cache.ShowFriendly = !cache.ShowFriendly;
              Save();
          }

          // Posted after the lock is released, so UI-thread handlers can call back into this
          // class.
          Dispatcher.UIThread.Post(() => Changed?.Invoke());
      }

      internal static async Task EnsureAssignedAsync(CancellationToken cancellationToken)
      {
          if (!await RequestGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
              return;
          try
          {
              var id = LinuxIdentity.GetMachineId();
              if (id.Length == 0) return;
              // Allows up to 15 attempts; a rejected reply or any exception other than caller
              // cancellation falls through to the delay.
              for (var attempt = 0; attempt < 15 && !cancellationToken.IsCancellationRequested; attempt++)
              {
                  try
                  {
                      using var client = new api();
                      var r = await client.GetOrCreateFriendlyMachineIdAsync(
                          id,
                          AppConfig.GetOrCreateMachineSecret(),
                          CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                          cancellationToken).ConfigureAwait(false);
                      if (r.Ok && HasValidId(r.FriendlyId))
                      {
                          var changed = false;
                          lock (Sync)
                          {
                              Load();
                              // Stored trimmed and lower-cased, and Changed fires only if the
                              // machine id or this normalized id differs from the cache.
                              var clean = r.FriendlyId!.Trim().ToLowerInvariant();
                              changed = cache.MachineId != id || cache.FriendlyId != clean;
                              cache.MachineId = id;
                              cache.FriendlyId = clean;
                              Save();
                          }
                          if (changed) Dispatcher.UIThread.Post(() => Changed?.Invoke());
                          return;
                      }
                  }
                  catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
                  catch (Exception) { }
                  // Waits 4 seconds after each of the first three attempts and 10 seconds after
                  // later ones.
                  await Task.Delay(attempt < 3 ? 4000 : 10000, cancellationToken).ConfigureAwait(false);
              }
          }
          catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
          {
          }
          finally { RequestGate.Release(); }
      }
 
      internal static async Task<string> ResolveForContactsAsync(api client, string raw, CancellationToken ct)
      {
          // A null input becomes empty, and "  AB12-CD34 " is checked as "ab12-cd34".
          var value = (raw ?? "").Trim().ToLowerInvariant();
          if (IsCanonical(value)) return value;
          var r = await client.ResolveMachineAliasAsync(value, ct).ConfigureAwait(false);
          if (!r.Ok || !r.Found || !IsCanonical(r.MachineId!))
              throw new InvalidOperationException("Machine ID or Custom ID not found. Check the code and try again.");
          return r.MachineId!.Trim().ToLowerInvariant();
      }

      /// <summary>
      /// Canonical means a 36-character hyphenated GUID, or nine characters with a hyphen at index
      /// 4 and lowercase letters or digits elsewhere, such as "ab12-cd34".
      /// </summary>
      private static bool IsCanonical(string value)
          => (value.Length == 36 && Guid.TryParseExact(value, "D", out _))
             || (value.Length == 9 && value[4] == '-'
                 && value.Where((_, i) => i != 4).All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9'));

      /// <summary>
      /// Valid means 3 to 10 lowercase letters followed by digits, 4 to 64 characters in all, and
      /// no leading zero unless there is a single digit: "abc7" and "abc0" pass, while "abc07" and
      /// "ab12" fail.
      /// </summary>
      private static bool HasValidId(string? raw)
      {
          var cleanLower = (raw ?? "").Trim().ToLowerInvariant();
          if (cleanLower.Length is < 4 or > 64) return false;

          var prefixEnd = 0;
          while (prefixEnd < cleanLower.Length && cleanLower[prefixEnd] is >= 'a' and <= 'z')
              prefixEnd++;

          return prefixEnd >= 3
                 && prefixEnd <= 10
                 && prefixEnd < cleanLower.Length
                 && (cleanLower.Length - prefixEnd <= 1 || cleanLower[prefixEnd] != '0')
                 && cleanLower[prefixEnd..].All(c => c is >= '0' and <= '9');
      }

    private sealed class FriendlyCache
    {
        public string MachineId { get; set; } = "";
        public string FriendlyId { get; set; } = "";
        public bool ShowFriendly { get; set; } = true;
    }

    private static void Load()
    {
        // Setting loaded first means a missing or unreadable file is tried only once, leaving the
        // default cache in place.
        if (loaded) return;
        loaded = true;
        try
        {
            if (!File.Exists(CacheFile)) return;
            var c = JsonSerializer.Deserialize<FriendlyCache>(File.ReadAllText(CacheFile));
            // A stored entry is adopted only if it belongs to the current machine id and holds a
            // valid friendly id.
            if (c != null && c.MachineId == LinuxIdentity.GetMachineId() && HasValidId(c.FriendlyId))
                cache = c;
        }
        catch (Exception)
        {
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            // Writes a temporary file and then moves it over the cache, so a failed write leaves
            // the previous file in place; failures are ignored and the in-memory cache stays
            // current.
            var tmp = CacheFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(cache));
            File.Move(tmp, CacheFile, true);
        }
        catch (Exception)
        {
        }
    }
}
