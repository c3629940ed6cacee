/*
 * Defines ten fixed stream quality profiles, each pairing an id and name with a JPEG quality, plus
 * records describing a remote frame and a remote monitor. Get turns any integer into a profile by
 * clamping, so lookups cannot go out of range.
 */
using System;
using System.Collections.Generic;

namespace pl.elmetix.MyDeskViewerL;

/// <summary>Opis profilu jakości strumienia.</summary>
internal sealed record LinuxStreamProfileOption(int Id, string Name, int JpegQuality)
{
    /// <summary>
    /// For example, profile 5 shows as "P5  Balanced  (Q32)".
    /// </summary>
    public override string ToString()
        => $"P{Id}  {Name}  (Q{JpegQuality})";
}

/// <summary>Wspólne profile jakości strumieni.</summary>
internal static class LinuxStreamProfiles
{
    public const byte PacketType = 0x3F;

    /// <summary>
    /// Passed to Get, this selects "Low bandwidth" with quality 12.
    /// </summary>
    public const int DefaultId = 2;

    public static LinuxStreamProfileOption Get(int id)
    {
        // Ids below 1 yield Emergency and ids above 10 yield Ultra; e.g. 15 clamps to 10, then
        // index 9.
        var idx = Math.Clamp(id, 1, 10) - 1;
        return All[idx];
    }

    /// <summary>
    /// Entries must stay in id order with exactly ten items, since Get uses id minus one as the
    /// index and hardcodes 10 as the upper bound.
    /// </summary>
    public static IReadOnlyList<LinuxStreamProfileOption> All { get; } =
    [
        new LinuxStreamProfileOption(1, "Emergency", 8),
        new LinuxStreamProfileOption(2, "Low bandwidth", 12),
        new LinuxStreamProfileOption(3, "Fast", 18),
        new LinuxStreamProfileOption(4, "Fast balanced", 24),
        new LinuxStreamProfileOption(5, "Balanced", 32),
        new LinuxStreamProfileOption(6, "Enhanced", 42),
        new LinuxStreamProfileOption(7, "Quality", 55),
        new LinuxStreamProfileOption(8, "High quality", 68),
        new LinuxStreamProfileOption(9, "Very high", 82),
        new LinuxStreamProfileOption(10, "Ultra", 95)
    ];
}

internal readonly record struct LinuxRemoteFrameInfo(
    int Sequence,
    byte CaptureKind,
    int Width,
    int Height,
    bool IsFull)
{
}

internal readonly record struct LinuxRemoteMonitorInfo(
    byte Index,
    bool Primary,
    int Left,
    int Top,
    int Width,
    int Height,
    string DeviceName)
{
}
