/*
 * Registers or updates the peer described by a scanned access QR payload through the api client,
 * and returns the name it saved plus the group id the server reports. It reuses a peer from the
 * bootstrap list whose machine id matches; otherwise it places the peer in an "Auto" group. The
 * accountUnchanged callback is checked after bootstrap and again just before the upsert, so an
 * account switch during the awaits throws before anything is written.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerL;

internal static class DesktopQrAccount
{
    internal static async Task<(string Name, double GroupId)> SaveAsync(
        api client,
        AccessQrPayload payload,
        Func<bool> accountUnchanged,
        CancellationToken ct = default)
    {
        EViewApiBootstrapResponse bootstrap = await client.GetBootstrapAsync(ct);
        if (!bootstrap.Ok || !accountUnchanged())
            throw new InvalidOperationException("Account unavailable.");

        // The stored id is trimmed and compared case-insensitively with the payload id; with
        // duplicates the first match wins.
        EViewApiPeerDto? existing = bootstrap.Peers.FirstOrDefault(x =>
            string.Equals(x.MachineId?.Trim(), payload.MachineId, StringComparison.OrdinalIgnoreCase));
        // If the existing peer's group is absent from the list, group is null and GroupName below
        // falls back to the peer's own GroupName.
        EViewApiGroupDto group = existing != null
            ? bootstrap.Groups.FirstOrDefault(x => x.Id == existing.GroupId)!
            : await client.EnsureGroupAsync("Auto", ct);
        string owned = existing?.OwnName?.Trim() ?? "";
        // An own name equal to the machine id counts as unnamed, so "ABC1" stored for machine
        // "abc1" gets replaced by the payload's display name, or the machine id when that is
        // blank.
        string name = owned.Length > 0 && !string.Equals(
            owned,
            payload.MachineId,
            StringComparison.OrdinalIgnoreCase)
                ? owned
                : string.IsNullOrWhiteSpace(payload.DisplayName)
                    ? payload.MachineId
                    : payload.DisplayName;
        if (!accountUnchanged())
            throw new InvalidOperationException("Account changed.");

        // Id, UserMachine, GroupId and Merge are carried over from an existing peer; a new peer
        // gets 0, empty and the ensured group.
        EViewApiPeerDto saved = await client.UpsertPeerAsync(new()
        {
            PeerId = existing?.Id ?? 0,
            MachineId = payload.MachineId,
            UserMachine = existing?.UserMachine ?? "",
            OwnName = name,
            GroupId = existing?.GroupId ?? group.Id,
            GroupName = group?.Name ?? existing?.GroupName ?? "All",
            Merge = existing?.Merge ?? 0,
            AccessPassword = payload.Password,
        }, ct);
        // A non-positive id in the reply counts as failure.
        if (saved.Id <= 0)
            throw new InvalidOperationException("Account save failed.");

        return (name, saved.GroupId);
    }
}
