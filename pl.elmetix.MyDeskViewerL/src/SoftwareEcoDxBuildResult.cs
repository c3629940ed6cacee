namespace pl.elmetix.MyDeskViewerL;

/// <summary>
/// Result of SoftwareEcoDxEncoder.BuildDelta: the kind, the packet bytes (empty unless Delta), the
/// rectangles and changed tiles it holds, and the base sequence it is relative to.
/// </summary>
internal sealed record SoftwareEcoDxBuildResult(SoftwareEcoDxBuildKind Kind, byte[] Data, int RectCount, int ChangedTiles, int BaseSequence);
